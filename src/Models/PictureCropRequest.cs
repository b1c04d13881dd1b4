/*
 * Optional crop, focus and zoom settings; Reset defaults to off and KeepFrame to on.
 */
namespace ValdeVo.Models
{
    public record PictureCropRequest(
        CropFractions? Crop = null,
        FocusPoint? Focus = null,
        float? Zoom = null,
        bool Reset = false,
        bool KeepFrame = true);
}
