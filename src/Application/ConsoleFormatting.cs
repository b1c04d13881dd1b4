/*
 * Turns agent tool calls and their result text into short one-line labels for a chat console, and
 * shortens file names and folder paths for display. Describe parses the argument JSON once, then
 * its local helpers read fields from that parsed copy to build a detail string for each known tool
 * name. JoinParts drops empty pieces so missing fields leave no stray separators, and Clip is the
 * shared length limit used by most helpers. ResultLine reduces a result body to one line, and
 * MiddleEllipsis fits a name to a width measured by the caller.
 */
using System.Text.Json;

namespace ValdeVo.Application;

/// <summary>
/// 도구 호출과 결과를 대화창 콘솔에 보일 "한 줄짜리 작업 설명"으로 옮깁니다.
///
/// 이 부품은 표시에만 쓰는 것이라 실제로 부른 도구와 인자에는 손대지
/// 않습니다. 여러 조각은 " · " 구분자로 잇습니다.
/// </summary>
public static class ConsoleFormatting
{
    /// <summary>
    /// 실행한 도구를 사람 말로 옮깁니다. 아는 도구가 아니면 이름을 그대로
    /// 보입니다.
    /// </summary>
    public static ToolLine Describe(string tool, string argumentsJson)
    {
        JsonElement args;
        try
        {
            // Null, empty or whitespace arguments are parsed as an empty object, so only malformed
            // JSON reaches the catch.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            // Clone is needed because the document is disposed when this scope ends, and its root
            // element could not be read after that.
            args = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // A default element has kind Undefined, so every Text call returns "" and every Count
            // returns 0, and the tool still gets its label with an empty detail.
            args = default;
        }

        string Text(string name)
        {
            if (args.ValueKind != JsonValueKind.Object
                || !args.TryGetProperty(name, out var value))
            {
                return "";
            }

            // Non-string values use their raw JSON text, so a slide given as the number 3 or the
            // string "3" both come out as "3".
            return value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();
        }

        int Count(string name)
        {
            return args.ValueKind == JsonValueKind.Object
                && args.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Array
                ? value.GetArrayLength()
                : 0;
        }

        // For example, slide 3 gives "3쪽", and a missing slide gives "".
        string Page(string name) => Text(name) is { Length: > 0 } page ? $"{page}쪽" : "";

        string Range(string fromName, string toName)
        {
            var from = Text(fromName);
            var to = Text(toName);
            // For example, pages 2 and 5 give "2–5쪽", while a missing or equal end page falls back
            // to "2쪽". An empty start with an end of 5 gives "–5쪽".
            return to is { Length: > 0 } && to != from ? $"{from}–{to}쪽" : Page(fromName);
        }

        // The leading space lets the shape name follow a page directly, so "3쪽" plus shape
        // "a/Title" gives "3쪽 Title".
        string Shape() => Text("shape") is { Length: > 0 } shape ? " " + ShortShape(shape) : "";

        // Unknown tools show their raw name with no detail. Only "finish" is marked Hidden.
        return tool switch
        {
            "list_slides" => new ToolLine("슬라이드 목록 보기", ""),
            "list_shapes" => new ToolLine("도형 살펴보기", Page("slide")),
            "read_text" => new ToolLine("글 읽기", Page("slide") + Shape()),
            "line_breaks" => new ToolLine("줄 측정", Page("slide") + Shape()),
            "duplicate_slide" => new ToolLine("쪽 복제", $"{Text("source")}쪽 → {Text("after")}쪽 뒤"),
            "new_blank_slide" => new ToolLine("빈 쪽 만들기", JoinParts($"{Text("source")}쪽 양식", $"{Text("after")}쪽 뒤")),
            "set_paragraphs" => new ToolLine("문단 바꾸기", Page("slide") + Shape()),
            "set_texts" => new ToolLine("상자 채우기", JoinParts(Page("slide"), Count("items") > 0 ? $"{Count("items")}개" : "")),
            "replace_text" => new ToolLine("글 바꾸기", JoinParts(Page("slide"), $"'{Clip(Text("find"), 16)}' → '{Clip(Text("replace"), 16)}'")),
            "rename_shape" => new ToolLine("이름 붙이기", Page("slide")),
            "rename_shapes" => new ToolLine("이름 붙이기", Page("slide")),
            "set_geometry" => new ToolLine("위치·크기 맞추기", Page("slide") + Shape()),
            "delete_shape" => new ToolLine("도형 지우기", Page("slide") + Shape()),
            "add_text_shape" => new ToolLine("도형 추가", JoinParts(Page("slide"), Clip(Text("text"), 20))),
            "add_line" => new ToolLine("선 긋기", Page("slide")),
            "add_table" => new ToolLine("표 만들기", JoinParts(Page("slide"), Count("rows") > 0 ? $"{Count("rows")}행" : "")),
            "group_shapes" => new ToolLine("도형 묶기", JoinParts(Page("slide"), Count("shapes") > 0 ? $"{Count("shapes")}개" : "")),
            "ungroup_shape" => new ToolLine("그룹 풀기", Page("slide") + Shape()),
            "clear_slide" => new ToolLine("쪽 비우기", Page("slide")),
            "draw_schedule" => new ToolLine(
                "일정표 그리기",
                JoinParts(StyleName(Text("style")), Text("slide") is { Length: > 0 } ? Page("slide") : (Text("after") is { Length: > 0 } ? Text("after") + "쪽 뒤" : ""))),
            "remove_blank_lines" => new ToolLine("빈 줄 정리", Range("from_slide", "to_slide")),
            "set_text_color" => new ToolLine("글자색 바꾸기", Page("slide") + Shape()),
            "set_text_format" => new ToolLine("글자 서식 바꾸기", Page("slide") + Shape()),
            "lint_slide" => new ToolLine("레이아웃 검사", Page("slide")),
            "render_slide" => new ToolLine("화면으로 확인", Page("slide")),
            "fill_cards" => new ToolLine("카드 만들기", ""),
            "brief_source" => new ToolLine("원문 요점 정리", Text("document")),
            "source_outline" => new ToolLine("원문 목차 보기", Text("document")),
            "search_source" => new ToolLine("원문 검색", $"'{Clip(Text("query"), 24)}'"),
            "read_source" => new ToolLine("원문 읽기", JoinParts(Text("document"), Range("from_page", "to_page"))),
            "finish" => new ToolLine("마무리", "", Hidden: true),
            _ => new ToolLine(tool, ""),
        };
    }

    /// <summary>
    /// 결과 본문에서 처음 나오는 비어 있지 않은 줄을 뽑고, 앞의 "오류:"를 떼며,
    /// 긴 줄은 괄호 앞에서 자른 뒤 길이를 맞춥니다.
    /// </summary>
    public static string ResultLine(string text, bool isError, int max = 90)
    {
        // Trim also removes a trailing '\r' from CRLF text. If no line has content, the fallback
        // is "실패" for errors and "완료" otherwise.
        var line = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? (isError ? "실패" : "완료");
        if (line.StartsWith("오류:", StringComparison.Ordinal))
        {
            // The "오류:" prefix is three characters long, so [3..] removes exactly that prefix.
            line = line[3..].Trim();
        }

        if (line.Length > 40)
        {
            var cut = line.IndexOf(" (", StringComparison.Ordinal);
            // Only lines longer than 40 characters are cut, and only when " (" comes after index
            // 8, so a short head is never reduced to almost nothing. For example, a 50-character
            // line with " (" at index 20 keeps its first 20 characters.
            if (cut > 8)
            {
                line = line[..cut];
            }
        }

        return Clip(line, max);
    }

    /// <summary>
    /// 도형 주소(@0/0/1)는 앱 내부 키라서 "도형"으로 보이고, 그 밖에는 마지막 조각을 보입니다.
    /// </summary>
    public static string ShortShape(string address)
    {
        // For example, "@0/0/1" gives "도형", and "a/b/Title" gives "Title", clipped to 18
        // characters.
        return address.StartsWith('@') ? "도형" : Clip(address[(address.Contains('/') ? address.LastIndexOf('/') + 1 : 0)..], 18);
    }

    /// <summary>일정표가 실제로 쓰는 모양의 이름입니다. 알 수 없으면 그대로 둡니다.</summary>
    private static string StyleName(string style)
    {
        // An empty style maps to the table form, so draw_schedule without a style still shows
        // "표형".
        return style switch
        {
            "gantt" => "간트형",
            "in_bar" or "inbar" => "막대 안 이름형",
            "" or "table" => "표형",
            _ => style,
        };
    }

    public static string Clip(string text, int max)
    {
        // The result never exceeds max when max is at least 1, because max-1 characters plus the
        // ellipsis fit the limit. For example, Clip("abcdef", 4) gives "abc…". A max of 0 or less
        // gives "…" alone.
        return text.Length <= max ? text : text[..Math.Max(0, max - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// 파일 이름을 글자 수가 아니라 폭으로 잘라 가운데를 줄이고 확장자는 남깁니다.
    /// 폭은 호출자가 넘긴 <paramref name="measure"/>로 잽니다.
    /// </summary>
    public static string MiddleEllipsis(string text, double maxWidth, Func<string, double> measure)
    {
        // A zero or negative width returns "" without calling measure.
        if (maxWidth <= 0)
        {
            return "";
        }

        if (measure(text) <= maxWidth)
        {
            return text;
        }

        // The extension includes its dot and is empty when there is none, in which case name is
        // the whole text.
        var extension = Path.GetExtension(text);
        var name = text[..^extension.Length];

        // 남길 글자 가운데 앞쪽에 5분의 3가량을 두고 나머지를 뒤쪽에 둡니다.
        string? Ellipsized(int budget)
        {
            // For example, a budget of 10 keeps 6 characters in front and 4 at the end, and a
            // budget of 0 keeps none. The budget never exceeds name.Length, so the two kept ends
            // never overlap.
            var fromStart = (budget + 1) * 3 / 5;
            var fromEnd = budget - fromStart;
            if (fromEnd < 0 || fromStart > name.Length)
            {
                return null;
            }

            return name[..fromStart] + "…" + name[^fromEnd..] + extension;
        }

        // 이진 탐색으로 폭에 들어가는 가장 긴 결과를 고릅니다.
        var low = 0;
        var high = name.Length;
        // This is the result when even budget 0 does not fit, so the returned text can still be
        // wider than maxWidth.
        var fit = "…" + extension;

        // Relies on the width growing with the budget. Each step calls measure once, so the work
        // is about log2 of the name length.
        while (low <= high)
        {
            var mid = (low + high) / 2;
            var candidate = Ellipsized(mid);
            if (candidate is not null && measure(candidate) <= maxWidth)
            {
                fit = candidate;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return fit;
    }

    /// <summary>
    /// 폴더를 루트까지 그대로 두면 글자수만 차지해 정작 끝 조각(파일 이름에
    /// 가까운 쪽)이 잘려 나갑니다. 끝 조각들만 남기고 앞을 "…"으로 줄입니다.
    /// </summary>
    public static string ShortenFolder(string? folder, int lastParts = 1, int partMax = 16)
    {
        if (string.IsNullOrEmpty(folder))
        {
            return "";
        }

        // Trailing separators are trimmed, both slash kinds split the path, and the empty segments
        // left by doubled or leading separators are dropped.
        var parts = folder.TrimEnd('\\', '/')
            .Split(['\\', '/'])
            .Where(p => p.Length > 0)
            .ToList();
        var kept = parts.TakeLast(lastParts).Select(p => Clip(p, partMax));
        // For example, "C:\Work\Decks\Q1" with lastParts 1 gives "…\Q1\". With lastParts 3 there
        // is no leading "…", and the result is "Work\Decks\Q1\".
        return (parts.Count > lastParts ? "…\\" : "") + string.Join("\\", kept) + "\\";
    }

    /// <summary>
    /// For example, ("3쪽", "") gives "3쪽", and ("3쪽", "2개") gives "3쪽 · 2개".
    /// </summary>
    internal static string JoinParts(params string[] parts) => string.Join(" · ", parts.Where(p => p.Length > 0));
}
