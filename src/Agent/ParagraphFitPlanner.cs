using ValdeVo.Models;

namespace ValdeVo.Agent;

/// <summary>
/// 고정 칸에 맞추라는 요청에서 문단 교체 계획을 만든다.
/// 문단 텍스트의 줄 표식은 PowerPoint 줄바꿈으로 통일하고, ¶ 기호는 문단 구분으로 해석한다.
/// </summary>
public static class ParagraphFitPlanner
{
    /// <summary>한 문단 글자열에 널린 줄바꿈·줄 표식을 세로 탭(\u000B)으로 통일한다.</summary>
    public static string NormalizeParagraph(string text) => text
        .Replace("\r\n", "\u000B")
        .Replace('\n', '\u000B')
        .Replace('\r', '\u000B')
        .Replace(" ↵ ", "\u000B")
        .Replace('↵', '\u000B');

    /// <summary>¶ 기호를 문단 구분으로 보고 나눈다. 나뉜 조각은 앞뒤 공백을 자른다.</summary>
    public static IReadOnlyList<string> SplitPilcrows(IReadOnlyList<string> paragraphs) =>
        paragraphs.SelectMany(p => p.Contains('¶') ? p.Split('¶').Select(s => s.Trim()) : new[] { p }).ToList();

    /// <summary>
    /// 문단 교체 계획을 만든다. 대상 단락이 현재보다 적으면 남는 단락을 지운다.
    /// 대상이 더 많으면 마지막 단락 뒤에 새로 넣는다.
    /// desired의 한 항목은 단락 하나다.
    /// </summary>
    public static IReadOnlyList<ParagraphEdit> Plan(int slideIndex, string address, int currentCount,
        IReadOnlyList<string> desired)
    {
        if (desired.Count == 0) throw new ArgumentException("문단이 하나 이상 있어야 합니다.", nameof(desired));
        // A shape with no text still holds one paragraph, as CountParagraphs also counts it, so a
        // count of 0 is treated as 1.
        currentCount = Math.Max(currentCount, 1);

        var edits = new List<ParagraphEdit>();
        var shared = Math.Min(currentCount, desired.Count);
        for (var i = 0; i < shared; i++)
            edits.Add(new ParagraphEdit(slideIndex, address, i + 1, NormalizeParagraph(desired[i]), ParagraphEditKind.Replace));
        // Runs only when desired is shorter than the current paragraphs; indices are 1-based.
        for (var i = desired.Count + 1; i <= currentCount; i++)
            edits.Add(new ParagraphEdit(slideIndex, address, i, "", ParagraphEditKind.Delete));
        // Every insert goes after paragraph currentCount, so walking desired backwards leaves the
        // new paragraphs in order. Example: 2 current and 4 desired inserts desired[3], then
        // desired[2], after paragraph 2, ending as 1, 2, desired[2], desired[3].
        for (var i = desired.Count - 1; i >= currentCount; i--)
            edits.Add(new ParagraphEdit(slideIndex, address, currentCount, NormalizeParagraph(desired[i]), ParagraphEditKind.Insert));
        return edits;
    }

    /// <summary>\r로 구분된 문단 수. 빈 텍스트도 문단 하나로 센다.</summary>
    public static int CountParagraphs(string fullText) =>
        fullText.Length == 0 ? 1 : fullText.TrimEnd('\r').Split('\r').Length;
}
