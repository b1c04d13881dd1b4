/*
 * Runs the agent chat window, where typed requests go to the agent and external requests go
 * through a plan, preview and approval flow. Send_Click first resolves the target document from
 * the request text, then RunTurnAsync shows the call as one ConsoleTurn, fed by progress events
 * through Show. Card and session state live on the agent, and UpdateBars shows their bars after
 * each action. AcceptExternalRequest plans and previews an external job as a PlanEntry, whose
 * buttons apply or cancel it and report the outcome to the job registry. Option checkboxes and the
 * window bounds are read from PptRules at start and written back on change and on closing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ValdeVo.Agent;
using ValdeVo.Application;
using ValdeVo.Infrastructure;
using ValdeVo.Llm;
using ValdeVo.Models;
using ValdeVo.Rag;
using ValdeVo.Services;

namespace ValdeVo.Views;

/// <summary>
/// 에이전트 대화창. 요청을 에이전트에 넘기고 진행을 콘솔에 보이며,
/// 외부 요청은 작업계획 → 미리보기 → 승인 흐름으로 돌린다.
/// </summary>
public partial class AgentChatWindow : Window
{
    private readonly DocumentSession _session;
    private readonly IPptComService _ppt;
    private readonly ILlmClient _llm;
    private readonly ApprovalWorkflow _approval;
    private readonly AgentWorkflow _agent;
    private readonly PptIndexer _indexer;
    private readonly ExternalJobRegistry _jobs;
    private readonly UpdateService _update;
    private readonly Action _openEditor;
    private readonly string? _initialDirectory;
    /// <summary>
    /// Every 150 ms the timer advances each running turn and its running step. It is stopped in
    /// Window_Closing.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(150) };

    public ObservableCollection<ConsoleTurn> Turns { get; } = new();

    public AgentChatWindow(
        DocumentSession session,
        IPptComService ppt,
        ILlmClient llm,
        ApprovalWorkflow approval,
        AgentWorkflow agent,
        PptIndexer indexer,
        ExternalJobRegistry jobs,
        UpdateService update,
        Action openEditor,
        string? initialDirectory = null)
    {
        InitializeComponent();
        _session = session;
        _ppt = ppt;
        _llm = llm;
        _approval = approval;
        _agent = agent;
        _indexer = indexer;
        _jobs = jobs;
        _update = update;
        _openEditor = openEditor;
        _initialDirectory = initialDirectory;

        TargetText.DataContext = session;
        ConsoleList.ItemsSource = Turns;
        // The console scrolls to the end only when a turn is added or removed, not when a turn
        // already in the list grows.
        Turns.CollectionChanged += (_, _) => ConsoleScroll.ScrollToEnd();
        _timer.Tick += (_, _) =>
        {
            foreach (var turn in Turns.Where(t => t.IsRunning))
            {
                turn.Tick();
                turn.RunningStep?.Tick();
            }
        };
        _timer.Start();

        // Each checkbox, the matching window or agent flag, and the stored rule are set from one
        // value, so all three agree at start. Setting_Click copies the values back the other way.
        var rules = PptRules.Current;
        TopmostBox.IsChecked = Topmost = rules.ChatTopmost;
        ExternalWritingBox.IsChecked = _agent.ExternalWriting = rules.ExternalCardWriting;
        LlmFitBox.IsChecked = _agent.LlmFit = rules.LlmLengthFit;
        InPlaceBox.IsChecked = _agent.PreferInPlace = rules.WorkInOpenWindow;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Bounds are restored only from exactly four comma-separated invariant-culture numbers,
        // such as "100,50,800,600" giving Left=100 and Height=600. Any other number of parts keeps
        // the default placement.
        if (PptRules.Current.ChatWindowBounds?.Split(',') is { Length: 4 } b)
        {
            Left = double.Parse(b[0], CultureInfo.InvariantCulture);
            Top = double.Parse(b[1], CultureInfo.InvariantCulture);
            Width = double.Parse(b[2], CultureInfo.InvariantCulture);
            Height = double.Parse(b[3], CultureInfo.InvariantCulture);
        }

        StatusText.Text = "LLM 연결 확인 중…";
        // The connection test and the update check each have their own try block, so a failed
        // connection still lets the update check run.
        try
        {
            await _llm.TestConnectionAsync();
            StatusText.Text = "LLM 연결됨";
        }
        catch (Exception ex)
        {
            StatusText.Text = "LLM 연결 실패: " + ex.Message;
        }

        try
        {
            // An assembly without a version is reported as 0.0.
            var check = await _update.CheckAsync(typeof(AgentChatWindow).Assembly.GetName().Version ?? new Version(0, 0));
            Note(check.Message, check.IsUpdateAvailable);
        }
        catch (Exception ex)
        {
            Note("업데이트 확인 실패: " + ex.Message, true);
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _timer.Stop();
        // Bounds are written with the invariant culture so that Window_Loaded parses the same
        // numbers under any locale.
        PptRules.Current.ChatWindowBounds = string.Join(",",
            new[] { Left, Top, Width, Height }.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        PptRules.Current.Save();
    }

    private void Setting_Click(object sender, RoutedEventArgs e)
    {
        var rules = PptRules.Current;
        // All four boxes are read on every click, so one handler keeps every option in step. The
        // rules are saved once at the end.
        Topmost = rules.ChatTopmost = TopmostBox.IsChecked == true;
        _agent.ExternalWriting = rules.ExternalCardWriting = ExternalWritingBox.IsChecked == true;
        _agent.LlmFit = rules.LlmLengthFit = LlmFitBox.IsChecked == true;
        _agent.PreferInPlace = rules.WorkInOpenWindow = InPlaceBox.IsChecked == true;
        rules.Save();
    }

    /// <summary>시스템 알림 한 줄을 콘솔에 올린다.</summary>
    private void Note(string text, bool warning = false)
    {
        // A note is a system turn with an empty request and IsRunning false, so the timer never
        // ticks it.
        var turn = new ConsoleTurn("", system: true) { IsRunning = false };
        turn.AddOutcome(new NoteEntry(text, warning));
        Turns.Add(turn);
    }

    /// <summary>
    /// 요청문이 따옴표 친 .pptx 경로나 열린 .pptx의 이름을 가리키면 그 문서를 대상으로 고른다.
    /// 이름이 여러 문서에 맞으면 그 후보 가운데서 고르게 하고, 고르지 않으면 대상을 비운다.
    /// </summary>
    private async Task PickMentionedFileAsync(string text)
    {
        // A quoted .pptx path wins over name matching. Its slide count is read off the UI thread.
        if (AgentWorkflow.MentionedPresentationPath(text) is { } path)
        {
            _session.Presentation = new PptPresentation(Path.GetFileName(path), path, await Task.Run(() => _ppt.ListSlides(path).Count));
            return;
        }
        var open = await Task.Run(_ppt.ListOpenWindows);
        var match = OpenFileMatcher.Match(text, open);
        // With one match the target is set. With several, a dialog lets the user pick, and the
        // target is cleared if that dialog is not confirmed. With no match the current target
        // stays.
        if (match is { Kind: FileMatchKind.One, File: { } file })
            _session.Presentation = new PptPresentation(file.Name, file.Path, file.SlideCount);
        else if (match.Kind == FileMatchKind.Ambiguous && new OpenFilesWindow(match.Candidates, _session) { Owner = this }.ShowDialog() != true)
            _session.Presentation = null;
    }

    private async void ChooseFile_Click(object sender, RoutedEventArgs e)
    {
        var open = await Task.Run(_ppt.ListOpenWindows);
        new OpenFilesWindow(open, _session) { Owner = this }.ShowDialog();
    }

    // ── 에이전트 대화 ──

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text.Trim();
        if (text.Length == 0) return;
        try
        {
            await PickMentionedFileAsync(text);
        }
        catch (Exception ex)
        {
            Note("문서를 읽지 못했습니다: " + ex.Message, true);
            return;
        }
        // Without a target, the session's own target text is shown as a warning and the input
        // stays in the box for another try.
        if (_session.Presentation?.Path is not { } path)
        {
            Note(_session.TargetText, true);
            return;
        }
        // The input is cleared only once a target is known.
        InputBox.Clear();
        await RunTurnAsync(text, progress => _agent.RunAsync(path, text, progress, CancellationToken.None));
    }

    private void CopyPrompt_Click(object sender, RoutedEventArgs e)
    {
        if (_agent.PendingCards is { } pending)
            Clipboard.SetText(pending.Prompt);
    }

    private async void ApplyCards_Click(object sender, RoutedEventArgs e)
    {
        // The card answer pasted into the input box is read before the box is cleared.
        var answer = InputBox.Text;
        InputBox.Clear();
        await RunTurnAsync("카드 원고 적용", progress => _agent.ApplyPendingCardsAsync(answer, progress, CancellationToken.None));
    }

    private async void WriteDefault_Click(object sender, RoutedEventArgs e)
    {
        await RunTurnAsync("카드 기본값으로 작성", progress => _agent.WritePendingWithDefaultAsync(progress, CancellationToken.None));
    }

    private void Approve_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Whether approval succeeds or throws, the result is noted and the bars are refreshed.
            Note("승인했습니다: " + _agent.Approve());
        }
        catch (Exception ex)
        {
            Note(ex.Message, true);
        }
        UpdateBars();
    }

    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        _agent.Discard();
        Note("작업 사본을 폐기했습니다.");
        UpdateBars();
    }

    /// <summary>에이전트 호출 한 번을 콘솔의 한 턴으로 돌린다.</summary>
    private async Task RunTurnAsync(string request, Func<IProgress<AgentEvent>, Task<AgentTurnResult>> call)
    {
        // The turn is added and set waiting before the call, so the request shows at once.
        var turn = new ConsoleTurn(request);
        Turns.Add(turn);
        turn.StartWaiting();
        // The action panel is disabled for the whole call, so a second agent call cannot start
        // while one is running. The finally block enables it again.
        ActionPanel.IsEnabled = false;
        AgentTurnResult? result = null;
        try
        {
            // Progress<T> is created here on the UI thread, so each event is handed to Show on
            // that thread.
            result = await call(new Progress<AgentEvent>(ev => Show(turn, ev)));
            turn.AddOutcome(new AnswerEntry(result.Run.Summary));
            foreach (var change in result.Changes)
                turn.Changes.Add(change);
            // Thumbnails are paired with slides by index, and a thumbnail past the end of
            // AfterSlides gets null. Example: 3 thumbnails and 2 slides give the third a null
            // slide.
            for (var i = 0; i < result.AfterThumbnails.Count; i++)
                turn.Thumbnails.Add(new ThumbnailItem(result.AfterThumbnails[i], i < result.AfterSlides.Count ? result.AfterSlides[i] : null));
            if (_agent.PendingCards is not null)
                turn.AddOutcome(new NoteEntry("카드 원고를 기다립니다. [복사]로 지시문을 복사해 작성한 답을 입력란에 붙여 넣고 [적용]을 누르세요."));
        }
        catch (Exception ex)
        {
            turn.AddOutcome(new NoteEntry(ex.Message, true));
        }
        finally
        {
            // The slide count is 0 when the call threw and result stayed null.
            turn.Finish(result?.AfterSlides.Count ?? 0);
            ActionPanel.IsEnabled = true;
            UpdateBars();
        }
    }

    private static void Show(ConsoleTurn turn, AgentEvent ev)
    {
        // A Thinking event restarts the waiting indicator. Any other event stops it before the
        // event is shown.
        if (ev.Kind == AgentEventKind.Thinking)
        {
            turn.StartWaiting();
            return;
        }
        turn.StopWaiting();
        switch (ev.Kind)
        {
            case AgentEventKind.ToolStarted:
                var line = ConsoleFormatting.Describe(ev.ToolName ?? "", ev.Text);
                if (!line.Hidden)
                    turn.Add(new ToolStepEntry(line.Label, line.Detail, ev.ToolName ?? ""));
                break;
            case AgentEventKind.ToolFinished:
                // A finished tool completes the latest still-running step with the same tool name.
                // If no step matches, the event is dropped.
                turn.Activity.OfType<ToolStepEntry>().LastOrDefault(s => s.IsRunning && s.ToolName == ev.ToolName)
                    ?.Complete(ConsoleFormatting.ResultLine(ev.Text, ev.IsError), ev.IsError);
                break;
            // While a step runs, messages become its clipped progress line of up to 60 characters.
            // This guarded case must come before the plain Message case, or it would never be
            // reached.
            case AgentEventKind.Message when turn.RunningStep is { } step:
                step.Progress(ConsoleFormatting.Clip(ev.Text, 60));
                break;
            case AgentEventKind.Message:
                turn.Add(new NarrationEntry(ev.Text));
                break;
            // Every other event kind is shown as a plain note.
            default:
                turn.Add(new NoteEntry(ev.Text));
                break;
        }
    }

    private void UpdateBars()
    {
        // Each bar is visible only while the agent holds pending cards or a session.
        CardsBar.Visibility = _agent.PendingCards is null ? Visibility.Collapsed : Visibility.Visible;
        SessionBar.Visibility = _agent.Session is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The clicked element's DataContext is the ConsoleTurn of its row.
    /// </summary>
    private void Summary_Click(object sender, MouseButtonEventArgs e) =>
        ((ConsoleTurn)((FrameworkElement)sender).DataContext).ToggleActivity();

    private void Changes_Click(object sender, MouseButtonEventArgs e) =>
        ((ConsoleTurn)((FrameworkElement)sender).DataContext).ToggleChanges();

    // ── 원문·템플릿·편집창 ──

    private async void AttachFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "원문 첨부",
            Filter = "원문 (*.pdf;*.pptx;*.md;*.markdown;*.txt)|*.pdf;*.pptx;*.md;*.markdown;*.txt",
            Multiselect = true,
        };
        if (_initialDirectory != null)
            dlg.InitialDirectory = _initialDirectory;
        if (dlg.ShowDialog(this) == true)
            await AttachAsync(dlg.FileNames);
    }

    private async void AttachFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "원문 폴더 첨부" };
        if (_initialDirectory != null)
            dlg.InitialDirectory = _initialDirectory;
        if (dlg.ShowDialog(this) == true)
            await AttachAsync([dlg.FolderName]);
    }

    private async Task AttachAsync(IEnumerable<string> paths)
    {
        try
        {
            // The agent returns the files and pages added by this call. The note also gives the
            // total attached so far.
            var (files, pages) = await _agent.AttachAsync(paths);
            Note($"원문 {files}개 · {pages}쪽 첨부 (모두 {_agent.AttachedSources.Count}개)");
        }
        catch (Exception ex)
        {
            Note("원문 첨부 실패: " + ex.Message, true);
        }
    }

    private void DetachAll_Click(object sender, RoutedEventArgs e)
    {
        _agent.DetachAll();
        Note("첨부를 모두 해제했습니다.");
    }

    private async void IndexTemplates_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "템플릿 폴더 색인" };
        if (_initialDirectory != null)
            dlg.InitialDirectory = _initialDirectory;
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Skipped counts the files the indexer reports as unchanged.
            var (files, slides, skipped) = await _indexer.IndexFolderAsync(dlg.FolderName);
            Note($"템플릿 색인 {ConsoleFormatting.ShortenFolder(dlg.FolderName)}: 파일 {files}개 · {slides}쪽 (변경 없음 {skipped}개)");
        }
        catch (Exception ex)
        {
            Note("템플릿 색인 실패: " + ex.Message, true);
        }
    }

    private void OpenEditor_Click(object sender, RoutedEventArgs e) => _openEditor();

    // ── 외부 요청: 작업계획 → 미리보기 → 승인 ──

    public async void AcceptExternalRequest(ExternalRequest request)
    {
        // An external request gets its own console turn, and its job is marked Running in the
        // registry before planning starts.
        var turn = new ConsoleTurn(request.Text);
        Turns.Add(turn);
        turn.StartWaiting();
        _jobs.Update(request.Id, ExternalJobState.Running);
        try
        {
            // The target is searched in the request text only when the request names no file.
            if (string.IsNullOrEmpty(request.File))
                await PickMentionedFileAsync(request.Text);
            var job = await _approval.PlanExternalAsync(_llm, request, _session);
            await _approval.PreparePreviewAsync(job);
            // On success the job stays with the PlanEntry and waits for the user. Only a failure
            // is written back to the registry here.
            turn.AddOutcome(new PlanEntry(job));
        }
        catch (Exception ex)
        {
            _jobs.Update(request.Id, ExternalJobState.Failed, ex.Message);
            turn.AddOutcome(new NoteEntry(ex.Message, true));
        }
        finally
        {
            // No slide count is shown for a planning turn.
            turn.Finish(0);
        }
    }

    private async void PlanApprove_Click(object sender, RoutedEventArgs e)
    {
        var job = ((PlanEntry)((FrameworkElement)sender).DataContext).Job;
        // The plan buttons act only on a job in PreviewReady. Clicks in any other state are
        // ignored.
        if (job.State != PptJobState.PreviewReady) return;
        try
        {
            var path = await _approval.ApplyAsync(job);
            // The registry receives the applied path as the job's result.
            _jobs.Update(job.ExternalRequestId!, ExternalJobState.Completed, path);
            Note("적용했습니다: " + path);
        }
        catch (Exception ex)
        {
            _jobs.Update(job.ExternalRequestId!, ExternalJobState.Failed, ex.Message);
            Note(ex.Message, true);
        }
    }

    private void PlanCancel_Click(object sender, RoutedEventArgs e)
    {
        var job = ((PlanEntry)((FrameworkElement)sender).DataContext).Job;
        if (job.State != PptJobState.PreviewReady) return;
        // A cancelled plan is reported to the registry as Failed, with a message saying the user
        // cancelled it.
        _approval.Cancel(job);
        _jobs.Update(job.ExternalRequestId!, ExternalJobState.Failed, "사용자가 작업계획을 취소했습니다.");
        Note("작업계획을 취소했습니다.");
    }
}
