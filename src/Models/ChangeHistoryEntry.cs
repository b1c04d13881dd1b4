namespace ValdeVo.Models;

/// <summary>
/// 작업 이력 항목 — 별도 파일(history.jsonl) 기록.
/// 매 수정 작업(텍스트 변경 적용 / 자동 축소 등)을 1건씩 기록한다.
/// </summary>
public record ChangeHistoryEntry(
    DateTime  Timestamp,
    string    PresentationName,
    string    ChangeType,    // "TextChange" | "AutoFit" | "ImportTextChanges"
    int       SlideIndex,    // 1-based, 단위 작업은 0
    string    ShapeName,     // 단위 작업은 "*", 전체는 ""
    string    OldValue,      // 단위 작업은 "", 전체는 요약 텍스트
    string    NewValue);     // 단위 작업은 "", 전체는 ""
