/*
 * Immutable record of one shape's font-size auto-fit result per slide.
 */
namespace ValdeVo.Models;

public record AutoFitDetail(int SlideIndex, string ShapeName, float OriginalFontSize, float FinalFontSize, bool WasTrimmed);
