using System;

namespace ValdeVo.Models;

/// <summary>
/// 프레젠테이션 열기 결과
/// </summary>
/// <param name="State">최종 상태</param>
/// <param name="HadDownloadMark">다운로드 마킹 여부</param>
/// <param name="Unblocked">차단 해제 성공 여부</param>
/// <param name="Waited">대기 시간</param>
/// <param name="SlideCount">슬라이드 개수</param>
public record OpenPresentationResult(
    OpenedState State,
    bool HadDownloadMark,
    bool Unblocked,
    TimeSpan Waited,
    int SlideCount = 0);
