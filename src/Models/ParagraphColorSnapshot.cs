namespace ValdeVo.Models;

/// <summary>
/// apply 직후, PPTX 문단 글자색의 적용 직후 상태(쓰기 후) 스냅샷.
/// 색 보정 검증용. 앱 표시에는 쓰지 않는다.
/// </summary>
public record ParagraphColorSnapshot(
    int    SlideIndex,         // 1-based
    string ShapeName,
    int    ParagraphIndex,     // 1-based
    int    Rgb,                // 0x00BBGGRR 또는 -1(색 없음)
    int    ObjectThemeColor);  // -1(미지정) 또는 테마 색 인덱스
