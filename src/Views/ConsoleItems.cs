/*
 * Defines the entries a console turn lists: narration, notes that can be flagged as warnings, tool
 * steps, answers, and a plan awaiting approval that shows its job's preview. A tool step starts
 * running with a stopwatch and the first spinner frame. A caller's repeated Tick turns the spinner
 * and, after two seconds with no progress text, shows elapsed seconds. Progress replaces that with
 * text plus seconds, and Complete stops the clock and sets the final state, icon and result.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using ValdeVo.Application;

namespace ValdeVo.Views;

public abstract class ConsoleEntry : ObservableObject;

public sealed class NarrationEntry(string text) : ConsoleEntry
{
    public string Text { get; } = text;
}

public sealed class NoteEntry(string text, bool warning = false) : ConsoleEntry
{
    public string Text { get; } = text;
    public bool Warning { get; } = warning;
}

public sealed partial class ToolStepEntry : ConsoleEntry
{
    private static readonly string[] Spinner = { "◐", "◓", "◑", "◒" };
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private int _frame;
    private bool _hasProgress;

    [ObservableProperty] private StepState _state = StepState.Running;
    [ObservableProperty] private string _result = "";
    [ObservableProperty] private string _icon = Spinner[0];

    public ToolStepEntry(string label, string detail, string toolName)
    {
        Label = label;
        Detail = detail;
        ToolName = toolName;
    }

    public string Label { get; }
    public string Detail { get; }
    public string ToolName { get; }
    public string Title => Detail.Length == 0 ? Label : Label + "  " + Detail;

    public bool IsRunning => State == StepState.Running;
    public bool IsFailed => State == StepState.Failed;
    public TimeSpan Elapsed => _watch.Elapsed;

    public void Tick()
    {
        if (State != StepState.Running) return;
        // The pre-increment means the first tick shows frame 1; modulo 4 then cycles 1, 2, 3, 0.
        Icon = Spinner[++_frame % Spinner.Length];
        if (_watch.Elapsed.TotalSeconds >= 2 && !_hasProgress)
            Result = $"{_watch.Elapsed.TotalSeconds:0}초";
    }

    public void Progress(string text)
    {
        _hasProgress = true;
        Result = $"{text} · {_watch.Elapsed.TotalSeconds:0}초";
    }

    public void Complete(string result, bool failed)
    {
        _watch.Stop();
        State = failed ? StepState.Failed : StepState.Done;
        Icon = failed ? "!" : "✓";
        Result = result;
        // IsRunning and IsFailed are computed from State, so bound views need these explicit
        // notices to refresh.
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(IsFailed));
    }
}

public sealed class AnswerEntry(string text) : ConsoleEntry
{
    public string Text { get; } = text;
}

/// <summary>승인을 기다리는 작업계획(외부 요청). 미리보기와 승인·취소 단추를 보인다.</summary>
public sealed class PlanEntry(PptJob job) : ConsoleEntry
{
    public PptJob Job { get; } = job;
    /// <summary>
    /// A job with no preview shows an empty string.
    /// </summary>
    public string Text => Job.Preview ?? "";
}
