/*
 * Immutable record pairing a border color string with a float width.
 */
namespace ValdeVo.Models
{
    public record PictureBorder(string Color, float Width);
}
