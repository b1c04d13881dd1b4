using ValdeVo.Models;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

/// <summary>Collects reports in order on the reporting thread (Progress&lt;T&gt; would post them later).</summary>
public sealed class Reports<T> : IProgress<T>
{
    public List<T> Items { get; } = new();
    public void Report(T value) { lock (Items) Items.Add(value); }
}

public class PptAnalysisTests
{
    static string Deck() => Ppt.Deck(
        [new TextBox("제목", "사업 개요", Height: 40, FontSize: 24), new TextBox("넘침", "첫째 문단\n둘째 문단\n셋째 문단", Top: 150, Height: 40)],
        [new TextBox("본문", "둘째 쪽 본문", Height: 60)],
        [new TextBox("본문", "셋째 쪽", Height: 60)]);

    [Fact]
    public void AnalyzePresentation_reports_progress_and_overflow_and_ExportMarkdown_writes_each_slide()
    {
        var ppt = Ppt.Fresh();
        var path = Deck();
        var progress = new Reports<SlideAnalysisProgress>();

        var analysis = ppt.AnalyzePresentation(path, progress);
        Assert.Equal(3, analysis.Slides.Count);
        Assert.Equal(["넘침"], analysis.Shapes.Where(s => s.IsOverflow).Select(s => s.ShapeName));
        Assert.Contains(analysis.Shapes, s => s.SlideIndex == 2 && s.FullText == "둘째 쪽 본문");
        Assert.Contains(progress.Items, p => p.Kind == AnalysisProgressKind.ShapeBatch && p.ShapeBatch!.Any(s => s.ShapeName == "넘침"));
        Assert.Equal([1, 2, 3], progress.Items.Where(p => p.Kind == AnalysisProgressKind.SlideCompleted).Select(p => p.SlideIndex));

        var md = Path.Combine(TestDeck.TempFolder(), "deck.md");
        var exported = ppt.ExportMarkdown(path, md);
        Assert.Equal((md, 3, 0), (exported.OutputPath, exported.SlideCount, exported.WarningCount));
        var text = File.ReadAllText(md);
        Assert.Contains("## 슬라이드 01. 사업 개요", text);
        Assert.Contains("둘째 쪽 본문", text);
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(md)!, "deck_assets", "slide-03.png")));
    }

    [Fact]
    public void ExportPdf_writes_ranges_leaves_hidden_slides_out_refuses_overwrite_and_times_out()
    {
        var ppt = Ppt.Fresh();
        var path = Deck();
        TestDeck.Hide(path, 3);
        var folder = TestDeck.TempFolder();

        var all = ppt.ExportPdf(new PdfExportRequest(path, Path.Combine(folder, "all.pdf")));
        Assert.Equal((2, 3, 1), (all.Pages, all.TotalSlides, all.HiddenSkipped));
        Assert.Equal(2, TestDeck.PdfPages(all.OutputPath));
        Assert.Equal(3, TestDeck.PdfPages(ppt.ExportPdf(new PdfExportRequest(path, all.OutputPath, IncludeHidden: true, Overwrite: true)).OutputPath));
        Assert.Throws<IOException>(() => ppt.ExportPdf(new PdfExportRequest(path, all.OutputPath)));

        var range = ppt.ExportPdf(new PdfExportRequest(path, Path.Combine(folder, "range.pdf"), [1, 2]));
        Assert.Equal(2, TestDeck.PdfPages(range.OutputPath));
        Assert.Throws<ArgumentException>(() => ppt.ExportPdf(new PdfExportRequest(path, Path.Combine(folder, "bad.pdf"), [3])));
        Assert.Throws<ArgumentException>(() => ppt.ExportPdf(new PdfExportRequest(path, Path.Combine(folder, "bad.pdf"), [7])));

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
        Assert.True(ppt.IsPowerPointRunning);
    }

    [Fact]
    public void Fonts_line_breaks_images_and_autofit_are_measured_on_the_slide()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("제목", "사업 개요", Height: 40, FontSize: 24),
            new TextBox("본문", "가나다라마바사아자차카타파하 가나다라마바사아자차카타파하\n둘째 줄\u000b이어진 줄", Top: 150, Width: 200, Height: 200, FontSize: 20),
            new TextBox("넘침", "첫째 문단\n둘째 문단\n셋째 문단", Top: 400, Height: 40),
            new TextBox("또 넘침", "첫째\n둘째\n셋째", Left: 400, Top: 400, Width: 200, Height: 40)]);

        var fonts = ppt.ListSlideFonts(path, 1);
        Assert.Contains(fonts, f => f.ShapeName == "제목" && f.FontSize == 24);

        var lines = ppt.GetTextLineBreaks(path, 1, "본문");
        Assert.Equal(["AutoWrap", "AutoWrap", "AutoWrap", "Enter", "ShiftEnter", "None"], lines.Select(l => l.BreakType.ToString()));
        Assert.Equal(["둘째 줄", "이어진 줄"], lines.TakeLast(2).Select(l => l.Text.Trim()));

        var thumbnail = ppt.GetSlideThumbnailAsync(path, 1).GetAwaiter().GetResult();
        Assert.Equal((960, 540), PptxPictureReader.ReadImageSize(File.OpenRead(thumbnail)));
        var rendered = ppt.RenderSlideAsync(path, 1, 2f).GetAwaiter().GetResult();
        Assert.Equal((1440, 1080), PptxPictureReader.ReadImageSize(File.OpenRead(rendered.PngPath)));

        ppt.FixShapeAsync(path, 1, "또 넘침").GetAwaiter().GetResult();
        Assert.True(ppt.GetShapeInfo(path, 1, "또 넘침").FontSize < 18);
        Assert.Equal(18, ppt.GetShapeInfo(path, 1, "넘침").FontSize);

        var fit = ppt.AutoFitAsync(path).GetAwaiter().GetResult();
        var detail = Assert.Single(fit.Details);
        Assert.Equal(("넘침", 18f), (detail.ShapeName, detail.OriginalFontSize));
        Assert.True(detail.FinalFontSize < 18);
        var fixedBox = ppt.GetShapeInfo(path, 1, "넘침");
        Assert.False(fixedBox.IsOverflow);
        Assert.True(TestDeck.Read(path, 1)["넘침"].All(r => r.Size < 18));
    }
}
