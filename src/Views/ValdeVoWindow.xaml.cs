/*
 * Connects the presentation view model to a window with a slide list, a tree of shape nodes and
 * menu commands. Selecting a slide or shape asks a fresh PptComService to show it in PowerPoint.
 * Shape selections are debounced through a shared CancellationTokenSource, so only the latest one
 * navigates. Tree clicks go through a fixed order of events: mouse-down records the start point
 * and any pending node, a move past the drag threshold starts a drag, and mouse-up turns the
 * pending node into a single selection. Edits to the tree by drag-and-drop, Tab or role labels end
 * with SaveTreeStructure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using ValdeVo.Application;
using ValdeVo.Models;
using ValdeVo.Services;
using ValdeVo.ViewModels;
using Microsoft.Win32;

namespace ValdeVo.Views
{
    public partial class ValdeVoWindow : Window
    {
        /// <summary>
        /// Created and started in the Loaded handler and stopped on Closing, so it is null before
        /// the window has loaded.
        /// </summary>
        private DebugApiServer? _debugApi;

        // 네비게이션 debounce (빠른 이동 시 요청 합치기)
        private CancellationTokenSource? _navCts;
        /// <summary>
        /// Slide index and shape name of the last shape navigated to. Selecting a shape with the
        /// same key skips navigation, and Refresh_Click sets this back to null.
        /// </summary>
        private (int, string)? _lastNavigated;
        /// <summary>
        /// Debounce wait before navigating to a shape whose name has no " [R".
        /// </summary>
        private static readonly TimeSpan NormalDelay = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// Longer debounce used when the shape name contains " [R" (ordinal match).
        /// </summary>
        private static readonly TimeSpan CellDelay   = TimeSpan.FromMilliseconds(700);

        // 선택 앵커: Shift/Ctrl 범위 선택 기준, 드래그 중 선택 변경 방지
        private PptNode? _selectionAnchor;
        /// <summary>
        /// A node clicked while already selected. Mouse-up makes it the only selection, but only if
        /// no drag started in between.
        /// </summary>
        private PptNode? _pendingSelectNode;
        /// <summary>
        /// Reset on every mouse-down and set when a drag starts, so mouse-up can tell a click from
        /// a drag.
        /// </summary>
        private bool _didDrag;
        /// <summary>
        /// In window coordinates (GetPosition(null)), compared with the system drag thresholds in
        /// PreviewMouseMove.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// At most one guide exists, because ShowDropGuide removes the old one before adding
        /// another.
        /// </summary>
        private DropGuideAdorner? _dropAdorner;
        /// <summary>
        /// True only while Drop moves nodes, so SelectedItemChanged events raised by the moves
        /// don't navigate or reset the selection.
        /// </summary>
        private bool _isMovingNode;
        /// <summary>
        /// Looked up from ShapeTree the first time a guide is shown, then cached.
        /// </summary>
        private AdornerLayer? _adornerLayer;
        /// <summary>
        /// Kept in step with the view model's selected presentation and slide by the
        /// PropertyChanged handler below.
        /// </summary>
        private readonly DocumentSession _documentSession;
        private readonly string? _initialDirectory;

        /// <summary>
        /// With PreserveSig the HRESULT comes back as an int, and the caller ignores it.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

        public ValdeVoViewModel ViewModel { get; }

        /// <summary>
        /// When initialDirectory is given, it seeds the open-file dialog.
        /// </summary>
        public ValdeVoWindow(ValdeVoViewModel viewModel, DocumentSession documentSession, string? initialDirectory = null)
        {
            ViewModel = viewModel;
            _documentSession = documentSession;
            _initialDirectory = initialDirectory;
            DataContext = ViewModel;

            // Subscribed before InitializeComponent, so selection changes raised while the XAML
            // loads are mirrored into the session as well.
            ViewModel.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(ValdeVoViewModel.SelectedPresentation))
                {
                    var selected = ViewModel.SelectedPresentation;
                    // A null selection is not copied, so the session keeps its last presentation
                    // when the selection is cleared.
                    if (selected != null)
                    {
                        _documentSession.Presentation = selected;
                    }
                }

                if (args.PropertyName == nameof(ValdeVoViewModel.SelectedSlide))
                {
                    var slide = ViewModel.SelectedSlide;
                    // No selection and the "all" item both map to null; any other item gives its
                    // slide index.
                    _documentSession.SelectedSlideIndex = slide == null || slide.IsAll ? null : slide.SlideIndex;
                }
            };

            InitializeComponent();

            SourceInitialized += (_, _) =>
            {
                // The window handle exists only from SourceInitialized on, which is why the
                // attribute is set here and not earlier in the constructor.
                var hwnd = new WindowInteropHelper(this).Handle;
                int useDark = 1;
                DwmSetWindowAttribute(hwnd, 20, ref useDark, sizeof(int)); // DWMWA_USE_IMMERSIVE_DARK_MODE
            };

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Title = $"ValdeVo v{version?.ToString(3) ?? "0.0.0"}";

            Loaded += (_, _) =>
            {
                // 새로고침이 첫 문서를 고르며 세션의 대상을 바꾸기 전에 읽는다.
                var selected = _documentSession.Presentation;
                ViewModel.RefreshCommand.Execute(null);
                if (selected != null)
                {
                    // The restore is deferred through the dispatcher and waits 150 ms. It then
                    // matches the saved path case-insensitively against the refreshed list, and if
                    // nothing matches, SelectedPresentation becomes null.
                    _ = Dispatcher.BeginInvoke(async () =>
                    {
                        await Task.Delay(150);
                        ViewModel.SelectedPresentation = ViewModel.Presentations
                            .FirstOrDefault(p => string.Equals(p.Path, selected.Path, StringComparison.OrdinalIgnoreCase));
                    });
                }

                // The server receives the view model and this window's dispatcher.
                _debugApi = new DebugApiServer(ViewModel, Dispatcher);
                _debugApi.Start();
            };

            Closing += (_, _) =>
            {
                // Stops the debug server and saves the tree structure before the window closes.
                _debugApi?.Stop();
                ViewModel.SaveTreeStructure();
            };
        }

        // ── 슬라이드 선택 → 해당 슬라이드로 PPT 이동 ────────────────────
        private async void SlideList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Does nothing for the "all" item or when no presentation is open.
            var slide = ViewModel.SelectedSlide;
            if (slide == null || slide.IsAll) return;
            if (ViewModel.SelectedPresentation == null) return;

            try
            {
                // Navigation runs on a thread-pool thread with a new PptComService. Any exception
                // is swallowed, so a failed jump leaves the UI as it was.
                await Task.Run(() =>
                {
                    var svc = new PptComService();
                    svc.NavigateToSlide(ViewModel.SelectedPresentation.Path, slide.SlideIndex);
                });
            }
            catch { }
        }

        // ── 도형 선택 → PPT 해당 도형으로 이동 ──────────────────────────
        private async void ShapeTree_SelectedItemChanged(
            object sender, RoutedPropertyChangedEventArgs<object?> e)
        {
            if (_isMovingNode) return; // 드래그 drop 중 SelectedItem 변경은 네비게이션 없이 무시

            if (e.NewValue is not PptNode node) return;
            if (ViewModel.SelectedPresentation == null) return;

            // IsSelected가 false이면 → 클릭 선택 (단일 선택: 나머지 해제 후 자신만 true)
            // IsSelected가 true이면  → 범위 선택 (Shift/Ctrl+클릭) → 개별 선택 건드리지 않음
            if (!node.IsSelected)
            {
                ClearAllSelections();
                node.IsSelected = true;
                _selectionAnchor = node;
            }

            var shape = node.Shape;
            // The shape is published before the debounce, so the view model follows the selection
            // at once even if navigation is cancelled later.
            ViewModel.SelectedShape = shape;

            var key = (shape.SlideIndex, shape.ShapeName);
            // Returns before cancelling, so a wait already pending for a different shape is left
            // to run.
            if (_lastNavigated == key) return;

            // Cancels the previous wait so that only the latest selection goes on to navigate.
            // Example: three ordinary shapes clicked 100 ms apart cancel the first two waits, and
            // only the third navigates, 300 ms after its click.
            _navCts?.Cancel();
            _navCts?.Dispose();
            var cts = new CancellationTokenSource();
            _navCts = cts;

            var delay = shape.ShapeName.Contains(" [R", StringComparison.Ordinal)
                ? CellDelay
                : NormalDelay;

            // Cancellation ends quietly, and any other error from navigation or reactivation is
            // swallowed too.
            try
            {
                await Task.Delay(delay, cts.Token);
                if (cts.IsCancellationRequested) return;

                // Recorded before the COM call returns, so reselecting this shape while the call
                // runs is skipped.
                _lastNavigated = key;

                var path = ViewModel.SelectedPresentation.Path;
                await new PptComService()
                    .NavigateToShapeAsync(path, shape.SlideIndex, shape.ShapeName);

                // PPT로 포커스가 넘어간 뒤 트리로 돌아옴
                Activate();
                ShapeTree.Focus();
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        private async void TextReplace_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedPresentation == null) return;

            // The paragraphs come from the current view, either one slide or all of them. An empty
            // result shows an information box instead of the editor.
            var paragraphs = ViewModel.GetParagraphsForCurrentView();
            if (paragraphs.Count == 0)
            {
                MessageBox.Show("추출할 텍스트가 없습니다.", "텍스트 치환",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // With no slide selected, a fixed label is used as the view name.
            var viewName = ViewModel.SelectedSlide?.DisplayText ?? "전체";
            var editor = new TextEditorWindow(paragraphs, ViewModel.GetShapeLookup(), viewName) { Owner = this };

            // Changes are applied only if the dialog returns true and AppliedChanges holds at
            // least one entry. A null list compares as not greater than zero. The editor's MarkRed
            // flag is passed on as it is.
            if (editor.ShowDialog() == true && editor.AppliedChanges?.Count > 0)
                await ViewModel.ApplyParagraphChangesAsync(editor.AppliedChanges, editor.MarkRed);
        }

        private async void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title      = "PPT 파일 열기",
                Filter     = "PowerPoint 파일 (*.pptx;*.ppt)|*.pptx;*.ppt|모든 파일 (*.*)|*.*"
            };
            // Without an initial directory, the dialog uses its own default folder.
            if (_initialDirectory != null)
                dlg.InitialDirectory = _initialDirectory;

            if (dlg.ShowDialog() != true) return;
            // The WorkOnCopyBox state is passed as the second argument. The drop handler passes it
            // the same way.
            await ViewModel.OpenFileAsync(dlg.FileName, WorkOnCopyBox.IsChecked == true);
        }

        private async void ExportMarkdown_Click(object sender, RoutedEventArgs e)
        {
            var selected = ViewModel.SelectedPresentation;
            if (selected == null) return;

            // The save dialog starts in the presentation's folder with the same base name:
            // C:\x\deck.pptx proposes deck.md in C:\x.
            var folder = Path.GetDirectoryName(selected.Path);
            var dlg = new SaveFileDialog
            {
                Title = "슬라이드별 Markdown 저장",
                Filter = "Markdown 파일 (*.md)|*.md",
                DefaultExt = ".md",
                AddExtension = true,
                InitialDirectory = folder,
                FileName = Path.GetFileNameWithoutExtension(selected.Path) + ".md",
                OverwritePrompt = true
            };

            if (dlg.ShowDialog() != true) return;
            await ViewModel.ExportMarkdownAsync(dlg.FileName);
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Shows the copy cursor only when the drop holds at least one .pptx or .ppt path.
            e.Effects = GetDroppedPptx(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private async void Window_Drop(object sender, DragEventArgs e)
        {
            var path = GetDroppedPptx(e);
            if (path == null) return;
            // Marked handled only for accepted drops, so other drops keep routing.
            e.Handled = true;
            await ViewModel.OpenFileAsync(path, WorkOnCopyBox.IsChecked == true);
        }

        /// <summary>
        /// Returns the first dropped path ending in .pptx or .ppt, ignoring case. For ["a.txt",
        /// "b.PPTX", "c.ppt"] it returns "b.PPTX". Returns null when nothing matches or when the
        /// data is not a string array.
        /// </summary>
        private static string? GetDroppedPptx(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return null;
            return files.FirstOrDefault(p =>
                p.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase) ||
                p.EndsWith(".ppt",  StringComparison.OrdinalIgnoreCase));
        }

        private async void RulesReplace_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedPresentation == null) return;

            var editor = new Views.RulesWindow { Owner = this };
            // With no rules yet, the editor opens first, and closing it without true aborts. Rules
            // are reloaded only after a true result.
            if (PptRules.Current.ReplaceRules.Count == 0)
            {
                if (editor.ShowDialog() != true) return;
                PptRules.Reload();
            }

            // The count is read after any reload, so it reflects what will be applied. Yes
            // applies, No edits first, and Cancel aborts.
            var result = MessageBox.Show(
                $"{PptRules.Current.ReplaceRules.Count}개 규칙을 적용합니다.\n" +
                $"편집하려면 '아니오'를 누르세요.",
                "규칙 치환", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (result == MessageBoxResult.Cancel) return;
            if (result == MessageBoxResult.No)
            {
                // A new window is created because the first one may already have been shown and
                // closed.
                editor = new Views.RulesWindow { Owner = this };
                if (editor.ShowDialog() != true) return;
                PptRules.Reload();
            }

            await ViewModel.ApplyRulesCommand.ExecuteAsync(null);
        }

        private void LayoutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Walks from the clicked item to the element the context menu opened on. Any mismatch,
            // the "all" item or a missing presentation ends silently.
            if (sender is not MenuItem menuItem) return;
            if (menuItem.Parent is not ContextMenu ctx) return;
            if (ctx.PlacementTarget is not FrameworkElement fe) return;
            if (fe.DataContext is not SlideListItem slide || slide.IsAll) return;
            if (ViewModel.SelectedPresentation == null) return;

            // Opens a non-modal window with the presentation path, the slide list and the clicked
            // slide's index.
            new LayoutWindow(ViewModel.SelectedPresentation.Path, ViewModel.SlideItems, slide.SlideIndex)
            {
                Owner = this
            }.Show();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // 캐시 초기화 — 다음 선택 변경 시 강제 이동
            _lastNavigated = null;
            // Clearing the shape too lets selecting the same shape again raise changes as if it
            // were new.
            ViewModel.SelectedShape = null;
        }

        // ── 텍스트 편집 미리보기 ────────────────────────────────────────
        private async void TextInspect_Click(object sender, RoutedEventArgs e)
        {
            var shape = GetShapeFromMenuItem(sender);
            // Empty shapes and a missing presentation are skipped.
            if (shape == null || shape.IsEmpty) return;
            if (ViewModel.SelectedPresentation == null) return;

            try
            {
                var svc  = new PptComService();
                var path = ViewModel.SelectedPresentation.Path;
                // The COM call runs on the thread pool. Zero lines opens no window, and any
                // exception is shown in an error box.
                var lines = await Task.Run(() => svc.GetTextLineBreaks(path, shape.SlideIndex, shape.ShapeName));
                if (lines.Count == 0) return;

                new TextInspectWindow(shape.ShapeName, lines) { Owner = this }.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "텍스트 확인 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── 역할 지정 / 해제 (메뉴에서 선택) ────────────────────────────────
        private void RoleAssign_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item) return;
            if (item.Tag is not string tagStr) return;
            // The menu item's Tag must hold a ShapeRole name. Tags that are missing or don't parse
            // do nothing.
            if (!Enum.TryParse<ShapeRole>(tagStr, out var role)) return;

            if (ViewModel.SelectedPresentation == null) return;
            var fileName = Path.GetFileName(ViewModel.SelectedPresentation.Path);

            var nodes = GetSelectedNodes();
            // With no tree selection, only the node the context menu opened on is labelled.
            if (nodes.Count == 0)
            {
                var node = GetNodeFromMenuItem(sender);
                if (node == null) return;
                nodes = [node];
            }

            // 일괄 저장: 첫 노드에서 한 번만 파일 읽고 → 나머지는 메모리 + 마지막에 저장
            var labels = new List<ShapeRoleLabel>();
            foreach (var node in nodes)
            {
                var shape = node.Shape;
                // Each label takes its kind ("Image" or "Text") and its size values from the
                // shape. The literal false and zero arguments are fixed for labels made here.
                // DateTime.Now is read once per node.
                labels.Add(new ShapeRoleLabel(
                    fileName, shape.SlideIndex, shape.ShapeName, role,
                    DateTime.Now,
                    shape.IsImage ? "Image" : "Text",
                    shape.FontSize,
                    false, 0f, 0f, 0f, 0f,
                    shape.LineCount,
                    false,
                    shape.HalfWidthLength));
                // Updates the node in memory. The labels are written together afterwards.
                node.SetRole(role);
            }
            // After the batch save, the tree is persisted and the selection is cleared, so the
            // next menu action starts from nothing selected.
            ShapeRoleLabelStore.SaveMany(labels);
            ViewModel.SaveTreeStructure();
            ClearAllSelections();
        }

        private async void ShapeRefresh_Click(object sender, RoutedEventArgs e)
        {
            var shape = GetShapeFromMenuItem(sender);
            if (shape == null) return;
            // Works for both tree nodes and plain slide-info items, since GetShapeFromMenuItem
            // accepts both.
            await ViewModel.RefreshShapeAsync(shape);
        }

        private void CopyDevInfo_Click(object sender, RoutedEventArgs e)
        {
            var shape = GetShapeFromMenuItem(sender);
            if (shape == null) return;

            // Produces one line such as Slide:3 Shape:"Title 1" BoundH:… BoxH:… Lines:2
            // Overflow:False.
            Clipboard.SetText(
                $"Slide:{shape.SlideIndex} Shape:\"{shape.ShapeName}\" " +
                $"BoundH:{shape.BoundHeight} BoxH:{shape.BoxHeight} " +
                $"Lines:{shape.LineCount} Overflow:{shape.IsOverflow}");
        }

        private void History_Click(object sender, RoutedEventArgs e)
        {
            // Opens non-modal, so several history windows can be open at once.
            new HistoryWindow { Owner = this }.Show();
        }

        // ── 트리 선택 / Shift+Ctrl 범위선택 / 드래그앤드롭 ──────────────

        private void ShapeTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Resets the drag state on each press, so a drag or pending node from an earlier click
            // can't carry over.
            _dragStartPoint = e.GetPosition(null);
            _didDrag = false;
            _pendingSelectNode = null;

            // The hit element is usually a child of the item, so the walk goes up the visual tree
            // to the enclosing TreeViewItem.
            var item = GetTreeViewItem(e.OriginalSource as DependencyObject);
            if (item?.DataContext is not PptNode node)
                return;

            // Control is checked before Shift, so Ctrl+Shift+click acts as a Ctrl toggle.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Ctrl+클릭: 개별 토글 (기존 선택 유지)
                node.IsSelected = !node.IsSelected;
                // Deselecting with Ctrl leaves the anchor where it was.
                if (node.IsSelected) _selectionAnchor = node;
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _selectionAnchor != null)
            {
                // Shift+클릭: 앵커~클릭 사이 전체 선택
                var flat = FlattenNodes(ViewModel.RootNodes).ToList();
                var anchorIdx = flat.IndexOf(_selectionAnchor);
                var clickIdx  = flat.IndexOf(node);
                // If the anchor is no longer in the tree, nothing changes. A Shift-click never
                // moves the anchor.
                if (anchorIdx >= 0 && clickIdx >= 0)
                {
                    int from = Math.Min(anchorIdx, clickIdx);
                    int to   = Math.Max(anchorIdx, clickIdx);
                    ClearAllSelections();
                    for (int i = from; i <= to; i++)
                        flat[i].IsSelected = true;
                }
            }
            else if (node.IsSelected)
            {
                // 다중 선택된 노드 클릭: 선택 유지 (메뉴/드래그 대상), 단독 선택은 mouse-up으로 지연
                _pendingSelectNode = node;
            }
            else
            {
                // A plain click on an unselected node replaces the selection and becomes the new
                // anchor.
                ClearAllSelections();
                node.IsSelected = true;
                _selectionAnchor = node;
            }
        }

        private void ShapeTree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // 드래그 안 했고 보류 노드 있으면 단일 선택으로 확정
            if (!_didDrag && _pendingSelectNode != null)
            {
                // Runs only for a plain click on an already-selected node when no drag followed.
                ClearAllSelections();
                _pendingSelectNode.IsSelected = true;
                _selectionAnchor = _pendingSelectNode;
            }
            _pendingSelectNode = null;
        }

        // ── 드래그앤드롭 ─────────────────────────────────────────────────

        private void ShapeTree_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // Drag starts only after the pointer moves at least the system's minimum distance on
            // either axis from the press point.
            var diff = _dragStartPoint - e.GetPosition(null);
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            var item = GetTreeViewItem(e.OriginalSource as DependencyObject);
            if (item?.DataContext is not PptNode node) return;

            // 선택 여부 관계없이, 선택된 노드가 있으면 모두 드래그
            var nodesToDrag = GetSelectedNodes();
            // Dragging an unselected node replaces the selection with that node alone. Dragging a
            // selected node carries the whole selection.
            if (nodesToDrag.Count == 0 || !node.IsSelected)
            {
                ClearAllSelections();
                node.IsSelected = true;
                nodesToDrag = [node];
            }

            _didDrag = true;
            _pendingSelectNode = null;
            // DoDragDrop returns only when the drag ends. The payload is a List<PptNode>, which
            // DragOver and Drop look for by type, and the guide is removed afterwards.
            DragDrop.DoDragDrop(item, nodesToDrag, DragDropEffects.Move);
            RemoveDropGuide();
        }

        private void ShapeTree_DragOver(object sender, DragEventArgs e)
        {
            // Starts with no effect, so every early return refuses the drop.
            e.Effects = DragDropEffects.None;
            if (!e.Data.GetDataPresent(typeof(List<PptNode>)))
            {
                RemoveDropGuide();
                return;
            }

            var item = GetTreeViewItem(e.OriginalSource as DependencyObject);
            if (item?.DataContext is not PptNode target)
            {
                RemoveDropGuide();
                return;
            }

            var dragged = (List<PptNode>)e.Data.GetData(typeof(List<PptNode>))!;
            // Refuses the drop when the target is one of the dragged nodes or when IsDescendant
            // reports true for it.
            if (dragged.Any(d => d == target || d.IsDescendant(target)))
            {
                RemoveDropGuide();
                return;
            }

            // Layout is updated first so that ActualHeight is current. The top third means Above,
            // the bottom third Below, and the middle Inside. For a 30-pixel item: y < 9.9 is
            // Above, y > 20.1 is Below, and anything else is Inside.
            item.UpdateLayout();
            var pos   = e.GetPosition(item);
            var itemH = item.ActualHeight;
            var dropPos = pos.Y < itemH * 0.33
                ? DropGuideAdorner.DropPosition.Above
                : pos.Y > itemH * 0.67
                    ? DropGuideAdorner.DropPosition.Below
                    : DropGuideAdorner.DropPosition.Inside;

            ShowDropGuide(item, dropPos);
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void ShapeTree_DragLeave(object sender, DragEventArgs e)
        {
            RemoveDropGuide();
        }

        private void ShapeTree_Drop(object sender, DragEventArgs e)
        {
            // The guide is removed first, so it disappears even when the drop is refused below.
            RemoveDropGuide();
            if (!e.Data.GetDataPresent(typeof(List<PptNode>))) return;

            var item = GetTreeViewItem(e.OriginalSource as DependencyObject);
            if (item?.DataContext is not PptNode target) return;

            var dragged = (List<PptNode>)e.Data.GetData(typeof(List<PptNode>))!;
            if (dragged.Any(d => d == target || d.IsDescendant(target))) return;

            item.UpdateLayout();
            var pos   = e.GetPosition(item);
            var itemH = item.ActualHeight;
            // Uses the same thresholds as DragOver, so the move matches the guide that was shown.
            var position = pos.Y < itemH * 0.33
                ? ValdeVoViewModel.DropPosition.Above
                : pos.Y > itemH * 0.67
                    ? ValdeVoViewModel.DropPosition.Below
                    : ValdeVoViewModel.DropPosition.Inside;

            // 선택된 순서(フラットリスト 인덱스 기준)로 정렬하여 순차 이동 (리스팅 순서 유지)
            var flat = FlattenNodes(ViewModel.RootNodes).ToList();
            // Each IndexOf scans the flat list. Moving in tree order keeps the dragged nodes in
            // the order they had before.
            var sortedDragged = dragged.OrderBy(d => flat.IndexOf(d)).ToList();

            // The finally block clears the flag even if a move throws, so later selections
            // navigate again.
            _isMovingNode = true;
            try
            {
                foreach (var d in sortedDragged)
                    ViewModel.MoveNode(d, target, position);
            }
            finally { _isMovingNode = false; }

            // Saved once after all moves, not once per node.
            ViewModel.SaveTreeStructure();
            e.Handled = true;
        }

        private void ShowDropGuide(TreeViewItem item, DropGuideAdorner.DropPosition position)
        {
            if (_adornerLayer == null)
                _adornerLayer = AdornerLayer.GetAdornerLayer(ShapeTree);
            // Without an adorner layer, no guide is drawn, but the drag still works.
            if (_adornerLayer == null) return;
            RemoveDropGuide();

            // The item's bounds are converted to ShapeTree coordinates, because the adorner is
            // attached to the tree and not to the item.
            var rect = item.TransformToAncestor(ShapeTree)
                .TransformBounds(new Rect(0, 0, item.ActualWidth, item.ActualHeight));
            _dropAdorner = new DropGuideAdorner(ShapeTree) { Position = position, TargetRect = rect };
            _adornerLayer.Add(_dropAdorner);
        }

        private void RemoveDropGuide()
        {
            if (_dropAdorner != null && _adornerLayer != null)
            {
                _adornerLayer.Remove(_dropAdorner);
                _dropAdorner = null;
            }
        }

        // ── Tab / Shift+Tab → 트리 레벨 조정 ─────────────────────────────
        private void ShapeTree_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Tab) return;
            if (ShapeTree.SelectedItem is not PptNode node) return;
            // Handled stops Tab from moving keyboard focus, even when the node can't change level.
            e.Handled = true;

            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Shift+Tab → 레벨 올리기
                if (node.Parent == null) return;
                // Shift+Tab puts the node right after its parent in the grandparent's list, or in
                // RootNodes for a top-level parent. Example: A contains B, and B contains C;
                // Shift+Tab on C makes it A's child just after B.
                var parent = node.Parent;
                var grandChildren = parent.Parent?.Children ?? ViewModel.RootNodes;
                var idx = grandChildren.IndexOf(parent);
                parent.Children.Remove(node);
                grandChildren.Insert(idx + 1, node);
                node.Parent = parent.Parent;
            }
            else
            {
                // Tab → 레벨 낮추기
                var siblings = node.Parent?.Children ?? ViewModel.RootNodes;
                // Tab makes the node the last child of its previous sibling and expands that
                // sibling. The first node in a list can't be indented.
                var idx = siblings.IndexOf(node);
                if (idx <= 0) return;
                var newParent = siblings[idx - 1];
                siblings.Remove(node);
                newParent.Children.Add(node);
                node.Parent = newParent;
                newParent.IsExpanded = true;
            }

            // Saved only after a level actually changed, because the early returns skip it.
            ViewModel.SaveTreeStructure();
        }

        // ── ContextMenu에서 PptNode 찾기 ─────────────────────────────────
        private static PptNode? GetNodeFromMenuItem(object sender)
        {
            if (sender is not MenuItem) return null;
            DependencyObject? current = sender as DependencyObject;
            ContextMenu? ctx = null;
            // A context menu lives in its own tree. The walk climbs logical parents first, falls
            // back to visual ones, and stops at the first ContextMenu.
            while (current != null)
            {
                if (current is ContextMenu c) { ctx = c; break; }
                // LogicalTree 먼저, 없으면 VisualTree (ItemsSource 포함)
                current = LogicalTreeHelper.GetParent(current)
                       ?? System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            // The node is whatever the menu was opened on, read from that element's DataContext.
            if (ctx?.PlacementTarget is not FrameworkElement placement) return null;
            return placement.DataContext as PptNode;
        }

        // ── ContextMenu에서 PptSlideInfo 찾기 ─────────────────────────────
        private static PptSlideInfo? GetShapeFromMenuItem(object sender)
        {
            if (sender is not MenuItem) return null;
            DependencyObject? current = sender as DependencyObject;
            ContextMenu? ctx = null;
            while (current != null)
            {
                if (current is ContextMenu c) { ctx = c; break; }
                current = LogicalTreeHelper.GetParent(current)
                       ?? System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            if (ctx?.PlacementTarget is not FrameworkElement placement) return null;
            // A tree node gives its Shape, a slide-info item gives itself, and anything else gives
            // null.
            return placement.DataContext switch
            {
                PptNode node         => node.Shape,
                PptSlideInfo shape  => shape,
                _                   => null
            };
        }

        private void Expander_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not PptNode node) return;
            // Nodes without children are ignored. For the others, Handled keeps the click from
            // also reaching the tree item.
            if (node.Children.Count == 0) return;

            node.IsExpanded = !node.IsExpanded;
            e.Handled = true;
        }

        // ── 선택 헬퍼 ────────────────────────────────────────────────────

        private void ClearAllSelections()
        {
            // Clears every node, including those under collapsed parents.
            foreach (var n in FlattenNodes(ViewModel.RootNodes))
                n.IsSelected = false;
        }

        /// <summary>
        /// Recursive pre-order walk: each node, then all of its descendants, before the next
        /// sibling.
        /// </summary>
        private static IEnumerable<PptNode> FlattenNodes(IEnumerable<PptNode> nodes)
        {
            foreach (var node in nodes)
            {
                yield return node;
                foreach (var child in FlattenNodes(node.Children))
                    yield return child;
            }
        }

        private List<PptNode> GetSelectedNodes() =>
            FlattenNodes(ViewModel.RootNodes).Where(n => n.IsSelected).ToList();

        // ── 유틸 ─────────────────────────────────────────────────────────

        private static TreeViewItem? GetTreeViewItem(DependencyObject? obj)
        {
            // Climbs visual parents until a TreeViewItem is found. Returns null when the walk
            // reaches the root without one.
            while (obj != null && obj is not TreeViewItem)
                obj = System.Windows.Media.VisualTreeHelper.GetParent(obj);
            return obj as TreeViewItem;
        }
    }
}
