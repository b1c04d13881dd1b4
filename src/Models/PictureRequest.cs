/*
 * Asks for an image file to be placed in a left, top, width and height box, fitted with Cover
 * unless another fit is given, with optional crop and name.
 */
namespace ValdeVo.Models
{
    public record PictureRequest(
        string ImagePath,
        float Left,
        float Top,
        float Width,
        float Height,
        PictureFit Fit = PictureFit.Cover,
        CropFractions? Crop = null,
        string? Name = null)
    {
        /// <summary>
        /// Init-only extras set through initializer syntax; when omitted they stay null or false,
        /// and Z keeps its enum's zero value.
        /// </summary>
        public FocusPoint? Focus { get; init; }
        public float? Zoom { get; init; }
        public PictureZ Z { get; init; }
        public PictureBorder? Border { get; init; }
        public bool Shadow { get; init; }
        public string? Credit { get; init; }
        public string? License { get; init; }
        public string? RecordedSource { get; init; }
    }
}
