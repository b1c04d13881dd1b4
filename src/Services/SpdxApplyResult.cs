/*
 * Immutable records for the outcome of an apply step: a success flag, a message, per-shape text
 * changes, violation messages, overflow entries, and a slide snapshot of shape texts.
 */
namespace ValdeVo.Services;

public record SpdxApplyResult(
    bool Ok,
    string Message,
    List<SpdxChange> Changes,
    List<string> Violations,
    List<OverflowEntry> OverflowEntries
);

public record SpdxChange(string ShapeName, string OriginalText, string NewText);

public record OverflowEntry(int Id, string ShapeName, int MaxHW, int ActualHW, string Text);

public record SlideSnapshot(int SlideIndex,
    Dictionary<string, string> ShapeTexts,
    DateTime CreatedAt);
