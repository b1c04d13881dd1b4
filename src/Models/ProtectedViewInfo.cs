namespace ValdeVo.Models;

/// <summary>
/// 보안 보기(Protected View) 중인 문서 정보
/// </summary>
/// <param name="Name">파일명</param>
/// <param name="Path">원본 파일 경로</param>
public record ProtectedViewInfo(
    string Name,
    string Path);
