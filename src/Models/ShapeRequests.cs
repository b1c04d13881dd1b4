/*
 * Immutable records carrying values for text formatting, text shapes, lines and table merges, with
 * no behaviour of their own.
 */
namespace ValdeVo.Models
{
    public record TextFormatInfo(
        string FontName,
        float Size,
        float Spacing,
        bool Bold,
        string Color
    );

    /// <summary>
    /// Only the text and the four position and size values are required; omitted arguments fall
    /// back to defaults such as black text at size 10.
    /// </summary>
    public record TextShapeRequest(
        string Text,
        float Left, float Top, float Width, float Height,
        string? Name = null,
        TextShapeKind Kind = TextShapeKind.Rectangle,
        string? FillColor = null,
        string FontName = "",
        float FontSize = 10.0f,
        bool Bold = false,
        string FontColor = "#000000",
        bool AutoWidth = false,
        float? RightEdge = null,
        float Padding = 8.0f,
        TextAlign Align = TextAlign.Left,
        string? LineColor = null,
        float LineWidth = 0.75f);

    /// <summary>
    /// Runs from (X1, Y1) to (X2, Y2); by default a solid black line of width 1 with no arrow
    /// heads.
    /// </summary>
    public record LineRequest(
        float X1, float Y1, float X2, float Y2,
        string Color = "#000000",
        float Width = 1.0f,
        ArrowHeads Arrows = ArrowHeads.None,
        bool Dashed = false,
        string? Name = null);

    /// <summary>
    /// The pairs (Row, Column) and (Row2, Column2) mark the two ends of the merge.
    /// </summary>
    public record TableMerge(int Row, int Column, int Row2, int Column2);
}
