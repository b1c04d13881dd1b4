/*
 * Inserts image files onto one slide through PowerPoint automation, optionally in place of an
 * existing shape, and reports where each picture ended up. Every file is resolved and measured
 * before the slide is opened, and OnSlide then runs the placement with saving on. Each picture is
 * added at natural size, fitted and cropped through PictureFitter and ApplyCrop, named, tagged and
 * styled. Afterwards the new pictures take the replaced shape's stacking slot, the replaced and
 * extra shapes are deleted, explicit front or back requests are applied, and the results are read
 * back with stable addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public IReadOnlyList<ValdeVo.Models.PlacedPicture> PlacePictures(string presentationPath, int slideIndex,
        IReadOnlyList<ValdeVo.Models.PictureRequest> requests,
        string? replaceAddress = null, bool keepReplacedName = false,
        IReadOnlyCollection<string>? deleteAlso = null)
    {
        // Files are checked before any slide work, so a missing file throws without changing the
        // presentation; an IOException while reading the header only leaves the pixel size null.
        var files = requests.Select(r =>
        {
            var full = Path.GetFullPath(r.ImagePath);
            if (!File.Exists(full)) throw new FileNotFoundException("그림 파일이 없습니다: " + full);
            (int, int)? size = null;
            try { using var fs = File.OpenRead(full); size = PptxPictureReader.ReadImageSize(fs); }
            catch (IOException) { }
            return (full, size);
        }).ToList();

        return OnSlide<IReadOnlyList<ValdeVo.Models.PlacedPicture>>(presentationPath, slideIndex, save: true, slide =>
        {
            dynamic? old = replaceAddress != null ? RequireShape(slide, slideIndex, replaceAddress) : null;
            string oldName = old != null ? (string)old.Name : "";
            var extraShapes = new List<object>();
            // The replaced shape is skipped here because it is deleted separately, so listing it
            // in deleteAlso does not delete it twice.
            foreach (var addr in deleteAlso ?? Array.Empty<string>())
                if (addr != replaceAddress)
                    extraShapes.Add(RequireShape(slide, slideIndex, addr));

            // When the replaced shape sits in a group, the group's stacking position is used; if
            // ParentGroup throws, the shape itself is used.
            dynamic? container = old;
            if (old != null) { try { container = old.ParentGroup; } catch { } }

            var created = new List<dynamic>();
            var finalCrops = new List<ValdeVo.Models.CropFractions>();
            for (int i = 0; i < requests.Count; i++)
            {
                var req = requests[i];
                // Width and height of -1 insert the picture at its native size, which gives the
                // natural dimensions read on the next line.
                dynamic pic = slide.Shapes.AddPicture(files[i].full, MsoFalse, MsoTrue, req.Left, req.Top, -1f, -1f);
                created.Add(pic);
                float naturalW = (float)pic.Width, naturalH = (float)pic.Height;   // 원본 픽셀의 1:1 크기
                var (box, crop) = ValdeVo.Models.PictureFitter.Place(req, naturalW, naturalH);
                // The aspect lock is released so ApplyCrop can set width and height independently,
                // then restored.
                pic.LockAspectRatio = MsoFalse;
                ApplyCrop(pic, box, crop);
                pic.LockAspectRatio = MsoTrue;
                // The replaced name is reused only for a single picture with no explicit name and
                // a non-empty old name.
                var name = req.Name ?? (keepReplacedName && requests.Count == 1 && oldName.Length > 0 ? oldName : null);
                if (name != null) pic.Name = name;
                try                                           // 원본 경로 기록 → 재파싱 시 원본 그대로(재인코딩 없이)
                {
                    pic.Tags.Add(SourceTag, req.RecordedSource ?? files[i].full);
                }
                catch { }
                RecordPlaced(pic);
                if (!string.IsNullOrWhiteSpace(req.Credit))
                try { pic.Tags.Add(CreditTag, req.Credit.Trim()); } catch { }
                if (!string.IsNullOrWhiteSpace(req.License))
                try { pic.Tags.Add(LicenseTag, req.License.Trim()); } catch { }

                // The old border and shadow are copied only in a one-to-one replacement that asks
                // for no border or shadow of its own.
                if (old != null && requests.Count == 1 && req.Border == null && !req.Shadow) CopyLook(old, pic);
                if (req.Border is { } border)
                {
                    pic.Line.Visible = MsoTrue;
                    pic.Line.ForeColor.RGB = ValdeVo.Models.OleColor.FromHex(border.Color);
                    pic.Line.Weight = border.Width;
                }
                if (req.Shadow) ApplyShadow(pic);
                finalCrops.Add(crop);
            }

            if (container != null)
            {
                // Picture i is sent backward until it sits at oldZ+1+i: with oldZ 3 and new
                // pictures at 10 and 11, the first moves to 4 and the second to 5.
                int oldZ = (int)container.ZOrderPosition;
                for (int i = 0; i < created.Count; i++)
                {
                    // 새 그림을 교체되는 도형 바로 위 자리까지 뒤로 보낸다(최대 1000회)
                    for (int guard = 0; (int)created[i].ZOrderPosition > oldZ + 1 + i && guard++ < 1000; )
                        created[i].ZOrder(3);   // msoSendBackward
                }
                old.Delete();
            }
            foreach (var shape in extraShapes)
                ((dynamic)shape).Delete();

            // Front or Back requests run after the deletions and override the slot taken from the
            // replaced shape.
            foreach (var (shape, req) in created.Zip(requests))
            {
                if (req.Z == ValdeVo.Models.PictureZ.Front) shape.ZOrder(0);        // msoBringToFront
                else if (req.Z == ValdeVo.Models.PictureZ.Back) shape.ZOrder(1);   // msoSendToBack
            }

            // Names are counted across the flattened shape tree, so duplicate names inside groups
            // are included in the count passed to FormatStable.
            List<(dynamic Shape, IReadOnlyList<string> Path)> flat = FlattenShapesWithPath(slide.Shapes);
            var existing = flat.Select(s => (string)s.Shape.Name).ToList();
            var placed = new List<ValdeVo.Models.PlacedPicture>();
            for (int i = 0; i < created.Count; i++)
            {
                var c = created[i];
                string name = (string)c.Name;
                int id = (int)c.Id;
                // The crop read back from the shape is preferred, and the fitted crop is used when
                // none can be read.
                ValdeVo.Models.PictureInfo? info = ReadPictureInfo(c);
                placed.Add(new ValdeVo.Models.PlacedPicture(name,
                    ValdeVo.Models.ShapeAddress.FormatStable(name, existing.Count(n => n == name), id),
                    (float)c.Left, (float)c.Top, (float)c.Width, (float)c.Height,
                    info?.Crop ?? finalCrops[i],
                    files[i].size?.Item1, files[i].size?.Item2));
            }
            return placed;
        }, "PlacePictures");
    }

    // 교체되는 도형의 테두리와 그림자를 새 그림에 옮긴다.
    private static void CopyLook(dynamic from, dynamic to)
    {
        // Colour and weight are copied only when the old outline is visible, and any failure
        // leaves the new picture's outline unchanged.
        try
        {
            to.Line.Visible = (int)from.Line.Visible;
            if ((int)from.Line.Visible == MsoTrue)
            {
                to.Line.ForeColor.RGB = (int)from.Line.ForeColor.RGB;
                to.Line.Weight = (float)from.Line.Weight;
            }
        }
        catch { }
        try { to.Shadow.Visible = (int)from.Shadow.Visible; } catch { }
    }

    private static void ApplyShadow(dynamic pic)
    {
        // Only visibility is switched on, so the shadow keeps PowerPoint's default look.
        pic.Shadow.Visible = MsoTrue;
    }
}
