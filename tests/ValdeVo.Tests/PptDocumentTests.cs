using ValdeVo.Models;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

public class PptDocumentTests
{
    [Fact]
    public void Open_documents_and_windows_are_listed_activated_and_navigated()
    {
        var ppt = Ppt.Fresh();
        Assert.True(ppt.IsPowerPointRunning);
        var first = Ppt.Deck([new TextBox("제목", "첫 문서")], [new TextBox("본문", "둘째 쪽")]);
        var second = Ppt.Deck([new TextBox("제목", "다른 문서")]);
        Ppt.OpenInWindow(first);
        Ppt.OpenInWindow(second);
        var hidden = Ppt.Deck([new TextBox("t", "숨은 문서")]);
        // The last argument of 0 opens the deck with no window, so it shows up only as windowless.
        Ppt.App.Presentations.Open(hidden, 0, 0, 0);
        var received = Ppt.Deck([new TextBox("t", "받은 파일")]);
        // A protected view counts as neither an open presentation nor a window.
        Ppt.App.ProtectedViewWindows.Open(received);

        Assert.Equal([(first, 2), (second, 1)], ppt.GetOpenPresentations().Where(p => p.Path != hidden).Select(p => (p.Path, p.SlideCount)));
        var windows = ppt.ListOpenWindows();
        Assert.Equal([first, second], windows.Select(w => w.Path));
        // The deck opened last is the active one.
        Assert.True(windows.Single(w => w.Path == second).IsActive);
        Assert.Equal([hidden], ppt.ListWindowlessPresentations().Select(p => p.Path));
        Assert.Equal(received, Assert.Single(ppt.ListProtectedViews()).Path);
        Assert.True(ppt.IsOpenInWindow(first));
        Assert.False(ppt.IsOpenInWindow(hidden));

        ppt.ActivatePresentation(first);
        ppt.NavigateToSlide(first, 2);
        var active = ppt.GetActivePresentation();
        Assert.Equal((first, 2, 2), (active.Path, active.SlideCount, active.CurrentSlide));
        ppt.GoToSlide(first, 1);
        Assert.Equal(1, ppt.GetActivePresentation().CurrentSlide);
        ppt.NavigateToShapeAsync(first, 2, "본문").GetAwaiter().GetResult();
        Assert.Equal(2, ppt.GetActivePresentation().CurrentSlide);

        // 창 없이 열린 문서를 PowerPoint 창으로 연다.
        ppt.OpenPptxInPowerPoint(hidden);
        Assert.True(ppt.IsOpenInWindow(hidden));
    }

    [Fact]
    public void OpenAndWait_reports_protected_view_then_unblocks_a_downloaded_file()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("t", "받은 파일")], [new TextBox("t", "둘째")]);
        // The Zone.Identifier stream with ZoneId=3 marks the file as downloaded from the internet.
        File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\nZoneId=3\n");
        var view = Ppt.App.ProtectedViewWindows.Open(path);

        var guarded = ppt.OpenAndWait(path, unblock: false, TimeSpan.FromSeconds(5));
        // With unblock off, the deck stays in protected view but the mark is still reported.
        Assert.Equal((OpenedState.ProtectedView, true, false), (guarded.State, guarded.HadDownloadMark, guarded.Unblocked));

        Ppt.App.Presentations.Open(path, 0, 0, 0);
        var opened = ppt.OpenAndWait(path, unblock: true, TimeSpan.FromSeconds(5));
        Assert.Equal((OpenedState.Normal, true, true, 2), (opened.State, opened.HadDownloadMark, opened.Unblocked, opened.SlideCount));
        // Unblocking deletes the stream and replaces the protected view with a normal window.
        Assert.False(File.Exists(path + ":Zone.Identifier"));
        Assert.Empty(ppt.ListProtectedViews());
        Assert.True(ppt.IsOpenInWindow(path));
    }

    [Fact]
    public void KeepOpen_holds_a_deck_and_an_orphan_in_the_work_folder_is_closed()
    {
        var ppt = Ppt.Fresh();
        var work = TestDeck.TempFolder();
        var working = TestDeck.Create(Path.Combine(work, "작업.pptx"), [new TextBox("t", "작업")]);

        var handle = ppt.KeepOpen(working, readOnly: true);
        // A read-only hold shows as one lease in the state text.
        Assert.Contains("작업.pptx[leases=1", ppt.DescribeState());
        dynamic deck = Ppt.App.Presentations.Cast<PowerPointStandIn.Presentation>().Single(p => p.FullName == working);
        deck.Slides[1].Shapes["t"].TextFrame.TextRange.Text = "저장 안 한 글";
        handle.Dispose();
        // 저장하지 않은 문서는 닫지 않고 남겨 둔다.
        Assert.Contains("작업.pptx[leases=0", ppt.DescribeState());
        // An unsaved deck is not closed even after its lease is gone.
        Assert.Empty(ppt.CloseOrphanedPresentations(work, []));

        // Saved = -1 is the COM true value.
        deck.Saved = -1; // 사용자가 바꾼 것을 버렸다.
        // Here the folder passed is a fresh one, yet the deck named in the list is closed.
        Assert.Equal(["작업.pptx"], ppt.CloseOrphanedPresentations(TestDeck.TempFolder(), [working]));
        Assert.Equal("", ppt.DescribeState());
        // The unsaved edit was discarded, so the file keeps its original text.
        Assert.Equal("작업", ppt.GetShapeInfo(working, 1, "t").FullText);
    }

    [Fact]
    public void A_user_selection_in_a_watched_deck_stops_the_next_write()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("제목", "원래"), new TextBox("본문", "본문")]);
        var deck = Ppt.OpenInWindow(path);

        using (ppt.WatchUserActivity(path))
        {
            ppt.SetShapeText(path, 1, "제목", "첫 쓰기");
            // A selection made by the user counts as activity in a watched deck.
            deck.Windows[1].Selection.SelectShape(1, "본문");
            var stop = Record.Exception(() => ppt.SetShapeText(path, 1, "제목", "둘째 쓰기"));
            // The exception may arrive wrapped, so its base exception is checked.
            Assert.IsType<PptUserInterventionException>(stop?.GetBaseException());

            // Clearing the selection lets writes go through again.
            ppt.ClearSelection(path);
            ppt.SetShapeText(path, 1, "제목", "셋째 쓰기");
        }
        Assert.Equal("셋째 쓰기", ppt.GetShapeInfo(path, 1, "제목").FullText);
    }
}
