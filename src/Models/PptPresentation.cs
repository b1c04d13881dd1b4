namespace ValdeVo.Models;

/// <summary>
/// PowerPoint 프레젠테이션 파일 정보
/// </summary>
/// <param name="Name">파일명</param>
/// <param name="Path">전체 경로</param>
/// <param name="SlideCount">슬라이드 개수</param>
public record PptPresentation(
    string Name,
    string Path,
    int SlideCount)
{
    /// <summary>슬라이드 개수 표시 문자열</summary>
    public string SlideCountText => $"{SlideCount}장";

    /// <summary>ComboBox 등에서 파일명만 표시하려면 ToString()은 파일명을 반환</summary>
    public override string ToString() => Name;
}
