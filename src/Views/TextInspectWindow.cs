/*
 * Lists a shape's text lines, as TextLineInfo rows, in a bound list, with a header showing the
 * shape name and line count. It can copy them all as plain text.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Text;
using System.Collections.Generic;
using ValdeVo.Models;

namespace ValdeVo.Views
{
    public partial class TextInspectWindow : Window
    {
        private readonly IReadOnlyList<TextLineInfo> _lines;

        public TextInspectWindow(string shapeName, IReadOnlyList<TextLineInfo> lines)
        {
            InitializeComponent();
            _lines = lines;
            HeaderText.Text = $"{shapeName}  ({lines.Count}줄)";
            LinesList.ItemsSource = lines;
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            var sb = new StringBuilder();
            foreach (var ln in _lines)
            {
                sb.Append($"{ln.LineNumber}: ");
                if (ln.HasBullet) sb.Append(ln.BulletText + " ");
                sb.Append(ln.Text);
                if (!string.IsNullOrEmpty(ln.BreakLabel)) sb.Append($"  [{ln.BreakLabel}]");
                sb.AppendLine();
            }
            Clipboard.SetText(sb.ToString());
        }
    }
}
