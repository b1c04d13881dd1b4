using System.Collections.Generic;
using System.Linq;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    /// <summary>
    /// Reapplies the recorded paragraph colours. A theme colour above 0 wins over RGB. Snapshots
    /// are grouped so each shape is resolved once. Shapes that cannot be found, and paragraph
    /// indexes outside 1..count (the text may have changed since the snapshot), are skipped without
    /// error.
    /// </summary>
    public void RestoreParagraphColors(string presentationPath, IReadOnlyList<ValdeVo.Models.ParagraphColorSnapshot> snapshots)
    {
        RunOnSta(() =>
        {
            // An empty list returns before any presentation is looked up or opened.
            if (snapshots.Count == 0)
            {
                return;
            }

            var app = GetOrCreateInstance();
            var presentation = FindOpenPresentation(app, presentationPath);
            var ownsPresentation = presentation is null;
            presentation ??= OpenOwned(app, presentationPath, MsoFalse, MsoFalse, MsoFalse);
            try
            {
                foreach (var byShape in snapshots.GroupBy(snapshot => (snapshot.SlideIndex, snapshot.ShapeName)))
                {
                    var slide = presentation.Slides[byShape.Key.SlideIndex];
                    var frame = ResolveTextFrame(slide, byShape.Key.ShapeName);
                    if (frame is null)
                    {
                        continue;
                    }

                    var textRange = frame.TextRange;
                    var paragraphCount = (int)textRange.Paragraphs.Count;
                    foreach (var snapshot in byShape)
                    {
                        if (snapshot.ParagraphIndex < 1 || snapshot.ParagraphIndex > paragraphCount)
                        {
                            continue;
                        }

                        try
                        {
                            var foreColor = textRange.Paragraphs(snapshot.ParagraphIndex, 1).Font.Fill.ForeColor;
                            if (snapshot.ObjectThemeColor > 0)
                            {
                                foreColor.ObjectThemeColor = snapshot.ObjectThemeColor;
                            }
                            else
                            {
                                foreColor.RGB = snapshot.Rgb;
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                SaveUnlessKept(presentation);
            }
            finally
            {
                if (ownsPresentation)
                {
                    SafeClose(presentation);
                }
            }
        }, "RestoreParagraphColors");
    }
}
