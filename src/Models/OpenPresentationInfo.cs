namespace ValdeVo.Models;

/// <summary>
/// PowerPoint 창의 열린 프레젠테이션 정보
/// </summary>
/// <param name="Name">파일명</param>
/// <param name="Path">전체 경로</param>
/// <param name="SlideCount">슬라이드 개수</param>
/// <param name="IsActive">현재 활성 창에 표시 중인 프레젠테이션인지</param>
/// <param name="IsSaved">저장 여부 (미저장 시 새 문서)</param>
/// <param name="IsReadOnly">읽기 전용 열기 여부</param>
public record OpenPresentationInfo(
    string Name,
    string Path,
    int SlideCount,
    bool IsActive,
    bool IsSaved,
    bool IsReadOnly = false);
