namespace ValdeVo.Models;

/// <summary>활성 PowerPoint 프레젠테이션 정보</summary>
/// <param name="Name">파일명 (예: 발표자료.pptx)</param>
/// <param name="Path">전체 파일 경로 (예: C:\Documents\발표.pptx)</param>
/// <param name="SlideCount">슬라이드 개수</param>
/// <param name="CurrentSlide">현재 표시 중인 슬라이드 번호 (1부터, null 가능)</param>
public record ActivePresentationInfo(
    string Name,
    string Path,
    int SlideCount,
    int? CurrentSlide);
