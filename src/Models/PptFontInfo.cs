/*
 * Holds one shape's font use on a slide, with derived display strings for a font label and an
 * allowed-or-warning mark.
 */
namespace ValdeVo.Models;

public record PptFontInfo(
    int SlideIndex,
    string ShapeName,
    string TextPreview,
    string FontName,
    float FontSize,
    bool IsBold,
    bool IsAllowed)
{
    /// <summary>
    /// Arial, 12, bold gives "Arial 12pt B".
    /// </summary>
    public string FontDisplay => $"{FontName} {FontSize}pt{(IsBold ? " B" : "")}";
    public string AllowedIcon => IsAllowed ? "✅" : "⚠\uFE0F";

    /// <summary>글꼴 이름과 도형 이름만 아는 항목(ListSlideFonts).</summary>
    public PptFontInfo(string fontName, string shapeName)
        : this(0, shapeName, "", fontName, 0f, false, false) { }
}
