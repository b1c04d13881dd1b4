/*
 * Lists the fonts used in the text of one PowerPoint slide through late-bound COM.
 * CollectSlideFonts reuses the presentation if it is already open and otherwise opens it, then
 * walks the slide's shapes, including those inside groups. Table cells are read one at a time, and
 * other shapes are read through their text frame. CollectFromTextFrame adds one record per
 * distinct font, size and bold combination in each item. ListSlideFonts runs this on an STA thread
 * and sets the slide index.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeVo.Models;

namespace ValdeVo.Services;

/// <summary>
/// Автоматизация PowerPoint через COM (IDispatch binding, без interop-сборок).
/// </summary>
public partial class PptComService : IPptComService
{
    private IReadOnlyList<PptFontInfo> CollectSlideFonts(string presentationPath, int slideIndex)
    {
        var allowed = PptRules.Current.AllowedFontsSet;
        dynamic app = GetOrCreateInstance();
        dynamic presentation = FindOpenPresentation(app, presentationPath);
        // The flag is set before opening, so the finally block closes only a presentation this
        // method opened and leaves one that was already open.
        bool owned = presentation is null;
        if (presentation is null)
        {
            presentation = OpenOwned(app, presentationPath, MsoTrue, MsoFalse, MsoFalse);
        }
        try
        {
            var result = new List<PptFontInfo>();
            // Each shape comes with the names of its enclosing groups, which prefix the item name:
            // group "G1" holding "Title" gives "G1/Title".
            List<(dynamic Shape, IReadOnlyList<string> GroupPath)> pathedShapes =
                FlattenShapesWithPath(presentation.Slides[slideIndex].Shapes);
            foreach (var (shape, groupPath) in pathedShapes)
            {
                // An error on one shape skips only that shape.
                try
                {
                    string itemName = string.Join("/", groupPath.Append((string)shape.Name));
                    if ((int)shape.HasTable == MsoTrue)
                    {
                        dynamic table = shape.Table;
                        for (int r = 1; r <= (int)table.Rows.Count; r++)
                        {
                            for (int c = 1; c <= (int)table.Columns.Count; c++)
                            {
                                try
                                {
                                    // COM rows and columns start at 1. A cell that throws is
                                    // skipped, and its name gets a suffix such as "Tbl [R2C3]".
                                    CollectFromTextFrame(table.Cell(r, c).Shape.TextFrame2.TextRange, $"{itemName} [R{r}C{c}]", allowed, result);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    else if ((int)shape.HasTextFrame == MsoTrue)
                    {
                        CollectFromTextFrame(shape.TextFrame2.TextRange, itemName, allowed, result);
                    }
                }
                catch
                {
                }
            }
            return result;
        }
        finally
        {
            if (owned)
            {
                SafeClose(presentation);
            }
        }
    }

    // Шрифты прогонов одного текста: по одной записи на (шрифт, размер, жирность) в фигуре.
    private static void CollectFromTextFrame(dynamic textRange, string shapeName, HashSet<string> allowed, List<PptFontInfo> result)
    {
        int runCount = (int)textRange.Runs.Count;
        for (int i = 1; i <= runCount; i++)
        {
            dynamic run = textRange.Runs(i, 1);
            string text = (string)run.Text;
            // Runs that hold only whitespace add no record.
            if (string.IsNullOrWhiteSpace(text)) continue;
            string fontName = (string)run.Font.Name;
            // Sizes are rounded to one decimal before comparing, so 11.96 and 12.0 count as the
            // same size.
            float fontSize = (float)Math.Round((float)run.Font.Size, 1);
            bool bold = (int)run.Font.Bold == MsoTrue;
            if (result.Exists(f => f.ShapeName == shapeName && f.FontName == fontName && f.FontSize == fontSize && f.IsBold == bold)) continue;
            string preview = text.Trim().Replace('\r', ' ').Replace('\n', ' ');
            // The preview is trimmed, line breaks become spaces, and it is cut to 40 characters.
            // ListSlideFonts replaces the 0 with the real slide index.
            result.Add(new PptFontInfo(0, shapeName, preview[..Math.Min(40, preview.Length)], fontName, fontSize, bold, allowed.Contains(fontName)));
        }
    }

    // IPptComService.ListSlideFonts: полные сведения (размер, жирность, допустимость) из CollectSlideFonts, на STA.
    IReadOnlyList<PptFontInfo> IPptComService.ListSlideFonts(string presentationPath, int slideIndex)
        => RunOnSta(() => CollectSlideFonts(presentationPath, slideIndex).Select(f => f with { SlideIndex = slideIndex }).ToList(), nameof(ListSlideFonts));
}
