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
        bool owned = presentation is null;
        if (presentation is null)
        {
            presentation = OpenOwned(app, presentationPath, -1, 0, 0);
        }
        dynamic pres = presentation;
        try
        {
            var result = new List<PptFontInfo>();
            List<(dynamic Shape, IReadOnlyList<string> MenuPath)> pathedShapes =
                FlattenShapesWithPath(pres.Slides[slideIndex].Shapes);
            foreach (var (shape, menuPath) in pathedShapes)
            {
                try
                {
                    string itemName = string.Join("/", menuPath.Append((string)shape.Name));
                    if ((int)shape.HasTable == -1)
                    {
                        dynamic table = shape.Table;
                        for (int r = 1; r <= (int)table.Rows.Count; r++)
                        {
                            for (int c = 1; c <= (int)table.Columns.Count; c++)
                            {
                                try
                                {
                                    CollectFromTextFrame(table.Cell(r, c).Shape.TextFrame2.TextRange, $"{itemName} [R{r}C{c}]", allowed, result);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    else if ((int)shape.HasTextFrame == -1)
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
                SafeClose(pres);
            }
        }
    }
}
