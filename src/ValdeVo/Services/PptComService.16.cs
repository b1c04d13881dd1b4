using System.IO;
using ValdeVo.Models;
namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public PictureSource GetPictureSource(string presentationPath, int slideIndex, string address)
    {
        var (info, frame, pictureIndex, attachment) = OnSlide(presentationPath, slideIndex, false, _ =>
        {
            var shape = RequireShape(GetSlide(presentationPath, slideIndex).Shapes[address]);
            var picture = (IPptPicture)shape;
            var size = new IPptPicture.LibWrap(picture).Size;
            var image = new IPptPicture.LibWrap(picture).Image;
            return (new PictureInfo(picture.Name, size.Width, size.Height, image.Width, image.Height, picture.AlternativeText, picture.Title, picture.FileName, picture.LinkFormat.SourceFullName), BoxF.FromRect(shape.Left, shape.Top, shape.Width, shape.Height), image.EmbeddedIndex, image.EmbeddedId);
        });
        var ratio = info.FullWidth / info.FullHeight;
        bool rat(System.Drawing.Size? imageSize) =>
            imageSize is { } s && s.Height > 0 && Math.Abs((double)s.Width / s.Height - ratio) < 0.01;
        if (info.SourcePath is { } sourcePath && Path.IsPathFullyQualified(sourcePath) && File.Exists(sourcePath))
        {
            var bytes = File.ReadAllBytes(sourcePath);
            using var stream = new MemoryStream(bytes);
            if (rat(PptxPictureReader.ReadImageSize(stream)))
            {
                return new(bytes, "원본 파일", sourcePath, info, frame);
            }
        }

        if (pictureIndex > 0)
        {
            var bytes = PptxPictureReader.ReadImageBytes(presentationPath, pictureIndex, attachment);
            if (bytes is { })
            {
                using var stream = new MemoryStream(bytes);
                if (rat(PptxPictureReader.ReadImageSize(stream)))
                {
                    return new(bytes, "저장된 문서의 그림", info.SourcePath, info, frame);
                }
            }
        }

        var png = Path.Combine(Path.GetTempPath(), $"valdevo-picture-{Guid.NewGuid():N}.png");
        try
        {
            OnSlide(presentationPath, slideIndex, false, _ => { RequireShape(GetSlide(presentationPath, slideIndex).Shapes[address]).Export(png, StealthShapeA((IPptPicture)RequireShape(GetSlide(presentationPath, slideIndex).Shapes[address]))); return true; });
            return new(File.ReadAllBytes(png), "PowerPoint에서 뽑은 그림", info.SourcePath, info, frame);
        }
        finally
        {
            try
            {
                File.Delete(png);
            }
            catch
            {
            }
        }
    }
}
