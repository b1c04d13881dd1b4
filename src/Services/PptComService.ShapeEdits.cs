/*
 * Applies single-shape edits (rename, move or resize, delete) to one slide, each through OnSlide
 * with the shape found by RequireShape from its address. RecordPlaced writes a picture's current
 * box and existing crop into a tag.
 */
using ValdeVo.Models;

namespace ValdeVo.Services;

/// <summary>
/// Drives PowerPoint over COM. Placed images are tagged via the shape's Tags
/// with their placed position, size and crop.
/// </summary>
public partial class PptComService : IPptComService
{
    public void RenameShape(string presentationPath, int slideIndex, string address, string newName)
    {
        OnSlide<bool>(presentationPath, slideIndex, true, (dynamic slide) =>
        {
            RequireShape(slide, slideIndex, address).Name = newName;
            return true;
        }, "RenameShape");
    }

    public void SetShapeGeometry(string presentationPath, int slideIndex, string address, ShapeGeometry geometry)
    {
        OnSlide<bool>(presentationPath, slideIndex, true, (dynamic slide) =>
        {
            dynamic shape = RequireShape(slide, slideIndex, address);
            // The position is captured before resizing and written back afterwards, so a null Left
            // or Top keeps that coordinate.
            float left = (float)shape.Left;
            float top = (float)shape.Top;
            // A null Width or Height leaves that dimension alone; for example, only Width = 100
            // changes the width and keeps the height.
            if (geometry.Width is float width)
                shape.Width = width;
            if (geometry.Height is float height)
                shape.Height = height;
            shape.Left = geometry.Left ?? left;
            shape.Top = geometry.Top ?? top;
            return true;
        }, "SetShapeGeometry");
    }

    public void DeleteShape(string presentationPath, int slideIndex, string address)
    {
        OnSlide<bool>(presentationPath, slideIndex, true, (dynamic slide) =>
        {
            RequireShape(slide, slideIndex, address).Delete();
            return true;
        }, "DeleteShape");
    }

    private static void RecordPlaced(dynamic pic)
    {
        try
        {
            // Without existing picture info, the stored crop falls back to CropFractions.None.
            PictureInfo existing = ReadPictureInfo(pic);
            var crop = existing?.Crop ?? CropFractions.None;
            var state = new PlacedState(
                new BoxF((float)pic.Left, (float)pic.Top, (float)pic.Width, (float)pic.Height), crop);
            // Any failure while reading or tagging is swallowed, so the caller continues without
            // the tag.
            pic.Tags.Add(PlacedTag, state.Format());
        }
        catch
        {
        }
    }
}
