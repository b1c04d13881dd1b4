/*
 * Checks the two search stores used by the agent. SourceLibrary splits md (## N쪽 headings), txt
 * (form feeds), pdf and pptx files into pages, labels the documents D1, D2 and so on, and answers
 * Search, Outline and Read. PptIndexer fills a TemplateRepository from a folder of decks, skipping
 * files it has already indexed, and TemplateRetriever ranks slides for a query.
 */
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using ValdeVo.Agent.Tools;
using ValdeVo.Rag;
using Xunit;

namespace ValdeVo.Tests;

public class LibraryTests
{
    [Fact]
    public void SourceLibrary_finds_pages_in_md_txt_pdf_and_pptx()
    {
        var dir = TestDeck.TempFolder();
        File.WriteAllText(Path.Combine(dir, "a_plan.md"),
            "# 계획\n## 1쪽\n추진 배경 설명\n## 2쪽\n교량 안전점검 일정과 방법\n## 3쪽\n예산 집행 계획\n");
        File.WriteAllText(Path.Combine(dir, "b_notes.txt"), "첫째 쪽 메모\f둘째 쪽 하천 정비 메모");
        var pdf = new PdfDocumentBuilder();
        var font = pdf.AddStandard14Font(Standard14Font.Helvetica);
        pdf.AddPage(595, 842).AddText("Quarterly overview", 12, new(50, 700), font);
        pdf.AddPage(595, 842).AddText("Revenue growth by region", 12, new(50, 700), font);
        // A two-page PDF built with PdfPig, so its text can be found by page.
        File.WriteAllBytes(Path.Combine(dir, "c_report.pdf"), pdf.Build());
        TestDeck.Create(Path.Combine(dir, "d_deck.pptx"),
            [new TextBox("제목", "표지")], [new TextBox("본문", "도시 재생 사업 개요")]);

        var library = new SourceLibrary(Path.Combine(dir, "sources.db"));
        // (files, pages): 3 md headings, 2 txt form-feed pages, 2 pdf pages and 2 slides make 9.
        Assert.Equal((4, 9), library.AddFolder(dir));

        var hit = Assert.Single(library.Search("Revenue growth", 3));
        // The labels follow the file names a to d, so the pdf is D3 and the hit is on its second
        // page.
        Assert.Equal(("D3 c_report.pdf", 2), (hit.Document, hit.Page));
        Assert.Contains(library.Search("재생 사업", 3), h => h.Document == "D4 d_deck.pptx" && h.Page == 2);

        Assert.Contains("전체 3쪽", library.Outline("D1"));
        // A document can be named by its file stem, and a range running past the last page is
        // accepted, while one starting past the end throws.
        Assert.DoesNotContain("첫째", library.Read("b_notes", 2, 5));
        Assert.Throws<AgentToolException>(() => library.Read("D2", 9, 9));
        Assert.Throws<AgentToolException>(() => library.Outline("D7"));

        // 쪽 표지가 2쪽부터 시작하고 빈 쪽을 건너뛰어도 뒤쪽을 읽는다.
        var marked = TestDeck.TempFolder();
        // Pages start at 2 and page 3 is empty, yet page 4 is still read by its own number.
        File.WriteAllText(Path.Combine(marked, "e_later.md"), "## 2쪽\n둘째 쪽\n## 3쪽\n\n## 4쪽\n넷째 쪽\n");
        var later = new SourceLibrary(Path.Combine(marked, "sources.db"));
        later.AddFolder(marked);
        Assert.Contains("넷째 쪽", later.Read("e_later", 4, 4));
    }

    [Fact]
    public async Task Template_library_ranks_the_matching_slide_first()
    {
        var dir = TestDeck.TempFolder();
        TestDeck.Create(Path.Combine(dir, "one.pptx"),
            [new TextBox("t", "연간 보고")],
            [new TextBox("t", "추진 일정"), new TextBox("b", "착수 설계 시공 준공 단계별 일정")]);
        TestDeck.Create(Path.Combine(dir, "two.pptx"), [new TextBox("t", "예산 현황"), new TextBox("b", "항목별 집행 금액")]);
        var repository = new TemplateRepository(Path.Combine(dir, "templates.db"));

        // (files, slides, skipped): two decks hold 2 + 1 slides. The second run, on the same
        // repository, skips both files as already indexed.
        var (files, slides, skipped) = await new PptIndexer(repository).IndexFolderAsync(dir);
        Assert.Equal((2, 3, 0), (files, slides, skipped));
        Assert.Equal((0, 0, 2), await new PptIndexer(repository).IndexFolderAsync(dir));

        var best = new TemplateRetriever(repository).Search("단계별 추진 일정").First();
        Assert.Equal((Path.Combine(dir, "one.pptx"), 2), (best.FilePath, best.SlideIndex));
    }
}
