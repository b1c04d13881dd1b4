/*
 * Applies a crop to a picture shape through its late-bound crop object, scaling the picture inside
 * the shape and placing the shape on the given box.
 */
using System.Collections.Concurrent;
using ValdeVo.Models;

namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
        private static void ApplyCrop(dynamic pic, BoxF box, CropFractions crop)
        {
            // The fitter turns the box and crop fractions into picture scales and offsets.
            var (widthScale, heightScale, offsetXScale, offsetYScale) = PictureFitter.ToCropObject(box, crop);
            dynamic cropFormat = pic.PictureFormat.Crop;
            cropFormat.PictureWidth = widthScale;
            cropFormat.PictureHeight = heightScale;
            // The shape frame takes the box's size and position directly.
            cropFormat.ShapeWidth = box.Width;
            cropFormat.ShapeHeight = box.Height;
            cropFormat.ShapeLeft = box.Left;
            cropFormat.ShapeTop = box.Top;
            cropFormat.PictureOffsetX = offsetXScale;
            cropFormat.PictureOffsetY = offsetYScale;
        }
    }
}
