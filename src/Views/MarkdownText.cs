/*
 * Turns a string into TextBlock inlines, rendering **bold** spans and `code` spans. Markdown
 * heading lines are first rewritten as bold, then a single regex scan splits the text into plain,
 * bold and monospaced runs. Setting the attached Text value on anything but a TextBlock does
 * nothing.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ValdeVo.Views;

/// <summary>
/// TextBlock에 **굵게**와 `코드` 표시를 입히는 첨부 속성.
/// WPF의 TextBlock은 마크다운을 지원하지 않으므로 인라인 서식으로 변환한다.
/// </summary>
public static class MarkdownText
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(MarkdownText),
            new PropertyMetadata("", OnTextChanged));

    public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);

    public static void SetText(DependencyObject d, string value) => d.SetValue(TextProperty, value);

    private static readonly Regex Token =
        new(@"\*\*(.+?)\*\*|`([^`]+)`", RegexOptions.Compiled);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;

        tb.Inlines.Clear();
        // Line endings are normalised, so the multiline heading pattern captures heading text
        // without a trailing carriage return; inner ** is stripped from headings so the added
        // markers pair up.
        string source = (e.NewValue as string ?? "").Replace("\r\n", "\n");

        // #, ## 줄은 굵게로 — 스크립트의 #개요/#텍스트 줄.
        source = Regex.Replace(source, @"(?m)^#{1,6}\s+(.+)$",
            m => "**" + m.Groups[1].Value.Replace("**", "").Trim() + "**");

        // Matches are walked left to right, and the gap before each is emitted as plain text; e.g.
        // "a **b** `c`" yields "a ", bold "b", " " and a monospaced "c".
        int last = 0;
        foreach (Match m in Token.Matches(source))
        {
            if (m.Index > last)
                tb.Inlines.Add(new Run(source[last..m.Index]));

            // Group 1 holds bold text and group 2 holds code text; code runs need a MonoFont
            // resource reachable from the TextBlock, because FindResource throws when the key is
            // missing.
            if (m.Groups[1].Success)
                tb.Inlines.Add(new Bold(new Run(m.Groups[1].Value)));
            else
                tb.Inlines.Add(new Run(m.Groups[2].Value) { FontFamily = (FontFamily)tb.FindResource("MonoFont") });

            last = m.Index + m.Length;
        }

        if (last < source.Length)
            tb.Inlines.Add(new Run(source[last..]));
    }
}
