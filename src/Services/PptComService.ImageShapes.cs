using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdeVo.Services;

/// <summary>
/// PowerPoint COM automation via late binding (no compile-time reference).
///
/// COM (Component Object Model) is Microsoft's binary interface standard that allows
/// applications to expose their object models to external programs. PowerPoint ships
/// a COM server with the full object hierarchy: Application → Presentation → Slides → Shapes.
///
/// We use late binding (dynamic) because:
///   - No Microsoft.Office.Interop.PowerPoint NuGet dependency required
///   - The exact PowerPoint version installed doesn't need to match a fixed interop DLL
///   - PowerPoint's object model is stable across 2010–365
///
/// Key operations used:
///   Open + WithWindow=false — renders off-screen without creating a visible window
///   Extracts shape geometry — position, z-order, and type for each image shape
/// </summary>
public partial class PptComService : IPptComService
{
    // MsoShapeType constants from the Office object model
    // https://learn.microsoft.com/en-us/office/vba/api/office.msoshapetype
    private const int MsoPicture     = 13; // image embedded in the presentation
    private const int MsoLinkedPicture = 11; // image linked from another file

    /// <summary>
    /// Only top-level shapes whose own Type is 13 or 11 are listed. Pictures inside groups and
    /// every other type are left out. Sizes and positions are rounded to one decimal, so a width of
    /// 123.456 pt is reported as 123.5.
    /// </summary>
    public IReadOnlyList<ImageShapeInfo> GetImageShapes(string presentationPath, int slideIndex)
        => RunOnSta(() =>
        {
            dynamic app = GetOrCreateInstance();

            // Prefer any already-open version of the file (avoids file-lock conflicts when
            // the user has the deck open in the PowerPoint desktop window).
            // Fall back to a hidden off-screen instance if the file isn't already open.
            dynamic? pres = FindOpenPresentation(app, presentationPath);
            // One that was already open is left open. Only a presentation opened here is closed in
            // the finally.
            bool ownedByUs = pres is null;
            // Opened read-only because nothing is written here. The editing methods open with
            // MsoFalse instead.
            if (pres is null)
            {
                // ReadOnly=-1, Untitled=0, WithWindow=0: no visible PowerPoint window is created.
                pres = OpenOwned(app, presentationPath, MsoTrue, MsoFalse, MsoFalse);
            }

            try
            {
                // slideIndex is 1-based, as in the Slides collection.
                dynamic slide = pres.Slides[slideIndex];
                var results = new List<ImageShapeInfo>();

                // Iterate every shape on the slide — includes images, text boxes, SmartArt,
                // grouped objects, etc. We filter to image types below.
                foreach (dynamic shape in slide.Shapes)
                {
                    int type = (int)shape.Type;
                    if (type == MsoPicture || type == MsoLinkedPicture)
                    {
                        results.Add(new ImageShapeInfo(
                            Name:    (string)shape.Name,
                            // Z-order position: 1 = back, higher numbers = front.
                            ZOrder: (int)shape.ZOrderPosition,
                            // Width and Height are in points (1 pt = 1/72 inch).
                            // A standard 4:3 slide is 720×540 pt; widescreen 16:9 is 960×540 pt.
                            Width:    (float)Math.Round((float)shape.Width,  1),
                            Height:   (float)Math.Round((float)shape.Height, 1),
                            // Left and Top are the top-left corner offset from the slide's origin.
                            // Together with Width and Height they define the shape's bounding box.
                            Left:     (float)Math.Round((float)shape.Left,   1),
                            Top:      (float)Math.Round((float)shape.Top,    1)));
                    }
                }

                return results;
            }
            finally
            {
                // This runs whether the scan succeeds or throws.
                if (ownedByUs) SafeClose(pres);
            }
        }, nameof(GetImageShapes));
}
