using ValdeVo.Models;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

/// <summary>Collects reports in order on the reporting thread (Progress&lt;T&gt; would post them later).</summary>
public sealed class Reports<T> : IProgress<T>
{
    public List<T> Items { get; } = new();
    /// <summary>
    /// The lock keeps Add safe if a report arrives from another thread.
    /// </summary>
    public void Report(T value) { lock (Items) Items.Add(value); }
}

public class PptAnalysisTests
{
    /// <summary>
    /// Three paragraphs in a 40pt-high box make "넘침" overflow.
    /// </summary>
    static string Deck() => Ppt.Deck(
        [new TextBox("제목", "사업 개요", Height: 40, FontSize: 24), new TextBox("넘침", "첫째 문단\n둘째 문단\n셋째 문단", Top: 150, Height: 40)],
        [new TextBox("본문", "둘째 쪽 본문", Height: 60)],
        [new TextBox("본문", "셋째 쪽", Height: 60)]);

    [Fact]
    public void ExportPdf_leaves_hidden_slides_out_refuses_bad_ranges_and_recovers_from_a_timeout()
    {
        var ppt = Ppt.Fresh();
        var path = Deck();
        TestDeck.Hide(path, 3);
        var folder = TestDeck.TempFolder();

        var all = ppt.ExportPdf(new PdfExportRequest(path, Path.Combine(folder, "all.pdf")));
        // Slide 3 is hidden, so 2 pages come out of 3 slides with 1 skipped.
        Assert.Equal((2, 3, 1), (all.Pages, all.TotalSlides, all.HiddenSkipped));
        Assert.Equal(2, TestDeck.PdfPages(all.OutputPath));
        Assert.Equal(3, TestDeck.PdfPages(ppt.ExportPdf(new PdfExportRequest(path, Path.Combine(folder, "hidden.pdf"), IncludeHidden: true)).OutputPath));

        // A range that names only a hidden slide is refused, and so is a slide past the third.
        Assert.Throws<ArgumentException>(() => ppt.ExportPdf(new PdfExportRequest(path, Path.Combine(folder, "bad.pdf"), [3])));
        Assert.Throws<ArgumentException>(() => ppt.ExportPdf(new PdfExportRequest(path, Path.Combine(folder, "bad.pdf"), [7])));

        // The 2-second export delay outlasts the 300 ms timeout.
        Ppt.App.ExportDelay = TimeSpan.FromSeconds(2);
        try
        {
            Assert.Throws<PptComTimeoutException>(() => ppt.ExportPdf(new PdfExportRequest(path, Path.Combine(folder, "slow.pdf"), Timeout: TimeSpan.FromMilliseconds(300))));
        }
        finally
        {
            Ppt.App.ExportDelay = TimeSpan.Zero;
            Thread.Sleep(2500); // 늦은 작업이 끝나야 COM 스레드가 다시 일을 받는다.
        }
        // The service still reports PowerPoint as running after the timeout.
        Assert.True(ppt.IsPowerPointRunning);
    }

    [Fact]
    public void Line_breaks_are_measured_and_FixShape_shrinks_only_its_shape()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("본문", "가나다라마바사아자차카타파하 가나다라마바사아자차카타파하\n둘째 줄\u000b이어진 줄", Top: 150, Width: 200, Height: 200, FontSize: 20),
            new TextBox("넘침", "첫째 문단\n둘째 문단\n셋째 문단", Top: 400, Height: 40),
            new TextBox("또 넘침", "첫째\n둘째\n셋째", Left: 400, Top: 400, Width: 200, Height: 40),
            new TextBox("안 맞음", "가나다라마바사아자차카타파하가나다라마바사아자차카타파하가나다라마바사아자차카타파하", Left: 400, Top: 100, Width: 60, Height: 20, FontSize: 12)]);

        var lines = ppt.GetTextLineBreaks(path, 1, "본문");
        Assert.Equal(["AutoWrap", "AutoWrap", "AutoWrap", "Enter", "ShiftEnter", "None"], lines.Select(l => l.BreakType.ToString()));
        Assert.Equal(["둘째 줄", "이어진 줄"], lines.TakeLast(2).Select(l => l.Text.Trim()));

        ppt.FixShapeAsync(path, 1, "또 넘침").GetAwaiter().GetResult();
        // Only the named shape shrinks; the other overflowing shape keeps its 18pt.
        Assert.True(ppt.GetShapeInfo(path, 1, "또 넘침").FontSize < 18);
        Assert.Equal(18, ppt.GetShapeInfo(path, 1, "넘침").FontSize);

        // 가장 작은 글자로도 넘치면 마지막 문단을 줄임표로 자른다(서식이 여럿인 문단도 한 글로).
        Ppt.Bold(path, 1, "안 맞음", 1, 3);
        ppt.FixShapeAsync(path, 1, "안 맞음").GetAwaiter().GetResult();
        Assert.EndsWith("…", TestDeck.Text(path, 1, "안 맞음"));
    }

    [Fact]
    public void Shape_and_font_analysis_reads_tables_and_bold_and_leaves_the_users_decks_open()
    {
        var ppt = (PptComService)Ppt.Fresh();
        var mine = Ppt.OpenInWindow(Ppt.Deck([new TextBox("본문", "열어 둔 문서")]));
        var path = Ppt.Deck([new TextBox("제목", "사업 개요"), new TextBox("본문", "본문 글", Top: 120), new Table("표 1", [["구분", "금액"]])]);
        ppt.SetTextFormat(path, 1, "제목", new TextFormatPatch(Bold: true, FontName: "Gulim"));
        ppt.SetTextFormat(path, 1, "본문", new TextFormatPatch(FontName: "Gulim"));

        Assert.Contains(ppt.AnalyzeSlideFonts(path), f => f.ShapeName == "표 1 [1,1]");
        Assert.NotEmpty(ppt.AnalyzeSlideShapes(path));
        // Only the user's window deck is left open; the analysed deck is closed again.
        Assert.Equal([mine.FullName], Ppt.App.Presentations.Cast<PowerPointStandIn.Presentation>().Select(p => p.FullName));

        // PowerPoint가 열지 못하는 파일은 XML에서 읽는다: 굵기는 글 조각의 서식에서.
        var broken = Path.Combine(TestDeck.TempFolder(), "broken.pptx");
        File.Copy(path, broken);
        using (var zip = System.IO.Compression.ZipFile.Open(broken, System.IO.Compression.ZipArchiveMode.Update))
            zip.GetEntry("[Content_Types].xml")!.Delete();
        // The title was set bold and the body was not.
        Assert.Equal([true, false], ppt.AnalyzeSlideFonts(broken).Select(f => f.IsBold));
    }

    [Fact]
    public void Slide_fonts_follow_the_slide_scope_rule_and_a_container_on_the_slide()
    {
        var ppt = (PptComService)Ppt.Fresh();
        var path = Ppt.Deck(
            [new TextBox("제목 1", "사업 개요", TitlePlaceholder: true), new TextBox("vlajka", "깃발", Top: 120), new TextBox("본문", "본문 글", Top: 200)],
            [new Group("묶음", new TextBox("왼쪽", "왼쪽", 40, 300, 200, 40), new TextBox("오른쪽", "오른쪽", 300, 300, 200, 40))]);
        ppt.SetTextFormat(path, 1, "vlajka", new TextFormatPatch(FontName: "Gulim"));
        ppt.SetTextFormat(path, 1, "본문", new TextFormatPatch(FontName: "Arial"));
        try
        {
            // 쪽 규칙이 고른 도형의 글꼴만 든다; 자리표시자가 아닌 도형은 제목 규칙에서 빠진다.
            FontResourcePreview.ReplaceCs["Slide1"] = ["vlajka"];
            Assert.Equal(["vlajka"], ppt.ListSlideFonts(path, 1).Select(f => f.ShapeName));
            FontResourcePreview.ReplaceCs["Slide1"] = ["title"];
            // "title" picks the title placeholder; "vlajka" is not a placeholder, so it drops out.
            Assert.Equal(["제목 1"], ppt.ListSlideFonts(path, 1).Select(f => f.ShapeName));
            // 쪽 위의 묶음(cs=2)은 그 쪽에서 찾는다.
            FontResourcePreview.Cs2Name = "묶음";
            Assert.Contains(ppt.ListSlideFonts(path, 2), f => f.ShapeName == "왼쪽");
        }
        finally
        {
            FontResourcePreview.ReplaceCs.Clear();
            FontResourcePreview.Cs2Name = null;
        }
    }
}
