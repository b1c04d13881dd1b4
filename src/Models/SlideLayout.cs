/*
 * Immutable records describing slide geometry: the slide size and, for each shape, its box,
 * category, name, rotation and optional per-line text layout.
 */
using System.Collections.Generic;

namespace ValdeVo.Models
{
    public record TextLineLayout(float WidthRatio, int Alignment, bool HasBullet = false, float FontSize = 12f, int BreakType = 0);

    public record ShapeLayoutInfo(float Left, float Top, float Width, float Height, ShapeCategory Category, string Name, IReadOnlyList<TextLineLayout>? TextLines = null, float BoundHeight = 0f, float Rotation = 0f);

    public record SlideLayout(float SlideWidth, float SlideHeight, IReadOnlyList<ShapeLayoutInfo> Shapes);
}
