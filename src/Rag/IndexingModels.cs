/*
 * Immutable records hold one slide's stored text and shape counts, a scored match built from such
 * a slide, and a layout choice that may point at a match.
 */
namespace ValdeVo.Rag;

public sealed record IndexedSlide(string FilePath, int SlideIndex, string FileHash,
    DateTime FileModifiedUtc, string Category, string Title, string Text,
    int ParagraphCount, int TextShapeCount, int ImageCount, int TableCount);

public sealed record TemplateCandidate(string FilePath, int SlideIndex,
    string Category, string Title, string Text, double Score, string Reason);

public sealed record LayoutDecision(LayoutDecisionKind Kind,
    TemplateCandidate? Candidate, double Confidence, string Reason);

public enum LayoutDecisionKind { CurrentDocument, TemplateLibrary, NewLayout }
