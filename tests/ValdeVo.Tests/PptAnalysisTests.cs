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
    public void ExportPdf_leaves_hidden_slides_out_refuses_bad_ranges_and_recovers_from_a_timeout()
    {
        var ppt = Ppt.Fresh();
        var path = Deck();
        TestDeck.Hide(path, 3);
        var folder = TestDeck.TempFolder();

        var all = ppt.ExportPdf(new PdfExportRequest(path, Path.Combine(folder, "all.pdf")));
        Assert.Equal((2, 3, 1), (all.Pages, all.TotalSlides, all.HiddenSkipped));
        Assert.Equal(2, TestDeck.PdfPages(all.OutputPath));
        Assert.Equal(3, TestDeck.PdfPages(ppt.ExportPdf(new PdfExportRequest(path, Path.Combine(folder, "hidden.pdf"), IncludeHidden: true)).OutputPath));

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
    public void Line_breaks_are_measured_and_FixShape_shrinks_only_its_shape()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("본문", "가나다라마바사아자차카타파하 가나다라마바사아자차카타파하\n둘째 줄\u000b이어진 줄", Top: 150, Width: 200, Height: 200, FontSize: 20),
            new TextBox("넘침", "첫째 문단\n둘째 문단\n셋째 문단", Top: 400, Height: 40),
            new TextBox("또 넘침", "첫째\n둘째\n셋째", Left: 400, Top: 400, Width: 200, Height: 40)]);

        var lines = ppt.GetTextLineBreaks(path, 1, "본문");
        Assert.Equal(["AutoWrap", "AutoWrap", "AutoWrap", "Enter", "ShiftEnter", "None"], lines.Select(l => l.BreakType.ToString()));
        Assert.Equal(["둘째 줄", "이어진 줄"], lines.TakeLast(2).Select(l => l.Text.Trim()));

        ppt.FixShapeAsync(path, 1, "또 넘침").GetAwaiter().GetResult();
        Assert.True(ppt.GetShapeInfo(path, 1, "또 넘침").FontSize < 18);
        Assert.Equal(18, ppt.GetShapeInfo(path, 1, "넘침").FontSize);
    }
}
