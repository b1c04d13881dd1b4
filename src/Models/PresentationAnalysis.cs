namespace ValdeVo.Models;

/// <summary>
/// 프레젠테이션 분석 결과
/// </summary>
public record PresentationAnalysis(
    IReadOnlyList<SlideListItem> Slides,
    IReadOnlyList<PptSlideInfo> Shapes,
    IReadOnlyList<PptFontInfo> Fonts);
