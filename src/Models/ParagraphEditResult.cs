namespace ValdeVo.Models;

/// <summary>
/// apply 직후 PPTX 문단 상태 스냅샷과 실패 사유.
/// Snapshots: 쓰기 직후 문단 색 상태. Failures: 쓰기 실패 또는 찾지 못한 방의 사유.
/// </summary>
public record ParagraphEditResult(
    IReadOnlyList<ParagraphColorSnapshot> Snapshots,
    IReadOnlyList<string> Failures);
