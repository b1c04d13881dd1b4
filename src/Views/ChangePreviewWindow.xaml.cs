/*
 * Shows a modal preview of paragraph changes, lets the user pick which ones to apply, and returns
 * the picked ones through Accepted with DialogResult true. The constructor binds the list, writes
 * a summary that counts all changes and those with HasWarning, enables Apply only for a non-empty
 * list, and fills an optional warning panel. Selection is kept on each ParagraphChange's
 * IsSelected, which the select-all box writes and Apply_Click reads. Accepted stays null unless
 * Apply_Click gets past both of its checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ValdeVo.Models;

namespace ValdeVo.Views
{
    /// <summary>
    /// 변경 미리보기. 가져온 일괄 변경 항목마다 원문 → 새 텍스트를 보여주고,
    /// 사용자가 항목별로 선택해 반영한다. 넘침 경고가 있는 항목은 표시한다.
    /// </summary>
    public partial class ChangePreviewWindow : Window
    {
        /// <summary>
        /// This is the caller's own list, so IsSelected changes made in this window are visible to
        /// the caller.
        /// </summary>
        private readonly List<ParagraphChange> _changes;

        /// <summary>적용 시 실제로 반영할 변경 목록 (선택된 것만).</summary>
        public List<ParagraphChange> Accepted { get; private set; }

        /// <summary>붉은 글씨로 표시 체크 여부.</summary>
        public bool MarkRed => MarkRedBox.IsChecked == true;

        // ---------- Dark title bar ----------

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attr, ref int value, int size);

        public ChangePreviewWindow(List<ParagraphChange> changes,
                                   IReadOnlyList<string> warnings,
                                   IReadOnlyList<string> unmatchedLines)
        {
            InitializeComponent();
            _changes = changes;

            // Dark title bar
            SourceInitialized += (_, _) =>
            {
                // The window handle exists only once SourceInitialized fires, which is why this
                // runs in the handler and not directly in the constructor.
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                int useDark = 1;
                // The return value is ignored, so if the call fails the title bar simply keeps its
                // default look.
                DwmSetWindowAttribute(hwnd, 20, ref useDark, sizeof(int));
            };

            ChangeList.ItemsSource = _changes;
            int overflowCount = _changes.Count(c => c.HasWarning);
            SummaryText.Text = overflowCount > 0
                ? $"변경 {_changes.Count}건 — 이 중 {overflowCount}건은 줄 넘침이 예상됩니다."
                : $"변경 {_changes.Count}건";

            // With zero changes only Cancel remains, so the dialog can only end with DialogResult
            // false.
            ApplyButton.IsEnabled = _changes.Count > 0;

            BuildWarningPanel(warnings, unmatchedLines);
        }

        private void BuildWarningPanel(IReadOnlyList<string> warnings,
                                       IReadOnlyList<string> unmatchedLines)
        {
            var lines = new System.Text.StringBuilder();
            foreach (var w in warnings)
            {
                lines.AppendLine($"• {w}");
            }
            if (unmatchedLines.Count > 0)
            {
                lines.AppendLine($"• ID는 있으나 새 텍스트를 찾지 못한 줄 {unmatchedLines.Count}개:");
                // Only the first five unmatched lines are listed, each cut by Trim; for example,
                // with 8 lines the panel shows 5 and then a line counting the remaining 3.
                foreach (var u in unmatchedLines.Take(5))
                {
                    lines.AppendLine($"    {Trim(u, 90)}");
                }
                if (unmatchedLines.Count > 5)
                {
                    lines.AppendLine($"    … 외 {unmatchedLines.Count - 5}줄");
                }
            }

            // If there are no warnings and no unmatched lines, the builder is empty and the panel
            // keeps whatever visibility the XAML gives it.
            if (lines.Length == 0) return;

            WarningText.Text = lines.ToString().TrimEnd();
            WarningPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The result can be one character longer than max: a 100-character string becomes 90
        /// characters plus the ellipsis, 91 in all.
        /// </summary>
        private static string Trim(string s, int max)
            => s.Length > max ? s[..max] + "…" : s;

        private void SelectAll_Changed(object sender, RoutedEventArgs e)
        {
            // An indeterminate or null check state counts as unchecked, so it clears every
            // selection.
            bool all = SelectAllBox.IsChecked == true;
            foreach (var c in _changes)
            {
                c.IsSelected = all;
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            var selected = _changes.Where(c => c.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("선택된 항목이 없습니다.", "변경 미리보기",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 선택 항목 중 overflow가 있으면 한 번 더 확인
            int overflowSelected = selected.Count(c => c.HasWarning);
            // The extra confirmation appears only when a selected item has a warning; answering No
            // returns early, leaving the window open and Accepted unset.
            if (overflowSelected > 0)
            {
                var r = MessageBox.Show(
                    $"선택한 {selected.Count}건 중 {overflowSelected}건은 글상자를 넘칠 것으로 보입니다.\n" +
                    "그대로 반영할까요?\n\n(반영 후 AutoFit 또는 도형 높이 조정으로 보정할 수 있습니다.)",
                    "줄 넘침 예상",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (r != MessageBoxResult.Yes) return;
            }

            // Accepted is assigned before DialogResult so the caller can read it as soon as
            // ShowDialog returns.
            Accepted = selected;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
