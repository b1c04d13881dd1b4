using ValdeVo.Models;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

public class PptTextTests
{
    static string Deck() => Ppt.Deck(
        [new TextBox("제목", "2025년 사업 계획"), new TextBox("본문", "첫째 문단\n둘째 문단\n셋째 문단", Top: 150, Height: 120)],
        [new TextBox("본문", "사업 예산은 2025년 기준")]);

    [Fact]
    public void ReplaceText_changes_only_the_targets_or_all_shapes()
    {
        var ppt = Ppt.Fresh();
        var path = Deck();

        Assert.Equal(1, ppt.ReplaceText(path, "2025", "2026", [(2, "본문")]));
        Assert.Equal("2025년 사업 계획", TestDeck.Text(path, 1, "제목"));
        Assert.Equal("사업 예산은 2026년 기준", TestDeck.Text(path, 2, "본문"));
        Assert.Equal(2, ppt.ReplaceText(path, "사업", "과제"));
        Assert.Equal("2025년 과제 계획", TestDeck.Text(path, 1, "제목"));
    }

    [Fact]
    public void Rules_report_only_the_text_they_replaced()
    {
        var ppt = Ppt.Fresh();
        var path = Deck();
        Ppt.Bold(path, 2, "본문", 8, 2); // "2025"가 두 서식에 걸친다: 글자 단위로는 바꾸지 못한다.

        var changes = ppt.ApplyRules(path, [new ReplaceRule { Find = "2025", Replace = "2026" }]);
        Assert.Equal([(1, "제목", "2026년 사업 계획")], changes.Select(c => (c.SlideIndex, c.Name, c.After)));
        Assert.Equal("사업 예산은 2025년 기준", TestDeck.Text(path, 2, "본문"));
    }

    [Fact]
    public void Paragraph_edits_report_missing_paragraphs_and_shapes()
    {
        var ppt = Ppt.Fresh();
        var path = Deck();

        var result = ppt.SetParagraphTexts(path, [
            new ParagraphEdit(1, "본문", 1, "고친 첫째"),
            new ParagraphEdit(1, "본문", 9, "없는 문단"),
            new ParagraphEdit(1, "없는 상자", 1, "x"),
            new ParagraphEdit(9, "본문", 1, "없는 쪽")], markRed: false);

        Assert.Equal("고친 첫째\n둘째 문단\n셋째 문단", TestDeck.Text(path, 1, "본문"));
        Assert.Equal(3, result.Failures.Count);

        // 도형 전체 글: 문단 수가 같으면 문단마다 고치고, 문단 사이는 그대로 남는다.
        ppt.SetShapeText(path, 1, "본문", "고친 첫째\r둘째 고침\r셋째 문단");
        Assert.Equal("고친 첫째\n둘째 고침\n셋째 문단", TestDeck.Text(path, 1, "본문"));
    }

    [Fact]
    public void Formats_fonts_and_notes_are_written()
    {
        var ppt = Ppt.Fresh();
        var path = Deck();

        ppt.SetTextFormat(path, 1, "제목", new TextFormatPatch(Size: 32, Bold: true, Color: "#C00000", FontName: "Gulim"));
        var title = TestDeck.Read(path, 1)["제목"].Single();
        Assert.Equal((32f, true, "C00000", "Gulim"), (title.Size, title.Bold, title.Color, title.Font));
        Assert.Equal((32f, true), (ppt.GetTextFormat(path, 1, "제목").Size, ppt.GetTextFormat(path, 1, "제목").Bold));

        var rules = PptRules.Current;
        (rules.AllowedFonts, rules.FontFallbackMap, rules.DefaultFontFallback) = (["맑은 고딕"], new() { ["Gulim"] = "맑은 고딕" }, "맑은 고딕");
        Assert.True(ppt.NormalizeFonts(path) >= 1);
        Assert.Equal("맑은 고딕", TestDeck.Read(path, 1)["제목"].Single().Font);

        ppt.SetNotesParagraph(path, 2, "[출처]", "[출처] 2025 보고서");
        ppt.SetNotesParagraph(path, 2, "[메모]", "[메모] 확인 필요");
        ppt.SetNotesParagraph(path, 2, "[출처]", "[출처] 2026 보고서");
        ppt.SetNotesParagraph(path, 2, "[메모]", "");
        Assert.Equal("[출처] 2026 보고서", TestDeck.Notes(path, 2));
    }
}
