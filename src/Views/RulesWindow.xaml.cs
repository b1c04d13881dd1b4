/*
 * Edits the replacement rules in a grid bound to copies of the current settings' rules. Save
 * writes the non-blank rows back into the shared settings and persists them. Cancel just closes
 * and leaves the settings untouched, and DialogResult reports which of the two happened.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ValdeVo.Models;
using ValdeVo.Services;

namespace ValdeVo.Views;

/// <summary>
/// 치환 규칙 편집 창.
/// </summary>
public partial class RulesWindow : Window
{
    // 다른 Window와 동일하게 다크 톤으로 맞춤.
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    private readonly System.Collections.ObjectModel.ObservableCollection<ReplaceRule> _rules;

    public RulesWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            int dark = 1;
            DwmSetWindowAttribute(h, 20, ref dark, sizeof(int));
        };

        // 설정 객체를 그대로 쥐지 않고 복사본을 편집한다 — 취소하면 원래대로.
        _rules = new System.Collections.ObjectModel.ObservableCollection<ReplaceRule>(
            PptRules.Current.ReplaceRules.Select(r => new ReplaceRule
            {
                Find = r.Find,
                Replace = r.Replace,
                CaseSensitive = r.CaseSensitive
            }));

        RulesGrid.ItemsSource = _rules;
    }

    private void AddRow_Click(object sender, RoutedEventArgs e)
    {
        // The new blank row is selected and scrolled into view so it can be edited at once; it is
        // dropped on save unless Find gets text.
        _rules.Add(new ReplaceRule());
        RulesGrid.ScrollIntoView(_rules.Last());
        RulesGrid.SelectedItem = _rules.Last();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        RulesGrid.CommitEdit(); // 편집 중인 셀도 반영

        var rules = PptRules.Current;
        // Rows whose Find is empty or whitespace are discarded, and the kept list replaces the
        // settings' rules before Save persists them; the count shown afterwards is of the kept
        // rows.
        rules.ReplaceRules = _rules.Where(r => !string.IsNullOrWhiteSpace(r.Find)).ToList();
        rules.Save();

        MessageBox.Show($"{rules.ReplaceRules.Count}개 규칙이 저장되었습니다.", "저장 완료",
            MessageBoxButton.OK, MessageBoxImage.Information);

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Nothing was written back to the settings, so cancelling discards every edit made in the
        // grid.
        DialogResult = false;
        Close();
    }
}
