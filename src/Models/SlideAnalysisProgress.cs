using System.Collections.Generic;
namespace ValdeVo.Models;
/// <summary>
/// 슬라이드 분석 진행 이벤트
/// </summary>
public record SlideAnalysisProgress(
    AnalysisProgressKind Kind,
    int SlideIndex,
    int TotalSlides,
    SlideListItem? Slide = null,
    IReadOnlyList<PptSlideInfo>? ShapeBatch = null,
    IReadOnlyList<PptFontInfo>? FontBatch = null);
