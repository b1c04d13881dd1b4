/*
 * Reads a picture shape from a slide through late-bound COM calls and exports an uncropped image
 * of it. ReadPictureShape resolves the shape by address, throws if it is not a picture, and
 * returns its info, frame, slide ID and shape ID. ExportUncroppedPicture works on a duplicate, so
 * the slide's own shape stays unchanged, and deletes it even when export fails.
 */
using System;
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    private (PictureInfo Info, BoxF Frame, int SlideId, int ShapeId) ReadPictureShape(dynamic slide, int slideIndex, string address)
    {
        dynamic shape = RequireShape(slide, slideIndex, address);
        PictureInfo info = ReadPictureInfo(shape) ?? throw new InvalidOperationException("「" + address + "」는 그림이 아닙니다.");

        int slideId = 0;
        // If SlideID cannot be read, slideId stays 0 instead of aborting the read.
        try { slideId = (int)slide.SlideID; } catch { }

        var frame = new BoxF((float)shape.Left, (float)shape.Top, (float)shape.Width, (float)shape.Height);

        return (info, frame, slideId, (int)shape.Id);
    }

    private static bool MatchesRatio((int Width, int Height)? pixelSize, float ratio)
    {
        if (pixelSize.HasValue)
        {
            var size = pixelSize.GetValueOrDefault();
            if (size.Height > 0)
                return Math.Abs((float)size.Width / size.Height / ratio - 1f) < 0.03f;
        }
        return false;
    }

    private bool ExportUncroppedPicture(dynamic slide, int slideIndex, string address, PictureInfo info, string png)
    {
        dynamic shape = RequireShape(slide, slideIndex, address);
        dynamic copy = shape.Duplicate().Item(1);
        try
        {
            // Unlocking the aspect ratio lets ApplyCrop set width and height independently.
            copy.LockAspectRatio = MsoFalse;
            // Scales the longer full side to 900; for example, 1800x1200 becomes 900x600.
            float scale = 900f / Math.Max(info.FullWidth, info.FullHeight);
            ApplyCrop(copy, new BoxF(0f, 0f, info.FullWidth * scale, info.FullHeight * scale), CropFractions.None);
            copy.Export(png, 2);
        }
        finally
        {
            copy.Delete();
        }
        return true;
    }
}
