namespace ValdeVo.Models;

/// <summary>
/// 자동 축소 결과.
/// 총 고정 수와 상세 목록을 반환한다.
/// </summary>
public record AutoFitResult(int TotalFixed, IReadOnlyList<AutoFitDetail> Details);
