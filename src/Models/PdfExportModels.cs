namespace ValdeVo.Models;

/// <summary>
/// PowerPoint → PDF 내보내기 요청.
/// </summary>
/// <param name="PresentationPath">원본 .pptx/.ppt 전체 경로.</param>
/// <param name="OutputPath">대상 PDF 전체 경로.</param>
/// <param name="Slides">포함할 1-base 슬라이드 번호. null/빈값이면 전체.</param>
/// <param name="IncludeHidden">true면 숨김 슬라이드도 포함.</param>
/// <param name="Overwrite">대상 파일이 있을 때 덮어쓸지.</param>
/// <param name="Timeout">응답대기 타임아웃. 미설정 시 엔진 기본값.</param>
public sealed record PdfExportRequest(
    string PresentationPath,
    string OutputPath,
    IReadOnlyList<int>? Slides = null,
    bool IncludeHidden = false,
    bool Overwrite = false,
    TimeSpan? Timeout = null);

/// <summary>PDF 내보내기 결과.</summary>
/// <param name="OutputPath">생성된(또는 덮어쓴) 파일 전체 경로.</param>
/// <param name="Pages">최종 PDF의 페이지 수.</param>
/// <param name="TotalSlides">원본 전체 슬라이드 수.</param>
/// <param name="HiddenSkipped">숨김 때문에 건너뛴 슬라이드 수(IncludeHidden=false 기준, 0일 수 있음).</param>
/// <param name="Bytes">최종 PDF 파일 크기(바이트).</param>
/// <param name="Elapsed">소요 시간.</param>
/// <param name="FromOpenDocument">true면 이미 열린 문서(사용자 창)에서 변환함.</param>
/// <param name="OpenWindows">변환 시점에 같은 파일로 열려 있던 창 개수(0이면 파일 미오픈).</param>
/// <param name="HadUnsavedChanges">변환 직전 미저장 변경이 있어 저장했는지.</param>
/// <param name="StartedPowerPoint">이번 호출로 우리가 새로 띄운 PowerPoint인지.</param>
/// <param name="QuitPowerPoint">호출 후 PowerPoint를 종료했는지.</param>
/// <param name="Note">부가 설명.</param>
public sealed record PdfExportResult(
    string OutputPath,
    int Pages,
    int TotalSlides,
    int HiddenSkipped,
    long Bytes,
    TimeSpan Elapsed,
    bool FromOpenDocument,
    int OpenWindows,
    bool HadUnsavedChanges,
    bool StartedPowerPoint,
    bool QuitPowerPoint,
    string? Note = null);
