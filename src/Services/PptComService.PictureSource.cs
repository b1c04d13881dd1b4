/*
 * Finds the image bytes behind a picture on a slide by trying three sources in order: the shape's
 * recorded source file, the picture stored in the saved presentation, then a PNG exported to a
 * temporary file. The first two are used only when their pixel size passes MatchesRatio against
 * the shape's full aspect ratio. Each result carries a source label, the shape info and its frame.
 */
using System.IO;
using ValdeVo.Models;
namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public PictureSource GetPictureSource(string presentationPath, int slideIndex, string address)
    {
        var (info, frame, slideId, shapeId) = OnSlide<(PictureInfo, BoxF, int, int)>(presentationPath, slideIndex, false, slide =>
            ReadPictureShape(slide, slideIndex, address));
        // For example, a 1600 by 900 full size gives a ratio of about 1.78.
        var ratio = info.FullWidth / info.FullHeight;
        bool FitsRatio((int Width, int Height)? imageSize) => MatchesRatio(imageSize, ratio);
        // Relative or missing paths skip straight to the stored picture.
        if (info.SourcePath is { } sourcePath && Path.IsPathFullyQualified(sourcePath) && File.Exists(sourcePath))
        {
            var bytes = File.ReadAllBytes(sourcePath);
            using var stream = new MemoryStream(bytes);
            if (FitsRatio(PptxPictureReader.ReadImageSize(stream)))
            {
                return new(bytes, "원본 파일", sourcePath, info, frame);
            }
        }

        // A slide id of zero or less skips the stored-picture lookup.
        if (slideId > 0)
        {
            var bytes = PptxPictureReader.ReadImageBytes(presentationPath, slideId, shapeId);
            if (bytes is { })
            {
                using var stream = new MemoryStream(bytes);
                if (FitsRatio(PptxPictureReader.ReadImageSize(stream)))
                {
                    return new(bytes, "저장된 문서의 그림", info.SourcePath, info, frame);
                }
            }
        }

        // A new GUID per call keeps concurrent exports from sharing a file.
        var png = Path.Combine(Path.GetTempPath(), $"valdevo-picture-{Guid.NewGuid():N}.png");
        try
        {
            OnSlide<bool>(presentationPath, slideIndex, false, slide => ExportUncroppedPicture(slide, slideIndex, address, info, png));
            return new(File.ReadAllBytes(png), "PowerPoint에서 뽑은 그림", info.SourcePath, info, frame);
        }
        finally
        {
            // A failed delete is ignored so it cannot replace the returned result or an earlier
            // exception.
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
