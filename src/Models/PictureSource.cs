/*
 * Bundles an image's raw bytes, origin text, optional file path, info and frame box; record
 * equality compares the byte array by reference.
 */
namespace ValdeVo.Models
{
    public record PictureSource(
        byte[] Bytes,
        string Origin,
        string? SourcePath,
        PictureInfo Info,
        BoxF Frame);
}
