/*
 * Defines one image of a multi-image layout, with optional focus and zoom, and a private record
 * holding a shape's old byte count beside new bytes.
 */
using ValdeVo.Models;

namespace ValdeVo.Mcp;

public sealed partial class McpToolCatalog
{
    /// <summary>
    /// 여러 장 배치할 때의 한 장.
    /// </summary>
    public sealed partial record PlanImage
    {
        /// <summary>
        /// Set from the primary constructor parameter of the same name, since a property
        /// initializer cannot read other instance members.
        /// </summary>
        public FocusPoint? Focus { get; init; } = Focus;

        public float? Zoom { get; init; } = Zoom;

        /// <summary>
        /// Lets callers write var (path, crop, focus, zoom) = image.
        /// </summary>
        public void Deconstruct(out string Path, out CropFractions Crop, out FocusPoint? Focus, out float? Zoom)
        {
            Path = this.Path;
            Crop = this.Crop;
            Focus = this.Focus;
            Zoom = this.Zoom;
        }
    }

    private sealed record Compressed(
        int Slide,
        ShapeEntry Entry,
        long OldBytes,
        byte[] Bytes,
        string Ext,
        string Reason,
        PictureSource Source);
}
