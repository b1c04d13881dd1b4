/*
 * Reads picture details from a PowerPoint shape through late-bound COM calls, and checks whether a
 * file carries a download zone marker. ReadPictureInfo accepts picture shapes and placeholders
 * holding a picture, builds the crop fit from the shape's Crop values, and takes a source path
 * from a tag or from picture-like alternative text. Any exception along the way yields null.
 */
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    private static PictureInfo? ReadPictureInfo(dynamic shape)
    {
        try
        {
            var t = (int)shape.Type;
            bool pic = t is MsoLinkedPicture or MsoPicture;
            if (!pic && t == MsoPlaceholder)
            {
                // If reading ContainedType throws, pic stays false and the shape is rejected.
                try { pic = (int)shape.PlaceholderFormat.ContainedType == MsoPicture; } catch { }
            }
            if (!pic) return null;

            dynamic pf = shape.PictureFormat.Crop;
            float pw = (float)pf.PictureWidth, ph = (float)pf.PictureHeight;
            var fit = PictureFitter.FromCropObject(pw, ph, (float)pf.PictureOffsetX, (float)pf.PictureOffsetY,
                (float)pf.ShapeWidth, (float)pf.ShapeHeight);

            string? src = null;
            // If the tag read throws or returns an empty string, src stays null and the
            // alternative-text fallback runs.
            try { var s = (string)shape.Tags[SourceTag]; if (s is { Length: > 0 }) src = s; } catch { }
            if (src == null)
            {
                // Fall back to the shape's AlternativeText, but only when it is a
                // single line shaped like a picture file name.
                try
                {
                    string alt = ((string)shape.AlternativeText).Trim();
                    if ((alt.Length is > 0 and < 260) && alt.IndexOfAny(['\r', '\n']) < 0
                        && Path.GetExtension(alt).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif"
                            or ".bmp" or ".tif" or ".tiff" or ".emf" or ".wmf" or ".svg")
                        src = alt;
                }
                catch { }
            }

            // Empty credit or license tags become null rather than empty strings.
            return new PictureInfo(fit, pw, ph, null, null, src)
            {
                Placed = PlacedState.Parse((string?)shape.Tags[PlacedTag]),
                Credit = (string?)shape.Tags[CreditTag] is { Length: > 0 } credit ? credit : null,
                License = (string?)shape.Tags[LicenseTag] is { Length: > 0 } license ? license : null
            };
        }
        catch
        {
            return null;
        }
    }

    /// True when the file carries the Zone.Identifier stream (Mark of the Web).
    public static bool HasDownloadMark(string path)
    {
        // Appending ":Zone.Identifier" addresses the NTFS alternate data stream, and any exception
        // reports false.
        try { return File.Exists(path + ":Zone.Identifier"); }
        catch { return false; }
    }
}
