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
    public bool IsAll => SlideIndex == 0;
    public string DisplayText => IsAll ? "전체" : string.IsNullOrWhiteSpace(Title) ? $"슬라이드 {SlideIndex}" : $"{SlideIndex}. {Title}";
    public string OverflowBadge => OverflowCount > 0 ? $"⚠ ({OverflowCount})" : "";
    public bool HasOverflow => OverflowCount > 0;
}
