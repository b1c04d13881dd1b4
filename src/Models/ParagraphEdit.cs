namespace ValdeVo.Models;

/// <summary>
/// 한 문단의 텍스트 수정 명세.
/// Replace는 도형 문단 텍스트를 NewText로 갈아끼우고,
/// Clear는 그 문단을 비우며, Insert는 NewText를 새 문단으로 추가한다.
/// </summary>
public record ParagraphEdit(
    int SlideIndex,
    string ShapeName,
    int ParagraphIndex,
    string NewText,
    ParagraphEditKind Kind = ParagraphEditKind.Replace);
