using ValdeVo.Models;

namespace ValdeVo.Agent.Cards;

/// <summary>One card: its number, its title, and optionally a document tag that
/// beats title matching when several documents contain similar titles.</summary>
public sealed record CardSpec(string Number, string Title, string? Tag = null,
    string? Document = null);

/// <summary>One slide's worth of cards — normally a single slide; several when the
/// cards get long enough that one slide would drop them.</summary>
public sealed record CardSlideSpec(IReadOnlyList<CardSpec> Cards, string? Title = null);

/// <summary>A complete card job.</summary>
public sealed record CardJob(
    int TemplateSlide,
    int InsertAfter,
    IReadOnlyList<CardSlideSpec> Slides,
    string? Header = null,
    string? Legend = null);

/// <summary>How much text a place on a finished card can hold.</summary>
public sealed record TextBudget(string Role, string Label, int Lines, int CharsPerLine,
    int Paragraphs)
{
    public int TotalChars => Lines * CharsPerLine;

    public static TextBudget Measure(string role, string label,
        IReadOnlyList<TextLineInfo> lines)
    {
        static int Len(TextLineInfo l) => l.Text.Trim().Length;
        var wraps = lines.Where(l => l.BreakType == LineBreakType.AutoWrap).ToList();
        // Auto-wrapped lines run the full width, so the longest one sets the width. With no
        // wrapped lines, the longest line counts but never less than 10, and no lines at all gives
        // 20. Wrapped lines of 18 and 22 chars give 22.
        var charsPerLine = wraps.Count > 0
            ? wraps.Max(Len)
            : (lines.Count > 0 ? Math.Max(lines.Max(Len), 10) : 20);
        // Both counts are floored at 1, so an empty place still gets a usable budget. Paragraphs
        // count the lines that end in a break other than a wrap.
        return new TextBudget(role, label, Math.Max(1, lines.Count), charsPerLine,
            Math.Max(1, lines.Count(l => l.BreakType is LineBreakType.EndOfRun
                or LineBreakType.Enter or LineBreakType.None)));
    }

    /// <summary>Human-readable budget for the prompt/description.</summary>
    public string Describe() => $"{Label}: 전체 {Lines}줄 이내(한 줄 약 {CharsPerLine}자, 템플릿은 항목 {Paragraphs}개)";
}

/// <summary>What the model writes for one card: its number, its title and its
/// named sections.</summary>
public sealed record CardDraft(
    string Number,
    string Title,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Sections);
