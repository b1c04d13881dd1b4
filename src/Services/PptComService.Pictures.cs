/*
 * Recrops a picture shape on one slide and reports its final placement. The shape is found by
 * address, its full image size and current crop are read, and PictureFitter computes a new box and
 * crop. These are applied with aspect locking switched off, and the shape is returned with a
 * stable address built from its name, same-name count and id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeVo.Models;

namespace ValdeVo.Services
{
    public partial class PptComService
    {
        public PlacedPicture SetPictureCrop(string presentationPath, int slideIndex, string address,
            PictureCropRequest request) =>
            OnSlide(presentationPath, slideIndex, true, slide =>
            {
                var shape = RequireShape(slide, slideIndex, address);
                // A null from ReadPictureInfo means the shape is not a picture, so the call fails.
                PictureInfo info = ReadPictureInfo(shape)
                    ?? throw new InvalidOperationException($"「{address}」는 그림이 아닙니다.");

                var (box, crop) = PictureFitter.Recrop(
                    new BoxF((float)shape.Left, (float)shape.Top, (float)shape.Width, (float)shape.Height),
                    info.FullWidth, info.FullHeight, info.Crop, request);

                // If the lock state cannot be read, the lock is restored as on.
                int lockWas = MsoTrue;
                try { lockWas = (int)shape.LockAspectRatio; } catch { }
                // Unlocked so ApplyCrop can set width and height independently without one
                // rescaling the other.
                shape.LockAspectRatio = MsoFalse;

                ApplyCrop(shape, box, crop);

                shape.LockAspectRatio = lockWas;
                RecordPlaced(shape);

                string name = (string)shape.Name;
                int id = (int)shape.Id;
                List<(dynamic, IReadOnlyList<string>)> flat = FlattenShapesWithPath(slide.Shapes);
                // Counts every shape in the flattened slide shapes with this name.
                int rank = flat.Count(s => (string)s.Item1.Name == name);

                PictureInfo placedInfo = ReadPictureInfo(shape);
                string stableAddress = ShapeAddress.FormatStable(name, rank, id);

                // If the crop cannot be read back, the computed crop is reported.
                return new PlacedPicture(
                    Name: name, Address: stableAddress,
                    Left: (float)shape.Left, Top: (float)shape.Top,
                    Width: (float)shape.Width, Height: (float)shape.Height,
                    Crop: placedInfo?.Crop ?? crop);
            }, nameof(SetPictureCrop));
    }
}
