/*
 * Converts slide text into Markdown. Paragraphs are read from a shape's text frame along with
 * their indent level and bullet flag, and a title is chosen from the parts. The parts are then
 * written out as pipe tables, "###" headings and nested "- " lists. AppendMarkdownParts skips the
 * first paragraph that equals the given title. It buffers a "No." paragraph and the lines after it
 * as one heading until a label, a plain line, a table or the end flushes it.
 */
using System.Text;
using System.Text.RegularExpressions;
using M = System.Runtime.InteropServices.Marshal;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    private static List<MarkdownParagraph> ReadMarkdownParagraphs(dynamic shape)
    {
        var paragraphs = new List<MarkdownParagraph>();
        // Any failure while reading the frame returns the paragraphs gathered so far, which may be
        // none.
        try
        {
            dynamic textFrame = shape.TextFrame2;
            int count = (int)textFrame.TextRange.Paragraphs.Count;
            // Paragraph indexes are 1-based, so the loop runs from 1 to Count inclusive.
            for (int index = 1; index <= count; index++)
            {
                dynamic range = textFrame.TextRange.Paragraphs(index, 1);
                // Strips paragraph marks, vertical-tab line breaks and spaces from both ends;
                // paragraphs that end up blank are dropped.
                var text = ((string)range.Text).Trim('\r', '\n', '\v', ' ');
                if (string.IsNullOrWhiteSpace(text)) continue;

                int indent = 0;
                bool isBullet = false;
                try
                {
                    // IndentLevel 1 becomes indent 0 and level 3 becomes 2; if the read fails,
                    // indent stays 0.
                    indent = Math.Max(0, (int)range.ParagraphFormat.IndentLevel - 1);
                }
                catch { }

                try
                {
                    isBullet = (int)range.ParagraphFormat.Bullet.Visible == MsoTrue;
                }
                catch { }

                paragraphs.Add(new MarkdownParagraph(text, indent, isBullet));
            }
        }
        catch { }

        return paragraphs;
    }

    /// <summary>
    /// Reading order is top, then left. Text of two characters or fewer is skipped, as are bare
    /// labels like "12" or "No. 4"; if nothing qualifies, the slide number is used.
    /// </summary>
    private static string FindMarkdownTitle(IReadOnlyList<MarkdownPart> parts, int slideIndex)
    {
        return parts
            .Where(p => p.Paragraphs is { Count: > 0 })
            .OrderBy(p => p.Top)
            .ThenBy(p => p.Left)
            .SelectMany(p => p.Paragraphs!)
            .Select(p => p.Text)
            .FirstOrDefault(text => text.Length > 2
                && !Regex.IsMatch(text, @"^(No\.\s*\d+|\d+)$", RegexOptions.IgnoreCase))
            ?? $"슬라이드 {slideIndex}";
    }

    private static void AppendMarkdownParts(StringBuilder markdown, IReadOnlyList<MarkdownPart> parts, string title)
    {
        string? pendingNumber = null;
        var pendingHeading = new List<string>();

        // Writes "### No. 3. Heading text", or only the number when no heading lines were
        // gathered; does nothing when no number is pending.
        void FlushHeading()
        {
            if (pendingNumber == null) return;
            var headingText = string.Join(" ", pendingHeading).Trim();
            markdown.AppendLine(string.IsNullOrWhiteSpace(headingText)
                ? $"### {EscapeMarkdown(pendingNumber)}"
                : $"### {EscapeMarkdown(pendingNumber)}. {EscapeMarkdown(headingText)}");
            markdown.AppendLine();
            pendingNumber = null;
            pendingHeading.Clear();
        }

        bool titleWritten = false;

        foreach (var part in parts)
        {
            if (part.Table is { Count: > 0 })
            {
                FlushHeading();

                // Shorter rows are padded with empty cells, so rows of 3 and 2 cells both end up
                // with 3; the first row becomes the header.
                var columnCount = part.Table.Max(row => row.Count);
                var rows = part.Table
                    .Select(row => row.Concat(Enumerable.Repeat("", columnCount - row.Count)).ToList())
                    .ToList();

                markdown.AppendLine("| " + string.Join(" | ", rows[0]) + " |");
                markdown.AppendLine("| " + string.Join(" | ", Enumerable.Repeat("---", columnCount)) + " |");
                foreach (var row in rows.Skip(1))
                    markdown.AppendLine("| " + string.Join(" | ", row) + " |");

                markdown.AppendLine();
                continue;
            }

            if (part.Paragraphs == null) continue;

            foreach (var paragraph in part.Paragraphs)
            {
                var text = paragraph.Text;
                // Only the first exact ordinal match is skipped; later repeats are written
                // normally.
                if (!titleWritten && string.Equals(text, title, StringComparison.Ordinal))
                {
                    // 메인 제목은 문서 제목으로 이미 역할한다
                    titleWritten = true;
                    continue;
                }

                if (Regex.IsMatch(text, @"^No\.\s*\d+", RegexOptions.IgnoreCase))
                {
                    FlushHeading();
                    pendingNumber = text;
                    continue;
                }

                // Lines after a "No." paragraph are joined into its heading until a card section
                // label appears.
                if (pendingNumber != null && !IsCardSectionLabel(text))
                {
                    pendingHeading.Add(text);
                    continue;
                }

                FlushHeading();

                // Bare one- or two-digit paragraphs are dropped.
                if (Regex.IsMatch(text, @"^\d{1,2}$")) continue;

                // Two spaces per level, so indent 2 gives four spaces before the dash.
                var indent = new string(' ', paragraph.Indent * 2);
                markdown.AppendLine($"{indent}- {EscapeMarkdown(text)}");
            }

            // A blank line follows every paragraph part, even when all of its lines were skipped.
            markdown.AppendLine();
        }

        FlushHeading();
    }

    private static bool IsCardSectionLabel(string text)
    {
        var normalized = text.Trim();
        // The text is trimmed before comparison; matching one of these labels ends heading
        // collection.
        return normalized is "문제점"
            or "도출 성과물"
            or "추진 내용"
            or "핵심 내용"
            or "기대효과" or "기대 효과";
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added for the other characters are not
    /// doubled.
    /// </summary>
    private static string EscapeMarkdown(string value)
        => value.Replace("\\", "\\\\").Replace("*", "\\*").Replace("_", "\\_").Replace("[", "\\[").Replace("]", "\\]");
}
