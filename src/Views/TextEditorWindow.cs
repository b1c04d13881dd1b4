/*
 * Shows every paragraph of a slide as "ID: text" lines in one editable box, grouped by shape. It
 * also offers the prompt text and the original body for copying. On apply, the edited text is
 * parsed against the original entries, and each real change is turned into a ParagraphChange. Each
 * shape it touches is checked for expected overflow, and the changes go to a preview dialog. Only
 * changes accepted there, plus the preview's MarkRed choice, are exposed to the caller through
 * AppliedChanges, with DialogResult set to true.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.ComponentModel;
using System;
using System.Windows.Markup;
using ValdeVo.Models;
using ValdeVo.Services;

namespace ValdeVo.Views
{
    /// <summary>
    /// 텍스트 전문 편집창.
    /// 슬라이드의 모든 문단을 [ID] 태그 형태로 한 번에 보여주고,
    /// 사용자가 문단 단위 Diff 프리뷰로 검토한 뒤 반영합니다.
    /// </summary>
    public partial class TextEditorWindow : Window
    {
        private readonly IReadOnlyList<ParagraphEntry> _entries;
        /// <summary>
        /// Keyed by (SlideIndex, ShapeName), which is the same tuple AnnotateOverflow groups
        /// changes by.
        /// </summary>
        private readonly Dictionary<(int, string), PptSlideInfo> _shapeLookup;
        /// <summary>
        /// The unedited body, kept so Reset and CopyAll always use the original text rather than
        /// the edits.
        /// </summary>
        private readonly string _originalBody;

        // 내보내기
        private const string Prompt =
 @"# 아래는 PPT의 문단별 텍스트입니다. 요청에 맞게 수정해 주세요.
- 수정이 필요한 항목만 ""ID: 새 텍스트"" 형식으로 답해 주세요.
- ID는 반드시 원본 그대로 유지해 주세요. (예: S1-12-3)
- 문단을 지우려면 ""S1-12-3: (빈 문단)"" 으로 써 주세요.
- 문단을 추가하려면 ""S1-12-3+: 새 문단"" 처럼 ID 뒤에 +를 붙여 주세요.
- 문단 안에서 줄을 나누려면 \n 으로 표시해 주세요.
- 설명을 함께 써 주셔도 됩니다. ID가 붙은 줄만 반영됩니다.";

        public List<ParagraphChange>? AppliedChanges { get; private set; }
        public bool MarkRed { get; private set; } = true;

        public TextEditorWindow(IReadOnlyList<ParagraphEntry> entries, Dictionary<(int, string), PptSlideInfo> shapeLookup, string slideTitle)
        {
            InitializeComponent();
            _entries = entries;
            _shapeLookup = shapeLookup;
            Title = $"텍스트 치환 — {slideTitle}";
            // The window handle exists only after SourceInitialized fires, so the DWM attribute
            // call must wait for this event. It passes a 4-byte int as the value.
            SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                int dark = 1;
                DwmSetWindowAttribute(hwnd, 20, ref dark, 4);
            };
            PromptBox.Text = Prompt;

            var sb = new StringBuilder();
            int curShape = -1;
            foreach (var p in _entries)
            {
                // Puts a blank line between runs of different shapes. The check on curShape keeps
                // a blank line from appearing before the first entry. This assumes entries arrive
                // grouped by ShapeSeq.
                if (curShape >= 0 && p.ShapeSeq != curShape) sb.AppendLine(); // 도형 사이 빈 줄
                curShape = p.ShapeSeq;
                sb.AppendLine($"{p.Id}: {Escape(p.Text)}");
            }
            _originalBody = sb.ToString();
            Editor.Text = _originalBody;
        }

        /// <summary>
        /// Turns each vertical-tab character into the two characters \n, so a paragraph stays on
        /// its single "ID: text" line. This matches the \n rule in the prompt.
        /// </summary>
        private static string Escape(string s) => s.Replace("\v", @"\n");

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        // ---- Diff 프리뷰 ----------------------------------------------------

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            var text = Editor.Text;
            var parsed = PastedPlanParser.Parse(text, _entries);

            // IDs are matched case-insensitively. Duplicate IDs, even ones that differ only in
            // case, make ToDictionary throw.
            var origById = _entries.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
            var changes = new List<ParagraphChange>();

            foreach (var c in parsed.Changes)
            {
                if (!origById.TryGetValue(c.Id, out var orig)) continue;
                // Parsed IDs not in the original set are dropped. A replacement whose text equals
                // the original counts as no change, but an insert is always kept.
                if (!c.Insert && c.NewText == orig.Text) continue; // 변경 없음
                changes.Add(new ParagraphChange
                {
                    Id = c.Id,
                    SlideIndex = orig.SlideIndex,
                    ShapeName = orig.ShapeName,
                    ParagraphIndex = orig.ParagraphIndex,
                    OldText = c.Insert ? "" : orig.Text,
                    NewText = c.NewText,
                    Kind = c.Insert ? ParagraphChangeKind.Insert
                         : c.NewText.Length == 0 ? ParagraphChangeKind.Clear
                         : ParagraphChangeKind.Replace,
                });
            }

            if (changes.Count == 0)
            {
                var lines = new List<string>();
                // Shows at most the first five warnings. Unmatched lines alone still pick this
                // message, but the lines themselves are not listed.
                if (parsed.Warnings.Count > 0 || parsed.UnmatchedLines.Count > 0)
                    lines.Add("반영할 변경이 없습니다.\n\n" + string.Join("\n", parsed.Warnings.Take(5)));
                else
                    lines.Add("변경된 항목이 없습니다.");
                MessageBox.Show(string.Join("\n\n", lines), "텍스트 치환", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AnnotateOverflow(changes);

            var preview = new ChangePreviewWindow(changes, parsed.Warnings, parsed.UnmatchedLines) { Owner = this };
            // Closing the preview, or accepting nothing, leaves this editor open with the text
            // unchanged.
            if (preview.ShowDialog() != true || preview.Accepted == null || preview.Accepted.Count == 0) return;

            AppliedChanges = preview.Accepted;
            MarkRed = preview.MarkRed;
            DialogResult = true;
            Close();
        }

        // 예상 overflow 판정 — 도형별로 최종 문단을 만들어 판정
        private void AnnotateOverflow(List<ParagraphChange> changes)
        {
            // For each shape, rebuilds its paragraph list as it would look after the edits, and
            // estimates overflow on that final text.
            foreach (var group in changes.GroupBy(c => (c.SlideIndex, c.ShapeName)))
            {
                if (!_shapeLookup.TryGetValue(group.Key, out var info)) continue;

                var final = _entries
                    .Where(x => x.SlideIndex == group.Key.Item1 && x.ShapeName == group.Key.Item2)
                    .OrderBy(x => x.ParagraphIndex)
                    .Select(x => x.Text)
                    .ToList();

                // 수정 + 삭제(빈 문단) 적용
                foreach (var c in group.Where(c => c.Kind != ParagraphChangeKind.Insert))
                {
                    // ParagraphIndex is 1-based, so it maps to list position index-1. Indexes
                    // outside the list are ignored.
                    int i = c.ParagraphIndex - 1;
                    if (i >= 0 && i < final.Count) final[i] = c.NewText;
                }
                // 추가(새 문단) 적용 — 뒤에서부터 인덱스 밀림 방지
                foreach (var c in group.Where(c => c.Kind == ParagraphChangeKind.Insert).OrderByDescending(c => c.ParagraphIndex))
                {
                    // An index past the end is clamped, so the paragraph is appended.
                    int i = Math.Min(c.ParagraphIndex, final.Count);
                    final.Insert(i, c.NewText);
                }

                var warn = OverflowEstimator.Estimate(info, final);
                // An empty string from the estimator means no overflow. Otherwise the same warning
                // is attached to every change for that shape.
                if (warn.Length == 0) continue;
                foreach (var c in group) c.OverflowWarning = warn;
            }
        }

        private void Reset_Click(object sender, RoutedEventArgs e) => Editor.Text = _originalBody;

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            // Copies the prompt followed by the original body. Edits made in the box are not
            // included.
            Clipboard.SetText(Prompt + "\n\n" + _originalBody);
        }

        private void CopyTextOnly_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(Editor.Text);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
