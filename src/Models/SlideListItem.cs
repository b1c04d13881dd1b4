namespace ValdeVo.Models;

/// <summary>
/// 슬라이드 목록 항목 (콤보박스용)
/// IsAll = true면 전체 결과를 보여주는 특수 항목
/// </summary>
public record SlideListItem(
    int SlideIndex,
    string Title,
    int ShapeCount,
    int OverflowCount,
    bool IsAnalyzing = false)
{
    /// <summary>
    /// Index 0 is reserved for the "all" entry. Real slides are numbered from 1, so a slide item
    /// must never carry 0.
    /// </summary>
    public bool IsAll => SlideIndex == 0;
    public string DisplayText => IsAll ? "전체" : string.IsNullOrWhiteSpace(Title) ? $"슬라이드 {SlideIndex}" : $"{SlideIndex}. {Title}";
    public string OverflowBadge => OverflowCount > 0 ? $"⚠ ({OverflowCount})" : "";
    public bool HasOverflow => OverflowCount > 0;

    /// <summary>슬라이드 머리 항목(AnalyzePptAsync): 분석 중인 쪽의 레이아웃 이름·미리보기 그림.</summary>
    public SlideListItem(int slideIndex, string index, string title, string layoutName, string? imagePath)
        : this(slideIndex, title, 0, 0, true)
    {
        LayoutName = layoutName;
        ImagePath = imagePath;
    }

    /// <summary>
    /// These stay null unless the header constructor or an initializer sets them.
    /// </summary>
    public string? LayoutName { get; init; }
    public string? ImagePath { get; init; }
}
