/*
 * Connects a WPF view to the presentations open in PowerPoint through IPptComService. Choosing a
 * presentation starts a cancellable analysis whose progress reports fill the slide list as it
 * runs. When it finishes, the view model keeps full shape, font and slide lists, and ApplyFilters
 * derives the table, the slide list and tree-node visibility from them. Edit commands set IsBusy,
 * run their COM work off the UI thread, append change history and usually re-run AnalyzeAsync.
 * Undo holds either whole-shape original texts or paragraph-level inverse edits. Status lines go
 * through IUiDispatcher into a short log with the newest line first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValdeVo.Models;
using ValdeVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ValdeVo.ViewModels;

public partial class ValdeVoViewModel : ObservableObject
{
    /// <summary>
    /// Unfiltered results of the last completed analysis. The filter methods only read them. They
    /// are replaced when an analysis completes, reset by ClearResults, or changed one shape at a
    /// time by RefreshShapeAsync.
    /// </summary>
    private IReadOnlyList<PptSlideInfo> _allShapes = [];
    private IReadOnlyList<PptFontInfo> _allFonts = [];
    private IReadOnlyList<SlideListItem> _allSlides = [];

    /// <summary>계층 트리 루트 목록</summary>
    private ObservableCollection<PptNode> _allRootNodes = [];

    /// <summary>계층 트리 루트 (ListView에서 바인딩)</summary>
    [ObservableProperty] private ObservableCollection<PptNode> _rootNodes = [];

    private readonly IPptComService _pptComService;
    /// <summary>
    /// Used only by AddStatus, so status lines can be queued from any thread that calls it.
    /// </summary>
    private readonly IUiDispatcher _dispatcher;

    [ObservableProperty] private ObservableCollection<PptPresentation> _presentations = [];
    [ObservableProperty] private PptPresentation? _selectedPresentation;
    [ObservableProperty] private ObservableCollection<SlideListItem> _slideItems = [];
    [ObservableProperty] private SlideListItem? _selectedSlide;
    [ObservableProperty] private ObservableCollection<PptSlideInfo> _currentShapes = [];
    [ObservableProperty] private PptSlideInfo? _selectedShape;
    [ObservableProperty] private ObservableCollection<string> _availableFonts = [];
    [ObservableProperty] private string? _selectedFontFilter;
    [ObservableProperty] private ObservableCollection<string> _statusLog = [];
    /// <summary>
    /// Raising IsNotBusy alongside lets bindings enable controls on the inverse flag without a
    /// converter.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotBusy))] private bool _isBusy;
    /// <summary>
    /// While true, the selection and font-filter change hooks skip ApplyFilters, because the full
    /// lists are not ready yet.
    /// </summary>
    [ObservableProperty] private bool _isAnalyzing;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOverflows))] private int _totalOverflowCount;
    /// <summary>
    /// Source for the analysis currently running. AnalyzeAsync replaces it on every start, and its
    /// finally block compares it with its own local source to tell whether a newer run has taken
    /// over.
    /// </summary>
    private CancellationTokenSource? _analyzeCts;
    [ObservableProperty] private string? _analysisProgressText;
    /// <summary>
    /// Drives UndoCommand's CanExecute, so each assignment re-evaluates whether the Undo button is
    /// enabled.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UndoCommand))] private bool _canUndo;
    /// <summary>
    /// Original whole-shape texts written by ApplyTextChangesAsync. Undo uses these only when
    /// _paragraphUndo is null or empty.
    /// </summary>
    private List<(int SlideIndex, string ShapeName, string OldText)>? _undoSnapshot;
    /// <summary>
    /// Inverse paragraph edits built by BuildUndoEdits. Undo gives them priority over
    /// _undoSnapshot.
    /// </summary>
    private List<ParagraphEdit>? _paragraphUndo;
    /// <summary>
    /// Drives ClearMarksCommand's CanExecute. It is recomputed from MarkStore whenever the selected
    /// presentation changes.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ClearMarksCommand))] private bool _hasMarks;

    /// <summary>
    /// Maps a slide number to the position of its placeholder entry in SlideItems, so the
    /// SlideCompleted report can replace that entry in place.
    /// </summary>
    private readonly Dictionary<int, int> _skeletonIndex = new();
    /// <summary>
    /// Shapes and fonts gathered from ShapeBatch reports during one analysis. They only feed the
    /// running totals on entry 0; the final lists come from the analysis result.
    /// </summary>
    private readonly List<PptSlideInfo> _streamingShapes = new();
    private readonly List<PptFontInfo> _streamingFonts = new();

    public ValdeVoViewModel(IPptComService pptComService, IUiDispatcher dispatcher)
    {
        _pptComService = pptComService;
        _dispatcher = dispatcher;
    }

    public bool IsNotBusy => !IsBusy;
    public bool HasOverflows => TotalOverflowCount > 0;
    /// <summary>
    /// These two computed properties get no automatic notification, so ApplyFilters raises their
    /// change events explicitly after rebuilding the table.
    /// </summary>
    public Visibility EmptyTableVisibility => CurrentShapes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Visible when no slide is selected or the "all" entry is selected. Collapsed when a single
    /// slide is chosen.
    /// </summary>
    public Visibility SlideColumnVisibility => SelectedSlide is null || SelectedSlide.IsAll ? Visibility.Visible : Visibility.Collapsed;

    // ── Refresh ───────────────────────────────────────────────────────

    [RelayCommand]
    private void Refresh()
    {
        IsBusy = true;
        try
        {
            // Every call rebuilds Presentations from scratch and selects the first entry whenever
            // there is one.
            var presentations = _pptComService.GetOpenPresentations();
            Presentations = new ObservableCollection<PptPresentation>(presentations);
            if (presentations.Count > 0)
            {
                AddStatus($"✔ 열린 프레젠테이션 {presentations.Count}개");
                // 같은 문서(record라 값이 같다)를 다시 고르면 setter가 건너뛰므로 분석을 직접 부른다.
                if (Equals(SelectedPresentation, presentations[0])) OnSelectedPresentationChanged(presentations[0]);
                else SelectedPresentation = presentations[0];
            }
            else
            {
                AddStatus("PowerPoint에 열린 파일 없음");
                SlideItems = [];
                // With nothing open, the slide list and all analysis data are emptied, so no rows
                // from an earlier document remain.
                ClearResults();
            }
        }
        catch (Exception ex) { AddStatus("✖ 오류: " + ex.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Generated hook for SelectedPresentation. It runs only when the value actually changes, which
    /// is why Refresh calls it directly for an equal value.
    /// </summary>
    partial void OnSelectedPresentationChanged(PptPresentation? value)
    {
        if (value is null) return;
        // 파일별 보관된 표시 여부 갱신 (×N 버튼 표시용)
        HasMarks = MarkStore.Get(value.Path).Count > 0;
        // The task is discarded. Errors during the analysis are reported to the status log inside
        // AnalyzeAsync's try block.
        _ = AnalyzeAsync(value.Path);
    }

    // ── 분석 (비동기 스트리밍: 슬라이드 골격 표시 → shape 조각 → 카운트 보강) ──

    private async Task AnalyzeAsync(string path)
    {
        // Cancelling the previous run makes its late progress reports and its final result be
        // ignored, through the checks on its own token.
        _analyzeCts?.Cancel();
        _analyzeCts?.Dispose();
        // Kept in a local so that the progress lambda and the finally block of this run test this
        // run's token, even after a newer run replaces _analyzeCts.
        var cts = new CancellationTokenSource();
        _analyzeCts = cts;

        // Set before the collections are reset, so that clearing and repopulating SlideItems and
        // selection cannot trigger ApplyFilters against stale lists.
        IsAnalyzing = true;
        SelectedShape = null;
        CurrentShapes = [];
        _skeletonIndex.Clear();
        _streamingShapes.Clear();
        _streamingFonts.Clear();

        // 0번 "전체" 항목: 분석 동안 진행 placeholder, 완료 후 합계로 재설정
        SlideItems = [new SlideListItem(0, "", 0, 0, false)];
        AnalysisProgressText = "슬라이드 분석 중...";
        AddStatus("🔍 슬라이드 분석 중...");

        // Progress<T> posts each report to the synchronization context captured here. When
        // AnalyzeAsync starts on the UI thread, the handler can therefore change SlideItems
        // directly.
        var progress = new Progress<SlideAnalysisProgress>(p =>
        {
            // Reports queued before a cancellation can still arrive afterwards. This check keeps
            // an old run from writing into the list of the new run.
            if (cts.IsCancellationRequested) return;
            switch (p.Kind)
            {
                case AnalysisProgressKind.SlideStart:
                    // 골격 자리: 빈 슬라이드도 즉시 표시 → 목록이 채워지는 것이 보인다
                    _skeletonIndex[p.SlideIndex] = SlideItems.Count;
                    SlideItems.Add(new SlideListItem(p.SlideIndex, $"슬라이드 {p.SlideIndex}", 0, 0, true));
                    AnalysisProgressText = $"슬라이드 {p.SlideIndex}/{p.TotalSlides} 분석 중...";
                    break;

                case AnalysisProgressKind.ShapeBatch:
                    if (p.ShapeBatch is not null) _streamingShapes.AddRange(p.ShapeBatch);
                    if (p.FontBatch is not null) _streamingFonts.AddRange(p.FontBatch);
                    // 0번(전체) 카운트를 스트리밍 중 보강 → 숫자가 실시간 오름
                    if (SlideItems.Count > 0)
                    {
                        // The with expression builds a new entry, and assigning through the
                        // indexer replaces entry 0 in the collection. The overflow total is
                        // recounted over all streamed shapes on each batch.
                        SlideItems[0] = SlideItems[0] with
                        {
                            ShapeCount = _streamingShapes.Count,
                            OverflowCount = _streamingShapes.Count(s => s.IsOverflow),
                        };
                    }
                    break;

                case AnalysisProgressKind.SlideCompleted:
                    // 완료된 골격을 실제 카운트 항목으로 교체.
                    // 교체 후에만 SelectedSlide를 갱신해야 최종 화살표가 지워지지 않는다
                    // (교체가 SelectionChanged를 일으키면 필터가 중간 항목으로 리셋됨).
                    if (p.Slide is not null && _skeletonIndex.TryGetValue(p.SlideIndex, out var idx)
                        && idx < SlideItems.Count)
                    {
                        var wasSelected = SelectedSlide;
                        SlideItems[idx] = p.Slide;
                        if (wasSelected?.SlideIndex == p.SlideIndex)
                            SelectedSlide = p.Slide;
                    }
                    break;
            }
        });

        try
        {
            // Passing the token to Task.Run also cancels the work if it has not started yet. In
            // that case an OperationCanceledException reaches the catch below.
            var analysis = await Task.Run(() => _pptComService.AnalyzePresentation(path, progress, cts.Token), cts.Token);
            // A run superseded during the await returns without touching any state. Its finally
            // block then leaves the progress flags to the newer run.
            if (cts.IsCancellationRequested) return;

            _allShapes = analysis.Shapes;
            _allFonts = analysis.Fonts;
            _allSlides = analysis.Slides;

            var presentationName = Path.GetFileName(path);

            // 사용자 수동 라벨 반영
            var userLabels = ShapeRoleLabelStore.LoadAll();
            // The classification is keyed by slide number and shape name, while user labels also
            // include the file name (not the full path). Labels therefore match files of the same
            // name in any folder.
            var classified = ShapeRoleClassifier.Classify(analysis, userLabels, presentationName);
            // Shapes that the classifier leaves out keep whatever Role and IsUserLabeled values
            // they already had.
            foreach (var info in _allShapes)
            {
                var key = (info.SlideIndex, info.ShapeName);
                if (classified.TryGetValue(key, out var role))
                {
                    info.Role = role;
                    info.IsUserLabeled = userLabels.ContainsKey((presentationName, info.SlideIndex, info.ShapeName));
                }
            }

            // 총 오버플로우
            TotalOverflowCount = analysis.Shapes.Count(s => s.IsOverflow);

            // 글꼴 목록 ("" = 전체)
            var fontNames = _allFonts.Select(f => f.FontName).Distinct().OrderBy(n => n).ToList();
            // The blank first entry is the no-filter choice. Both filter methods skip font
            // filtering when SelectedFontFilter is null or empty.
            fontNames.Insert(0, "");
            AvailableFonts = new ObservableCollection<string>(fontNames);
            // This fires OnSelectedFontFilterChanged. IsAnalyzing is still true, so no filtering
            // happens yet.
            SelectedFontFilter = ""; // 전체 표시로 시작

            // 계층 트리 구성: 저장된 구조가 있으면 복원, 없으면 평탄 리스트
            var allShapesWithText = _allShapes.Where(s => !s.IsEmpty).ToList();
            var storedRoots = TreeStructureStore.Load(presentationName, allShapesWithText);
            // A null result from the store means no stored structure. Then each distinct
            // slide/shape-name pair becomes one parentless root node. For example, two shapes
            // named "Title 1" on slide 2 share the key "2:Title 1", and only the first one is
            // kept.
            _allRootNodes = storedRoots ?? new ObservableCollection<PptNode>(
                allShapesWithText
                    .GroupBy(s => $"{s.SlideIndex}:{s.ShapeName}")
                    .Select(g => new PptNode(g.First(), null)));
            // RootNodes and _allRootNodes now point at the same collection. Moves made by MoveNode
            // therefore appear in the bound tree without reassignment.
            RootNodes = _allRootNodes;

            // 슬라이드 목록 + "전체" 항목
            RebuildSlideList();

            // Entry 0, the "all" entry, is always first after RebuildSlideList, so each analysis
            // starts with every slide shown.
            SelectedSlide = SlideItems.FirstOrDefault();

            // 분석 중에는 선택 변경이 필터를 건너뛰므로(표가 빈 채로 남음) 끝나면 한 번 적용
            IsAnalyzing = false;
            // ApplyFilters itself does not check IsAnalyzing. If it assigns a different
            // SelectedSlide, the change hook runs one nested pass, and in that pass the selection
            // no longer changes.
            ApplyFilters();

            AddStatus($"✔ 분석 완료 · 슬라이드 {analysis.Slides.Count}개, 글꼴 {fontNames.Count}종, overflow {TotalOverflowCount}개");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AddStatus("✖ 분석 오류: " + ex.Message); }
        finally
        {
            // 뒤에 시작된 분석이 있으면 그 분석의 진행 상태는 그쪽이 정리한다.
            if (_analyzeCts == cts)
            {
                IsAnalyzing = false;
                AnalysisProgressText = null;
            }
        }
    }

    // ── 필터 적용 ────────────────────────────────────────────────────

    partial void OnSelectedSlideChanged(SlideListItem? value)    { if (!IsAnalyzing) ApplyFilters(); }
    /// <summary>
    /// Both hooks skip filtering during analysis, and AnalyzeAsync applies the filters once when it
    /// finishes.
    /// </summary>
    partial void OnSelectedFontFilterChanged(string? value) { if (!IsAnalyzing) ApplyFilters(); }

    /// <summary>
    /// Builds the table from _allShapes and syncs the tree and the slide list to the current slide
    /// and font selection.
    /// </summary>
    private void ApplyFilters()
    {
        // Runs first so that SelectedSlide already reflects the font filter. If the chosen slide
        // has no text in the selected font, the selection falls back to entry 0 before the slide
        // filter reads it.
        RebuildSlideList(); // 글꼴 선택에 따라 해당 슬라이드만 표시
        IEnumerable<PptSlideInfo> filtered = _allShapes;

        // Empty shapes are dropped only when no font is selected. With a font selected, only
        // shapes that have a matching font entry pass, through the key set below.
        if (string.IsNullOrEmpty(SelectedFontFilter))
            filtered = filtered.Where(s => !s.IsEmpty);

        if (SelectedSlide is not null && !SelectedSlide.IsAll)
            filtered = filtered.Where(s => s.SlideIndex == SelectedSlide.SlideIndex);

        if (!string.IsNullOrEmpty(SelectedFontFilter))
        {
            // Example: a font entry for "Arial" on slide 3 in shape "Box" puts (3, "Box") in the
            // set, so only that shape on slide 3 passes for Arial.
            var matchingKeys = GetFontMatchingKeys(SelectedFontFilter);
            filtered = filtered.Where(s => matchingKeys.Contains((s.SlideIndex, s.ShapeName)));
        }

        // The deferred Where chain is evaluated once here, against the selection values of this
        // moment.
        CurrentShapes = new ObservableCollection<PptSlideInfo>(filtered);

        // 계층 트리도 동기화
        RootNodes = _allRootNodes;

        // 트리에 슬라이드 필터 적용
        var filterSlideIndex = SelectedSlide is null || SelectedSlide.IsAll
            ? (int?)null : SelectedSlide.SlideIndex;
        // Null means no slide is selected, or the "all" entry is selected, so every node becomes
        // visible.
        ApplySlideFilter(_allRootNodes, filterSlideIndex);

        OnPropertyChanged(nameof(EmptyTableVisibility));
        OnPropertyChanged(nameof(SlideColumnVisibility));
    }

    /// <summary>현재 글꼴 필터에 맞는 슬라이드만으로 목록 재구성.</summary>
    private void RebuildSlideList()
    {
        IEnumerable<SlideListItem> source = _allSlides;

        // Keeps only slides that have at least one font entry with exactly the selected name.
        if (!string.IsNullOrEmpty(SelectedFontFilter))
        {
            var slideIndices = _allFonts
                .Where(f => f.FontName == SelectedFontFilter)
                .Select(f => f.SlideIndex).ToHashSet();
            source = source.Where(s => slideIndices.Contains(s.SlideIndex));
        }

        // The total entry counts every analyzed shape, including empty ones, whatever the font
        // filter. Its numbers therefore do not shrink when a font is chosen.
        var items = new List<SlideListItem>
        {
            new(0, "", _allShapes.Count, _allShapes.Count(s => s.IsOverflow), false)
        };
        items.AddRange(source);

        // The previous choice is found again by slide number, so it survives the new instances. A
        // slide removed by the font filter falls back to the total entry.
        var prev = SelectedSlide;
        SlideItems = new ObservableCollection<SlideListItem>(items);
        SelectedSlide = prev is null
            ? items[0]
            : items.FirstOrDefault(s => s.SlideIndex == prev.SlideIndex) ?? items[0];
    }

    /// <summary>
    /// Builds a set of (slide, shape name) keys so that ApplyFilters can test each shape in
    /// constant time.
    /// </summary>
    private HashSet<(int, string)> GetFontMatchingKeys(string fontName) =>
        _allFonts.Where(f => f.FontName == fontName)
                 .Select(f => (f.SlideIndex, f.ShapeName))
                 .ToHashSet();

    // ── 계층 구조 유틸 ───────────────────────────────────────────────

    /// <summary>슬라이드 필터: 조건에 맞는 노드만 표시, 나머지 숨김</summary>
    private static void ApplySlideFilter(IEnumerable<PptNode> nodes, int? slideIndex)
    {
        // Each node's visibility depends only on its own slide, not on its parent's. A slide-2
        // child under a slide-1 root is flagged visible under filter 2 even though its root is
        // hidden.
        foreach (var node in nodes)
        {
            node.IsVisible = slideIndex is null || node.Shape.SlideIndex == slideIndex.Value;
            ApplySlideFilter(node.Children, slideIndex);
        }
    }

    public enum DropPosition { Above, Inside, Below }

    /// <summary>DnD로 source를 target의 위/아래/안으로 이동</summary>
    public void MoveNode(PptNode source, PptNode target, DropPosition position)
    {
        // Nothing moves when source and target are the same node, or when IsDescendant reports a
        // relation between them. The check runs before any removal, so a rejected drop leaves the
        // tree unchanged.
        if (source == target || source.IsDescendant(target)) return;

        // 1) source를 현재 위치에서 제거
        if (source.Parent is not null)
            source.Parent.Children.Remove(source);
        else
            _allRootNodes.Remove(source);

        // 2) target 기준 위치에 삽입
        if (position == DropPosition.Inside)
        {
            // Inside always appends as the last child of the target.
            target.Children.Add(source);
            source.Parent = target;
        }
        else
        {
            var targetParent = target.Parent;
            // A target without a parent is a root, so its siblings are the root collection itself.
            var siblings = targetParent?.Children ?? _allRootNodes;
            var idx = siblings.IndexOf(target);
            if (position == DropPosition.Below) idx++;
            if (idx > siblings.Count) idx = siblings.Count;
            siblings.Insert(idx, source);
            // The source takes the target's parent, which is null when the target is a root.
            source.Parent = targetParent;
        }
    }

    /// <summary>트리에서 nodeId로 노드 찾기</summary>
    public PptNode? FindNode(string nodeId) => FindInTree(_allRootNodes, nodeId);

    /// <summary>현재 트리 구조 저장</summary>
    public void SaveTreeStructure()
    {
        if (SelectedPresentation is null) return;
        // Tree structures are stored under the file name alone, matching the key used by
        // TreeStructureStore.Load in AnalyzeAsync.
        TreeStructureStore.Save(Path.GetFileName(SelectedPresentation.Path), _allRootNodes);
    }

    /// <summary>
    /// Depth-first pre-order search: a node is checked before its children, and the first match is
    /// returned.
    /// </summary>
    internal static PptNode? FindInTree(IEnumerable<PptNode> nodes, string id)
    {
        foreach (var n in nodes)
        {
            if (n.NodeId == id) return n;
            var found = FindInTree(n.Children, id);
            if (found is not null) return found;
        }
        return null;
    }

    // ── 치환 ─────────────────────────────────────────────────────────

    /// <summary>현재 CurrentShapes(필터·정렬 상태)의 텍스트를 검색 입력으로.
    /// Idx는 표시 순서(1..N).</summary>
    public List<(int Idx, int SlideIndex, string ShapeName, string Text)> GetTextsForCurrentView()
        => CurrentShapes
            .Where(s => !s.IsEmpty)
            .Select((s, i) => (i + 1, s.SlideIndex, s.ShapeName, s.FullText))
            .ToList();

    /// <summary>검색 창에 띄울 문단 행과 치환 적용에 쓸 문단 식별 정보(SlideIndex/ShapeName)의 매핑.</summary>
    public List<ParagraphEntry> GetParagraphsForCurrentView()
    {
        // Shape numbers count only non-empty, non-image shapes in the current display order, and
        // paragraph numbers start at 1. Unlike GetTextsForCurrentView, image shapes are skipped
        // here, so the shape numbers of the two methods can differ.
        var result = new List<ParagraphEntry>();
        int shapeIdx = 0;
        foreach (var s in CurrentShapes.Where(s => !s.IsEmpty && !s.IsImage))
        {
            shapeIdx++;
            var lines = SplitParagraphs(s.FullText);
            for (int i = 0; i < lines.Count; i++)
            {
                // Example: the third paragraph of the second listed text shape on slide 4 gets
                // MakeId(4, 2, 3).
                result.Add(new ParagraphEntry(
                    ParagraphEntry.MakeId(s.SlideIndex, shapeIdx, i + 1),
                    s.SlideIndex, s.ShapeName, shapeIdx, i + 1, lines[i]));
            }
        }
        return result;
    }

    /// <summary>FullText(\n 포함)를 문단 단위로 분리.</summary>
    public static List<string> SplitParagraphs(string fullText)
    {
        // Line feeds are removed and the text is split on carriage returns. "A\r\nB\r" becomes
        // "A\rB\r", which splits into ["A", "B", ""], and the trailing empty piece is dropped to
        // give ["A", "B"].
        var lines = fullText.Replace("\n", "").Split('\r').ToList();
        // A single piece is never dropped, so an empty text still yields one empty paragraph.
        if (lines.Count > 1 && lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    /// <summary>현재 CurrentShapes(필터·정렬 상태)로 (SlideIndex, ShapeName) → PptSlideInfo 매핑. UI 스레드 전용.</summary>
    public Dictionary<(int SlideIndex, string ShapeName), PptSlideInfo> GetShapeLookup() =>
        CurrentShapes
            .GroupBy(s => (s.SlideIndex, s.ShapeName))
            .ToDictionary(g => g.Key, g => g.First());

    /// <summary>사용자가 확정한 문단 단위 텍스트 변경(추가/삭제/수정)을 PowerPoint COM으로 적용.</summary>
    public async Task ApplyParagraphChangesAsync(IReadOnlyList<ParagraphChange> changes, bool markRed)
    {
        // Does nothing without a selected presentation or when there are no changes, so the undo
        // state stays as it was.
        if (SelectedPresentation is null || changes.Count == 0) return;

        IsBusy = true;
        try
        {
            var path = SelectedPresentation.Path;
            var name = SelectedPresentation.Name;
            var edits = changes.Select(c => new ParagraphEdit(
                c.SlideIndex, c.ShapeName, c.ParagraphIndex, c.NewText, ToEditKind(c.Kind))).ToList();

            // 되돌리기 전략: 문단 단위 재치환이 필요하므로 기존 shape 전체 스냅샷 방식을 폐기
            _paragraphUndo = null;
            // Both undo stores are cleared before the COM call. If the call throws, Undo stays
            // disabled instead of offering stale edits.
            _undoSnapshot = null;
            CanUndo = false;

            var result = await Task.Run(() => _pptComService.SetParagraphTexts(path, edits, markRed));

            // 모두 적용됐을 때만 되돌리기를 연다: 적용되지 않은 변경을 뒤집으면 실제 문단을 지우거나 끼운다.
            if (result.Failures.Count == 0)
            {
                // The inverse edits are built from the requested change list rather than from the
                // COM result.
                _paragraphUndo = BuildUndoEdits(changes);
                CanUndo = true;
            }

            // 방금 표시한 문단의 원래 색 보관
            if (markRed && result.Snapshots.Count > 0)
            {
                // Marks are stored by full path, unlike tree structures and labels, which use the
                // file name.
                MarkStore.Add(path, result.Snapshots);
                HasMarks = true;
            }

            // Vertical tabs in old and new texts are written to history as a literal backslash-n,
            // so each entry stays on one line.
            ChangeHistoryService.AppendMany(changes.Select(c => new ChangeHistoryEntry(
                DateTime.Now, name, "ParagraphReplace", c.SlideIndex,
                $"{c.ShapeName} #{c.ParagraphIndex}", c.OldText.Replace("\v", "\\n"), c.NewText.Replace("\v", "\\n"))));

            // The applied count is taken as the number of requested changes minus the number of
            // reported failures.
            var ok = changes.Count - result.Failures.Count;
            AddStatus($"✔ 문단 치환 {ok}건 적용" + (markRed ? " (빨간색 표시)" : ""));
            foreach (var f in result.Failures) AddStatus("✖ " + f);

            // Awaited inside the try block, so IsBusy stays true until the fresh analysis has
            // finished or failed.
            await AnalyzeAsync(path);
        }
        catch (Exception ex)
        {
            AddStatus("✖ 치환 오류: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Any kind other than Clear or Insert becomes a Replace edit.
    /// </summary>
    public static ParagraphEditKind ToEditKind(ParagraphChangeKind kind) => kind switch
    {
        ParagraphChangeKind.Clear => ParagraphEditKind.Delete,
        ParagraphChangeKind.Insert => ParagraphEditKind.Insert,
        _ => ParagraphEditKind.Replace,
    };

    /// <summary>문단 변경 목록을 되돌리는 ParagraphEdit 목록.
    /// 삽입은 삭제로, 삭제는 원문 삽입으로, 수정은 원문으로의 수정으로 뒤집고,
    /// 같은 shape 안의 다른 변경으로 밀린 문단 인덱스를 보정한다.</summary>
    public static List<ParagraphEdit> BuildUndoEdits(IReadOnlyList<ParagraphChange> changes)
    {
        var undo = new List<ParagraphEdit>();
        foreach (var group in changes.GroupBy(c => (c.SlideIndex, c.ShapeName)))
        {
            var (slideIndex, shapeName) = group.Key;
            var inserted = group.Where(c => c.Kind == ParagraphChangeKind.Insert).Select(c => c.ParagraphIndex).ToList();
            var deleted = group.Where(c => c.Kind == ParagraphChangeKind.Clear).Select(c => c.ParagraphIndex).ToList();

            // 이 그룹 내 특정 문단 인덱스가 이번 치환 이후(적용 후) 실제 shape에서 어디에 위치하는지 계산
            int Post(int originalIndex) => originalIndex - deleted.Count(p => p < originalIndex) + inserted.Count(s => s < originalIndex);

            // Example for one shape with Insert at 2, Clear at 5 and Replace at 7: Post(2)=2 gives
            // Delete at 3; Post(4)=4-0+1=5 gives an Insert of the old text at 5; Post(7)=7-1+1=7
            // gives Replace at 7.
            foreach (var c in group.Where(c => c.Kind == ParagraphChangeKind.Insert))
                undo.Add(new ParagraphEdit(slideIndex, shapeName, Post(c.ParagraphIndex) + 1, "", ParagraphEditKind.Delete));
            foreach (var c in group.Where(c => c.Kind == ParagraphChangeKind.Clear))
                undo.Add(new ParagraphEdit(slideIndex, shapeName, Post(c.ParagraphIndex - 1), c.OldText, ParagraphEditKind.Insert));
            foreach (var c in group.Where(c => c.Kind == ParagraphChangeKind.Replace))
                undo.Add(new ParagraphEdit(slideIndex, shapeName, Post(c.ParagraphIndex), c.OldText, ParagraphEditKind.Replace));
        }
        // Within each shape, the output lists the inverted inserts first, then the inverted
        // deletions, then the replacements.
        return undo;
    }

    // ── ×N 표시 해제 ────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(HasMarks))]
    private async Task ClearMarks()
    {
        if (SelectedPresentation is null) return;
        IsBusy = true;
        try
        {
            var path = SelectedPresentation.Path;
            var snapshots = MarkStore.Get(path);
            // An empty store also resets HasMarks, so the button turns off even if the flag was
            // out of date.
            if (snapshots.Count == 0) { AddStatus("표시된 문단이 없습니다."); HasMarks = false; return; }
            await Task.Run(() => _pptComService.RestoreParagraphColors(path, snapshots));
            // The store is cleared only after the colors are restored. If the restore throws, the
            // snapshots are kept and can be tried again.
            MarkStore.Clear(path);
            HasMarks = false;
            AddStatus($"✔ 빨간색 표시 해제 ({snapshots.Count}건)");
        }
        catch (Exception ex) { AddStatus("✖ 표시 해제 오류: " + ex.Message); }
        finally { IsBusy = false; }
    }

    // ── 파일 열기 ────────────────────────────────────────────────────

    public async Task OpenFileAsync(string filePath, bool workOnCopy)
    {
        if (!File.Exists(filePath)) { AddStatus("✖ 파일 없음: " + filePath); return; }
        IsBusy = true;
        try
        {
            var target = filePath;
            if (workOnCopy)
            {
                var dir  = Path.GetDirectoryName(filePath)!;
                var name = Path.GetFileNameWithoutExtension(filePath);
                var ext  = Path.GetExtension(filePath);
                // The copy name carries the date, hour and minute. With overwrite set to false, a
                // second copy made within the same minute finds the name taken, File.Copy throws,
                // and the error is logged.
                target = Path.Combine(dir, $"{name}_{DateTime.Now:yyyyMMdd-HHmm}{ext}");
                await Task.Run(() => File.Copy(filePath, target, overwrite: false));
                AddStatus("사본 생성: " + Path.GetFileName(target));
            }

            await Task.Run(() => _pptComService.OpenPptxInPowerPoint(target));
            var presentations = await Task.Run(() => _pptComService.GetOpenPresentations());
            Presentations = new ObservableCollection<PptPresentation>(presentations);
            // The opened file is found by case-insensitive path comparison, falling back to the
            // first open presentation. Assigning a different value starts the analysis through the
            // change hook.
            SelectedPresentation = presentations.FirstOrDefault(p =>
                string.Equals(p.Path, target, StringComparison.OrdinalIgnoreCase))
                ?? presentations.FirstOrDefault();
            if (SelectedPresentation is not null)
                HasMarks = MarkStore.Get(SelectedPresentation.Path).Count > 0;
        }
        catch (Exception ex) { AddStatus("✖ 열기 오류: " + ex.Message); }
        finally { IsBusy = false; }
    }

    // ── 텍스트 치환 ──────────────────────────────────────────────────

    public async Task ApplyTextChangesAsync(List<(int SlideIndex, string ShapeName, string OldText, string NewText)> changes)
    {
        if (SelectedPresentation is null || changes.Count == 0) return;

        IsBusy = true;
        try
        {
            // 되돌리기용 원본 텍스트 스냅샷
            _undoSnapshot = changes.Select(c => (c.SlideIndex, c.ShapeName, c.OldText)).ToList();
            // Undo becomes available before any shape is written. After a failure part-way
            // through, the snapshot still holds the original texts of all listed shapes.
            CanUndo = true;

            var path = SelectedPresentation.Path;
            var name = SelectedPresentation.Name;
            // Shapes are written one call at a time, in list order. The returned count is the list
            // size, and it is reached only if no call throws.
            var count = await Task.Run(() =>
            {
                foreach (var (slideIndex, shapeName, _, newText) in changes)
                    _pptComService.SetShapeText(path, slideIndex, shapeName, newText);
                return changes.Count;
            });

            // Carriage returns are written to history as a literal backslash-n. The paragraph path
            // uses vertical tabs instead.
            ChangeHistoryService.AppendMany(changes.Select(c => new ChangeHistoryEntry(
                DateTime.Now, name, "TextReplace", c.SlideIndex, c.ShapeName,
                c.OldText.Replace("\r", "\\n"), c.NewText.Replace("\r", "\\n"))));

            AddStatus($"✔ 텍스트 치환 {count}건 적용 (되돌리기 가능)");
            await AnalyzeAsync(path);
        }
        catch (Exception ex)
        {
            AddStatus("✖ 치환 오류: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>치환 대상 shape의 최신 정보(bound/폰트 등)를 다시 읽어 목록을 갱신</summary>
    public async Task RefreshShapeAsync(PptSlideInfo shape)
    {
        // Runs without setting IsBusy and without starting a new analysis. Only the one shape is
        // re-read.
        if (SelectedPresentation is null) return;
        try
        {
            var path = SelectedPresentation.Path;
            var updated = await Task.Run(() => _pptComService.GetShapeInfo(path, shape.SlideIndex, shape.ShapeName));
            // A null result leaves both lists unchanged.
            if (updated is null) return;

            // The read-only list is copied, patched at the matching position and reassigned. A
            // shape that is not found leaves the copy identical.
            var all = _allShapes.ToList();
            var idx = all.FindIndex(s => s.SlideIndex == shape.SlideIndex && s.ShapeName == shape.ShapeName);
            if (idx >= 0) all[idx] = updated;
            _allShapes = all;

            // 표시 중인 목록의 같은 항목도 교체 (정렬/필터가 유지된 채 값만 갱신)
            var pos = CurrentShapes.IndexOf(shape);
            // The shape is located by the instance that was passed in. If it is not in the current
            // view, only _allShapes is updated.
            if (pos >= 0) CurrentShapes[pos] = updated;

            AddStatus($"✔ [{shape.ShapeName}] 새로고침");
        }
        catch (Exception ex)
        {
            AddStatus("✖ 새로고침 오류: " + ex.Message);
        }
    }

    // ── 되돌리기 ─────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task Undo()
    {
        if (SelectedPresentation is null) return;
        // Returns when neither undo store has content, matching the CanUndo gate.
        if (_undoSnapshot is null && _paragraphUndo is null) return;

        IsBusy = true;
        try
        {
            var path = SelectedPresentation.Path;
            var paragraphUndo = _paragraphUndo;
            int count;
            // Paragraph undo takes priority whenever it has entries.
            if (paragraphUndo is not null && paragraphUndo.Count > 0)
            {
                // On the worker thread, mark colors are restored first and the inverse paragraph
                // edits applied afterwards.
                var marks = MarkStore.Get(path);
                count = await Task.Run(() =>
                {
                    // 1) 색 표시 해제
                    if (marks.Count > 0) _pptComService.RestoreParagraphColors(path, marks);
                    // 2) 문단 단위 치환의 역(역삽입/역삭제/역수정) 적용
                    _pptComService.SetParagraphTexts(path, paragraphUndo, false);
                    return paragraphUndo.Count;
                });
                // Clears every mark stored for this path, including marks left by earlier edits.
                MarkStore.Clear(path);
                HasMarks = false;
            }
            else
            {
                var snapshot = _undoSnapshot!;
                count = await Task.Run(() =>
                {
                    foreach (var (slideIndex, shapeName, oldText) in snapshot)
                        _pptComService.SetShapeText(path, slideIndex, shapeName, oldText);
                    return snapshot.Count;
                });
            }

            // Both stores are cleared only after a successful undo, so a failed undo can be tried
            // again.
            _undoSnapshot = null;
            _paragraphUndo = null;
            CanUndo = false;
            AddStatus($"↩ 되돌리기 완료 ({count}건)");
            await AnalyzeAsync(path);
        }
        catch (Exception ex)
        {
            AddStatus("✖ 되돌리기 오류: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── 자동 축소·삭제 ───────────────────────────────────────────────

    [RelayCommand]
    private async Task AutoFitAll()
    {
        if (SelectedPresentation is null) return;

        IsBusy = true;
        try
        {
            // 진행 상태 메시지를 실시간으로 표시
            var progress = new Progress<string>(msg => AddStatus("  " + msg));
            // AutoFitAsync is awaited directly rather than through Task.Run. Each progress message
            // is logged indented under the command.
            var result = await _pptComService.AutoFitAsync(
                SelectedPresentation.Path, progress);

            if (result.TotalFixed > 0)
            {
                // 수정 이력 기록
                var fileName = SelectedPresentation.Name;
                // Each history entry records the font size before and after the change, and flags
                // shapes whose text was trimmed.
                ChangeHistoryService.AppendMany(result.Details.Select(d => new ChangeHistoryEntry(
                    DateTime.Now, fileName, "AutoFit", d.SlideIndex, d.ShapeName,
                    $"{d.OriginalFontSize}pt", $"{d.FinalFontSize}pt{(d.WasTrimmed ? " (잘림)" : "")}")));
            }

            var sb = new System.Text.StringBuilder();
            sb.Append($"✔ AutoFit 완료 · {result.TotalFixed}개 수정");
            if (result.TotalFixed > 0)
            {
                sb.AppendLine();
                // At most five detail lines are shown. With 8 fixed shapes, the first 5 are listed
                // and a final line reports the remaining 3.
                foreach (var d in result.Details.Take(5))
                {
                    sb.Append($"  S{d.SlideIndex} {d.ShapeName}: {d.OriginalFontSize}→{d.FinalFontSize}pt");
                    if (d.WasTrimmed) sb.Append(" [잘림]");
                    sb.AppendLine();
                }
                if (result.Details.Count > 5)
                    sb.Append($"  … 외 {result.Details.Count - 5}건");
            }
            // TrimEnd removes the line break left after the last detail line.
            AddStatus(sb.ToString().TrimEnd());

            await AnalyzeAsync(SelectedPresentation.Path);
        }
        catch (Exception ex) { AddStatus("✖ AutoFit 오류: " + ex.Message); }
        finally { IsBusy = false; }
    }

    // ── 규칙 치환 ────────────────────────────────────────────────────

    [RelayCommand]
    private async Task ApplyRules()
    {
        if (SelectedPresentation is null) return;

        // Rules are read once before the worker starts, so edits made to the rules during the run
        // do not affect it.
        var rules = PptRules.Current.ReplaceRules;
        if (rules.Count == 0)
        {
            AddStatus("치환 규칙이 없습니다. 규칙 편집기에서 추가하세요.");
            return;
        }

        IsBusy = true;
        try
        {
            var path = SelectedPresentation.Path;
            var name = SelectedPresentation.Name;
            var changed = await Task.Run(() => _pptComService.ApplyRules(path, rules));

            if (changed.Count > 0)
                ChangeHistoryService.AppendMany(changed.Select(c => new ChangeHistoryEntry(
                    DateTime.Now, name, "RuleReplace", c.SlideIndex, c.Name,
                    c.Before.Replace("\r", "\\n"), c.After.Replace("\r", "\\n"))));

            AddStatus($"✔ 규칙 치환 완료 · {changed.Count}개 shape 변경");

            // The slide data is re-analyzed only when at least one shape changed.
            if (changed.Count > 0)
                await AnalyzeAsync(path);
        }
        catch (Exception ex) { AddStatus("✖ 규칙 치환 오류: " + ex.Message); }
        finally { IsBusy = false; }
    }

    // ── CSV 내보내기 ─────────────────────────────────────────────────

    [RelayCommand]
    private async Task ExportCsv()
    {
        if (CurrentShapes.Count == 0) return;

        IsBusy = true;
        try
        {
            // The rows are copied here, so the background task reads a fixed list instead of the
            // bound collection.
            var shapes = CurrentShapes.ToList();
            var csvPath = await Task.Run(() =>
            {
                var tmpPath = Path.Combine(Path.GetTempPath(),
                    $"valdevo_export_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Slide,Shape,FontSize,HalfWidthLength,BoundH,BoxH,Lines,LineH,Overflow,TextPreview");
                foreach (var s in shapes)
                {
                    // Following CSV quoting, embedded double quotes are doubled, and text fields
                    // are wrapped in quotes so commas inside them survive.
                    var preview = s.TextPreview.Replace("\"", "\"\"");
                    sb.AppendLine(
                        $"{s.SlideIndex},\"{s.ShapeName.Replace("\"", "\"\"")}\",{s.FontSize},{s.HalfWidthLength},{s.BoundHeight},{s.BoxHeight},{s.LineCount},{s.LineHeight},{(s.IsOverflow ? "Y" : "")},\"{preview}\"");
                }
                // Encoding.UTF8 makes File.WriteAllText write a UTF-8 byte-order mark at the start
                // of the file.
                File.WriteAllText(tmpPath, sb.ToString(), System.Text.Encoding.UTF8);
                return tmpPath;
            });

            // Windows 기본 앱으로 연다
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(csvPath) { UseShellExecute = true });
            AddStatus($"✔ CSV 내보내기 완료 · {shapes.Count}행");
        }
        catch (Exception ex) { AddStatus("✖ 내보내기 오류: " + ex.Message); }
        finally { IsBusy = false; }
    }

    public async Task ExportMarkdownAsync(string outputPath)
    {
        if (SelectedPresentation is null) return;
        IsBusy = true;
        try
        {
            // Runs without a cancellation token. The result supplies the slide and warning counts
            // for the status line.
            var result = await Task.Run(() => _pptComService.ExportMarkdown(SelectedPresentation.Path, outputPath, default(CancellationToken)));
            AddStatus($"✔ Markdown 내보내기 완료 · {result.SlideCount}장" +
                      (result.WarningCount > 0 ? $" · 경고 {result.WarningCount}건" : ""));
        }
        catch (Exception ex) { AddStatus("✖ Markdown 내보내기 오류: " + ex.Message); }
        finally { IsBusy = false; }
    }

    // ── 네비게이션 ───────────────────────────────────────────────────

    [RelayCommand]
    private async Task NavigateToShape(PptSlideInfo? info)
    {
        // Navigation does not set IsBusy, so it stays available while other work runs.
        if (info is null || SelectedPresentation is null) return;
        try
        {
            await _pptComService.NavigateToShapeAsync(
                SelectedPresentation.Path, info.SlideIndex, info.ShapeName);
        }
        catch (Exception ex) { AddStatus("✖ 네비게이션 오류: " + ex.Message); }
    }

    public void AddStatus(string message)
    {
        // The timestamp is taken when AddStatus is called, and the insertion is posted through the
        // dispatcher.
        var entry = $"{DateTime.Now:HH:mm:ss}  {message}";
        _dispatcher.Post(() =>
        {
            // The newest line goes first, and the log is trimmed to 8 entries. A ninth message
            // pushes out the oldest line.
            StatusLog.Insert(0, entry);
            while (StatusLog.Count > 8) StatusLog.RemoveAt(StatusLog.Count - 1);
        });
    }

    private void ClearResults()
    {
        // Resets analysis data, the tree, the font list and the whole-text undo. Refresh empties
        // SlideItems itself before calling this.
        _allShapes = [];
        _allFonts = [];
        _allSlides = [];
        CurrentShapes = [];
        _allRootNodes = [];
        RootNodes = [];
        AvailableFonts = [];
        TotalOverflowCount = 0;
        _undoSnapshot = null;
        CanUndo = false;
    }
}
