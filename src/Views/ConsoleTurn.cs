/*
 * Holds one console turn: the request, activity entries gathered while it runs, outcome entries,
 * change lines, slide thumbnails and a rotating wait indicator. While waiting, each Tick advances
 * a star frame, picks a different phrase every three seconds or more, and shows it with the
 * elapsed seconds. Finish stops the clock, builds the summary, ends running and waiting, collapses
 * the activity and refreshes the collection-based flags. Computed display flags refresh through
 * the generated change hooks of the properties they read.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValdeVo.Views;

public sealed record ThumbnailItem(string ImagePath, int? Slide)
{
    /// <summary>
    /// Slide 3 gives the caption "3"; a null slide gives an empty caption.
    /// </summary>
    public string Caption => Slide is { } i ? $"{i}" : "";
}

public sealed partial class ConsoleTurn : ObservableObject
{
    private static readonly string[] Stars = { "·", "✢", "✳", "✶", "✻", "✽", "✻", "✶", "✳", "✢" };

    private static readonly string[] Words =
    {
        "도형을 만지작거리는 중", "여백을 재는 중", "줄간격을 고민하는 중",
        "글머리를 다듬는 중", "슬라이드를 넘겨보는 중", "색을 고르는 중",
        "정렬을 맞추는 중", "문단을 접었다 펴는 중", "표를 그려 보는 중",
        "카드를 섞는 중", "쪽 번호를 세는 중", "고아 단어를 달래는 중",
        "글자 폭을 재는 중", "원문을 뒤적이는 중", "줄바꿈을 저울질하는 중",
        "도형을 줄 세우는 중", "제목을 다듬는 중", "말을 고르는 중",
    };

    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private int _starFrame;
    private int _wordIndex = Random.Shared.Next(Words.Length);
    private DateTime _wordSince = DateTime.Now;

    [ObservableProperty] private bool _isRunning = true;
    [ObservableProperty] private bool _isWaiting;
    [ObservableProperty] private string _waitStar = Stars[0];
    [ObservableProperty] private string _waitText = "";
    [ObservableProperty] private bool _activityExpanded = true;
    [ObservableProperty] private bool _changesExpanded;
    [ObservableProperty] private string _summary = "";

    public ConsoleTurn(string request, bool system = false)
    {
        Request = request;
        IsSystem = system;
    }

    public string Request { get; }
    public bool IsSystem { get; }
    public bool HasRequest => !IsSystem;
    public ObservableCollection<ConsoleEntry> Activity { get; } = new();
    public ObservableCollection<ConsoleEntry> Outcome { get; } = new();
    public ObservableCollection<string> Changes { get; } = new();
    public ObservableCollection<ThumbnailItem> Thumbnails { get; } = new();

    public void StartWaiting()
    {
        // Waiting turns on only while the turn is still running, so a call after Finish leaves it
        // off. The immediate Tick shows the indicator before the first timer tick.
        IsWaiting = IsRunning;
        Tick();
    }

    public void StopWaiting() => IsWaiting = false;

    public void Tick()
    {
        if (!IsWaiting) return;
        WaitStar = Stars[++_starFrame % Stars.Length];
        if ((DateTime.Now - _wordSince).TotalSeconds >= 3)
        {
            // Adding 1 plus a random offset from 0 to Length−2 always lands on a different phrase:
            // with 18 words at index 17, offset 0 gives 0 and offset 16 gives 16, never 17.
            _wordIndex = (_wordIndex + 1 + Random.Shared.Next(Words.Length - 1)) % Words.Length;
            _wordSince = DateTime.Now;
        }
        WaitText = $"{Words[_wordIndex]}… ({_watch.Elapsed.TotalSeconds:0}초)";
    }

    public bool HasActivity => Activity.Count > 0;
    public bool ShowAgentHeader => HasActivity || Outcome.Count > 0;
    public bool ShowSummaryToggle => !IsRunning && Activity.Count > 0;
    public bool ShowActivity => IsRunning || ActivityExpanded;
    public bool HasChanges => Changes.Count > 0;
    public bool HasThumbnails => Thumbnails.Count > 0;
    public string ChangesHeader => $"실행 내역 {Changes.Count}건  {(ChangesExpanded ? "(접기)" : "(펼치기)")}";
    public string SummaryHeader => Summary + "  " + (ActivityExpanded ? "(접기)" : "(펼치기)");

    /// <summary>
    /// The latest tool step still running, or null if there is none.
    /// </summary>
    public ToolStepEntry? RunningStep =>
        Activity.OfType<ToolStepEntry>().LastOrDefault(s => s.IsRunning);

    /// <summary>
    /// HasActivity and ShowAgentHeader read Activity's count, so this raises their notices; adding
    /// to Activity directly would leave them stale.
    /// </summary>
    public void Add(ConsoleEntry entry)
    {
        Activity.Add(entry);
        OnPropertyChanged(nameof(HasActivity));
        OnPropertyChanged(nameof(ShowAgentHeader));
    }

    public void AddOutcome(ConsoleEntry entry)
    {
        Outcome.Add(entry);
        OnPropertyChanged(nameof(ShowAgentHeader));
    }

    public void Finish(int modifiedSlides)
    {
        _watch.Stop();
        var steps = Activity.OfType<ToolStepEntry>().Count();
        var failed = Activity.OfType<ToolStepEntry>().Count(s => s.IsFailed);
        // Example: 5 steps, 1 failed, 2 slides modified and 12.34 seconds give "도구 5회 · 실패 1 · 2쪽
        // 수정 · 12.3초". Zero failures or zero modified slides drop those parts.
        var parts = new List<string> { $"도구 {steps}회" };
        if (failed > 0) parts.Add($"실패 {failed}");
        if (modifiedSlides > 0) parts.Add($"{modifiedSlides}쪽 수정");
        parts.Add($"{_watch.Elapsed.TotalSeconds:0.0}초");
        Summary = string.Join(" · ", parts);

        IsWaiting = false;
        IsRunning = false;
        ActivityExpanded = false;
        // These flags read collection counts and get no other notice in this class, so they
        // refresh only here.
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(ChangesHeader));
        OnPropertyChanged(nameof(HasThumbnails));
    }

    partial void OnIsRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowSummaryToggle));
        OnPropertyChanged(nameof(ShowActivity));
    }

    partial void OnActivityExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowActivity));
        OnPropertyChanged(nameof(SummaryHeader));
    }

    partial void OnChangesExpandedChanged(bool value) => OnPropertyChanged(nameof(ChangesHeader));

    partial void OnSummaryChanged(string value) => OnPropertyChanged(nameof(SummaryHeader));

    public void ToggleActivity() => ActivityExpanded = !ActivityExpanded;

    public void ToggleChanges() => ChangesExpanded = !ChangesExpanded;
}
