using System.Collections.Concurrent;
using ValdeVo.Models;
using ValdeVo.Services;
using ValdeVo.ViewModels;
using Xunit;

namespace ValdeVo.Tests;

/// <summary>The editor window's view model and the debug API's SPDX service, on the PowerPoint stand-in.</summary>
public class EditorTests
{
    /// <summary>Runs the view model's status posts at once (the window's WpfDispatcher posts them to its thread).</summary>
    sealed class DirectDispatcher : IUiDispatcher
    {
        /// <summary>
        /// Runs inline, so status changes are visible as soon as Post returns.
        /// </summary>
        public void Post(Action action) => action();
    }

    /// <summary>One thread that runs posted work in order, as the window's dispatcher thread does
    /// (Progress&lt;T&gt; reports and await continuations come back to it).</summary>
    sealed class UiThread : SynchronizationContext
    {
        /// <summary>
        /// Posted callbacks with their state, taken in FIFO order by the loop in Run.
        /// </summary>
        readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();

        public override void Post(SendOrPostCallback d, object? state)
        {
            // After CompleteAdding, Add throws InvalidOperationException, so work that arrives
            // after the body has finished is dropped instead of failing the test.
            try { _queue.Add((d, state)); } catch (InvalidOperationException) { } // 끝난 뒤에 온 일은 버린다.
        }

        /// <summary>
        /// Runs the body with this context installed and pumps its posts on the calling thread
        /// until the body's task completes, then restores the previous context.
        /// </summary>
        public static void Run(Func<Task> body)
        {
            var previous = Current;
            var ui = new UiThread();
            SetSynchronizationContext(ui);
            try
            {
                // Awaits inside the body capture this context, so their continuations land in
                // _queue and not on the thread pool.
                var task = body();
                // The completion signal runs on the default scheduler. If it were queued behind
                // the loop that waits for it, the loop would never end.
                task.ContinueWith(_ => ui._queue.CompleteAdding(), TaskScheduler.Default);
                // Blocks on the queue and runs each post until CompleteAdding lets the enumeration
                // finish.
                foreach (var (d, state) in ui._queue.GetConsumingEnumerable()) d(state);
                // Rethrows the body's exception, so failed assertions fail the test.
                task.GetAwaiter().GetResult();
            }
            finally { SetSynchronizationContext(previous); }
        }
    }

    /// <summary>A deck with its own file name: the tree structure is stored by file name.</summary>
    static string Deck() => TestDeck.Create(Path.Combine(TestDeck.TempFolder(), $"editor-{Guid.NewGuid():N}.pptx"),
        [new TextBox("제목", "사업 개요", Height: 40, FontSize: 24),
         new TextBox("본문", "첫째 문단\n둘째 문단\n셋째 문단", Top: 150, Height: 120),
         new TextBox("넘침", "가\n나\n다", Top: 400, Height: 40)],
        [new TextBox("본문", "2025년 예산", Height: 60)]);

    /// <summary>Refresh as the window's Loaded does, then waits for the analysis it starts.</summary>
    static async Task<ValdeVoViewModel> Opened(IPptComService ppt)
    {
        var vm = new ValdeVoViewModel(ppt, new DirectDispatcher());
        vm.RefreshCommand.Execute(null);
        await Idle(vm);
        return vm;
    }

    static async Task Idle(ValdeVoViewModel vm)
    {
        // Polls every 20 ms, at most 1500 times (about 30 seconds), then asserts that the view
        // model is idle.
        for (int i = 0; (vm.IsAnalyzing || vm.IsBusy) && i < 1500; i++) await Task.Delay(20);
        Assert.False(vm.IsAnalyzing || vm.IsBusy);
    }

    /// <summary>
    /// Paragraph numbers are 1-based: paragraph 1 of 본문 is "첫째 문단", and Insert at 3 adds a
    /// paragraph after the third.
    /// </summary>
    static ParagraphChange Change(int paragraph, string oldText, string newText, ParagraphChangeKind kind = ParagraphChangeKind.Replace) => new()
    {
        Id = $"S1:N본문:{paragraph}", SlideIndex = 1, ShapeName = "본문", ParagraphIndex = paragraph,
        OldText = oldText, NewText = newText, Kind = kind,
    };

    [Fact]
    public void Refresh_analyzes_the_deck_exports_and_a_moved_node_is_saved_with_the_structure() => UiThread.Run(async () =>
    {
        var ppt = Ppt.Fresh();
        var path = Deck();
        Ppt.OpenInWindow(path);
        // Set one second early so that file-time granularity does not hide the CSV this run
        // writes.
        var started = DateTime.Now.AddSeconds(-1);

        var vm = await Opened(ppt);
        Assert.Equal(path, Assert.Single(vm.Presentations).Path);
        // Item 0 covers the whole deck: 4 shapes (three on slide 1 plus one on slide 2) and 1
        // overflow, 넘침, whose three lines sit in a 40pt-high box.
        Assert.Equal([0, 1, 2], vm.SlideItems.Select(s => s.SlideIndex));
        Assert.Equal((4, 1), (vm.SlideItems[0].ShapeCount, vm.SlideItems[0].OverflowCount));
        Assert.Equal((1, true), (vm.TotalOverflowCount, vm.HasOverflows));
        Assert.Equal(["1:제목", "1:본문", "1:넘침", "2:본문"], vm.RootNodes.Select(n => n.NodeId));
        Assert.Equal((ShapeRole.Title, ShapeRole.Body), (vm.FindNode("1:제목")!.Shape.Role, vm.FindNode("1:본문")!.Shape.Role));
        Assert.Equal(4, vm.CurrentShapes.Count);
        vm.SelectedSlide = vm.SlideItems[2];
        Assert.Equal(["본문"], vm.CurrentShapes.Select(s => s.ShapeName));
        // Choosing slide 2 hides slide 1's root nodes.
        Assert.Equal([false, false, false, true], vm.RootNodes.Select(n => n.IsVisible));

        var md = Path.Combine(TestDeck.TempFolder(), "deck.md");
        await vm.ExportMarkdownAsync(md);
        Assert.Contains("사업 개요", File.ReadAllText(md));

        // CSV는 임시 폴더에 쓰인다. 그 뒤 기본 앱으로 여는 단계는 여기(Linux, xdg-open 없음)서 실패해 상태줄에 오류로 남는다.
        vm.SelectedSlide = vm.SlideItems[0];
        await vm.ExportCsvCommand.ExecuteAsync(null);
        // The write-time filter picks the file from this run among older exports in the temp
        // folder.
        var csv = Directory.GetFiles(Path.GetTempPath(), "valdevo_export_*.csv").Single(f => File.GetLastWriteTime(f) >= started);
        var rows = File.ReadAllLines(csv);
        Assert.StartsWith("Slide,Shape,FontSize", rows[0]);
        // A header row plus one row for each of the four shapes.
        Assert.Equal(5, rows.Length);
        // 넘침 has font size 18 and its overflow column reads Y.
        Assert.Contains(rows, r => r.StartsWith("1,\"넘침\",18,") && r.Contains(",Y,"));
        File.Delete(csv);

        // 문서에서 글이 바뀐 뒤 새로고침하면 같은 문서를 다시 분석한다.
        ppt.SetShapeText(path, 1, "제목", "사업 계획");
        vm.RefreshCommand.Execute(null);
        await Idle(vm);
        Assert.Contains(vm.CurrentShapes, s => s.ShapeName == "제목" && s.TextPreview == "사업 계획");

        // 본문을 제목 안으로 옮기고 저장하면 다음 분석이 그 구조를 되살린다.
        vm.MoveNode(vm.FindNode("1:본문")!, vm.FindNode("1:제목")!, ValdeVoViewModel.DropPosition.Inside);
        vm.MoveNode(vm.FindNode("2:본문")!, vm.FindNode("1:제목")!, ValdeVoViewModel.DropPosition.Above);
        vm.SaveTreeStructure();
        // A fresh view model rebuilds the tree from the saved structure, not from the earlier
        // instance.
        var again = await Opened(ppt);
        Assert.Equal(["2:본문", "1:제목", "1:넘침"], again.RootNodes.Select(n => n.NodeId));
        Assert.Equal("1:제목", again.FindNode("1:본문")!.Parent!.NodeId);
    });

    [Fact]
    public void Paragraph_changes_mark_red_and_undo_then_marks_clear_rules_replace_and_autofit_fits() => UiThread.Run(async () =>
    {
        var ppt = Ppt.Fresh();
        var path = Deck();
        Ppt.OpenInWindow(path);
        var vm = await Opened(ppt);

        // 붙여넣기 편집창의 확정분: 고침 · 비움(삭제) · 덧붙임, 빨간색 표시.
        await vm.ApplyParagraphChangesAsync([
            Change(1, "첫째 문단", "고친 첫째"),
            Change(2, "둘째 문단", "", ParagraphChangeKind.Clear),
            Change(3, "", "덧붙인 넷째", ParagraphChangeKind.Insert)], markRed: true);
        // Clear removes the second paragraph entirely, and the insert lands after the last one.
        Assert.Equal("고친 첫째\n셋째 문단\n덧붙인 넷째", TestDeck.Text(path, 1, "본문"));
        // Runs of the replaced and inserted paragraphs are red, and the untouched third is not;
        // the two marks match the two red paragraphs.
        Assert.Equal(["FF0000", null, "FF0000"], TestDeck.Read(path, 1)["본문"].Select(r => r.Color));
        Assert.True(vm.HasMarks && vm.CanUndo);
        Assert.Equal(2, MarkStore.Get(path).Count);

        // Undo restores text and colours and empties the mark store in one step.
        await vm.UndoCommand.ExecuteAsync(null);
        Assert.Equal("첫째 문단\n둘째 문단\n셋째 문단", TestDeck.Text(path, 1, "본문"));
        Assert.All(TestDeck.Read(path, 1)["본문"], r => Assert.NotEqual("FF0000", r.Color));
        Assert.False(vm.HasMarks || vm.CanUndo);
        Assert.Empty(MarkStore.Get(path));

        // 적용되지 못한 변경(없는 문단 자리)은 되돌리기를 열지 않는다: 뒤집으면 실제 문단을 지운다.
        await vm.ApplyParagraphChangesAsync([Change(9, "", "없는 자리", ParagraphChangeKind.Insert)], markRed: false);
        Assert.False(vm.CanUndo);

        // 표시만 지우면 글은 남는다.
        await vm.ApplyParagraphChangesAsync([Change(3, "셋째 문단", "고친 셋째")], markRed: true);
        // Index 2 is the third paragraph, which the change replaced.
        Assert.Equal("FF0000", TestDeck.Read(path, 1)["본문"][2].Color);
        await vm.ClearMarksCommand.ExecuteAsync(null);
        Assert.Equal("첫째 문단\n둘째 문단\n고친 셋째", TestDeck.Text(path, 1, "본문"));
        Assert.All(TestDeck.Read(path, 1)["본문"], r => Assert.NotEqual("FF0000", r.Color));
        Assert.False(vm.HasMarks);

        // PptRules.Current is shared across the process, so the rule list is swapped only for this
        // command and restored in finally.
        var rules = PptRules.Current.ReplaceRules;
        PptRules.Current.ReplaceRules = [new ReplaceRule { Find = "2025", Replace = "2026" }];
        try { await vm.ApplyRulesCommand.ExecuteAsync(null); }
        finally { PptRules.Current.ReplaceRules = rules; }
        Assert.Equal("2026년 예산", TestDeck.Text(path, 2, "본문"));
        // A rule replacement is logged to the change history under the type RuleReplace.
        Assert.Contains(ChangeHistoryService.LoadRecent(5), e => e.ChangeType == "RuleReplace" && e.NewValue == "2026년 예산");

        // Autofit shrinks 넘침's runs below their 18pt until no shape overflows.
        await vm.AutoFitAllCommand.ExecuteAsync(null);
        Assert.Equal(0, vm.TotalOverflowCount);
        Assert.All(TestDeck.Read(path, 1)["넘침"], r => Assert.True(r.Size < 18));
    });

    [Fact]
    public void Spdx_extracts_a_slide_applies_a_change_and_an_overflow_and_undoes() => UiThread.Run(async () =>
    {
        var ppt = (PptComService)Ppt.Fresh();
        var path = Deck();
        Ppt.OpenInWindow(path);
        var spdx = new SpdxService(await Opened(ppt), ppt);

        var (text, entries) = spdx.ExtractSpdx(path, 1);
        // Each shape gives a shape:text entry followed by one line entry per paragraph: 제목 has 1,
        // 본문 3 and 넘침 3.
        Assert.Equal(["shape:text", "line", "shape:text", "line", "line", "line", "shape:text", "line", "line", "line"], entries.Select(e => e.Type));
        Assert.Contains("2\t1\tline\t9\t24\t제목\t사업 개요", text);
        var second = entries.Single(e => e.Text == "둘째 문단");
        // The paragraph's parent is entry 3, the 본문 shape entry, and LineIndex is 0-based.
        Assert.Equal((3, "본문", 1), (second.ParentId, second.ShapeName, second.LineIndex));

        // 제목 한 줄은 그대로 맞고, 본문 둘째 문단은 줄바꿈으로 늘어나 상자를 넘친다.
        var result = spdx.ApplyPatch(path, 1, $"# 설명\n2\t사업 계획\n{second.Id}\t하나\\n둘\\n셋\\n넷\\n다섯\n4\t첫째 문단", entries, smartTrim: false);
        Assert.True(result.Ok, result.Message);
        Assert.Equal([("제목", "사업 개요", "사업 계획"), ("본문", "둘째 문단", "하나\v둘\v셋\v넷\v다섯")],
            result.Changes.Select(c => (c.ShapeName, c.OriginalText, c.NewText)));
        var overflow = Assert.Single(result.OverflowEntries);
        Assert.Equal((second.Id, "본문"), (overflow.Id, overflow.ShapeName));
        Assert.Single(result.Violations); // 반각 18 > 최대 9
        Assert.Equal("사업 계획", TestDeck.Text(path, 1, "제목"));
        // Soft breaks keep the five pieces in one paragraph, so 본문 still has three paragraphs.
        Assert.Equal("첫째 문단\n하나둘셋넷다섯\n셋째 문단", TestDeck.Text(path, 1, "본문"));
        // The whole patch is a single undo step.
        Assert.Equal(1, spdx.GetUndoCount(path, 1));

        var undone = spdx.Undo(path, 1);
        Assert.Equal((true, 0), (undone.Ok, undone.RemainingUndoCount));
        Assert.Equal("사업 개요", TestDeck.Text(path, 1, "제목"));
        Assert.Equal("첫째 문단\n둘째 문단\n셋째 문단", TestDeck.Text(path, 1, "본문"));
        // The undo stack is empty now, so a second Undo fails.
        Assert.False(spdx.Undo(path, 1).Ok);
    });
}
