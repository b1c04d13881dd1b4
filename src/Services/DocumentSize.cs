using System.Collections.Generic;

namespace ValdeVo.Services;

/// <summary>
/// 저장 문서 크기 (PowerPoint "파일 크기") 분석 결과.
/// </summary>
public record DocumentSize(
    long FileBytes,
    long MediaBytes,
    int MediaCount,
    IReadOnlyList<DocumentPicture> Pictures);
