/*
 * Walks a slide's shapes through dynamic COM calls and turns tables and text frames into
 * MarkdownPart entries, descending into groups recursively. Each shape's name and position are
 * read best-effort, keeping defaults when a property throws. Pictures and charts only add a
 * warning. Read failures go into the shared warnings list instead of stopping the walk.
 */
using Microsoft.Win32;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    private static void CollectMarkdownParts(object shapes, List<MarkdownPart> parts, List<string> warnings, int slideIndex, CancellationToken cancellationToken)
    {
        foreach (dynamic shape in (dynamic)shapes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int shapeType = 0;
            // If Type throws, shapeType stays 0, so the shape counts as neither a group nor a
            // picture.
            try { shapeType = (int)shape.Type; } catch { }

            // Type 6 is handled as a group: its GroupItems feed the same lists, flattening nested
            // shapes.
            if (shapeType == 6)
            {
                try { CollectMarkdownParts(shape.GroupItems, parts, warnings, slideIndex, cancellationToken); }
                catch { warnings.Add($"슬라이드 {slideIndex:00}: 그룹 도형을 읽지 못했습니다."); }
                continue;
            }

            string name = "도형";
            var left = 0f; var top = 0f;
            try { name = (string)shape.Name; } catch { }
            try { top = (float)shape.Top; left = (float)shape.Left; } catch { }

            try
            {
                if ((int)shape.HasTable == MsoTrue)
                {
                    var table = shape.Table;
                    var rows = new List<IReadOnlyList<string>>();
                    // Rows and columns are indexed from 1; an unreadable cell becomes an empty
                    // string.
                    for (int r = 1; r <= (int)table.Rows.Count; r++)
                    {
                        var cells = new List<string>();
                        for (int c = 1; c <= (int)table.Columns.Count; c++)
                        {
                            string text = "";
                            try
                            {
                                text = ((string)table.Cell(r, c).Shape.TextFrame2.TextRange.Text).Trim();
                            }
                            catch { }
                            // Keeps each cell on one Markdown table row, e.g. "a|b" becomes
                            // "a\|b".
                            cells.Add(text.Replace('\r', ' ').Replace('\n', ' ').Replace("|", "\\|"));
                        }
                        rows.Add(cells);
                    }
                    parts.Add(new MarkdownPart(name, top, left, null, rows));
                    continue;
                }
            }
            catch { warnings.Add($"슬라이드 {slideIndex:00}: 표 '{name}'을 읽지 못했습니다."); }

            bool hasTextFrame = false;
            try { hasTextFrame = (int)shape.HasTextFrame == MsoTrue; } catch { }
            if (hasTextFrame)
            {
                var paragraphs = ReadMarkdownParagraphs(shape);
                if (paragraphs.Count > 0) parts.Add(new MarkdownPart(name, top, left, paragraphs));
                // A text shape never reaches the picture check, even with no paragraphs.
                continue;
            }

            bool isVisualObject = shapeType == MsoLinkedPicture || shapeType == MsoPicture;
            try { isVisualObject |= (int)shape.HasChart == MsoTrue; } catch { }
            if (isVisualObject)
            {
                warnings.Add($"슬라이드 {slideIndex:00}: '{name}'의 시각 요소는 슬라이드 미리보기 PNG에 보존했습니다.");
            }
        }
    }
}
