/*
 * Builds the model prompts for writing card copy and for shortening boxes that overflow, and reads
 * the model's replies back. WriterRequest lays out per-box line budgets, an optional template
 * sample, the expected JSON shape and each card's brief. ExternalPrompt puts WriterSystem in front
 * of that request as a single paste-ready prompt. FitRequest sends PowerPoint's measured line
 * breaks so the model can trim one box. ParseDrafts and ParseItems both cut the reply down with
 * ExtractJson, then Clean each item and drop the empty ones.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValdeVo.Agent.Tools;
using ValdeVo.Models;
using ValdeVo.PowerPoint;

namespace ValdeVo.Agent.Cards;

/// <summary>
/// 카드 문안 채우기에 쓰는 모델 지시문과 요청 서식, 그리고 모델 답 읽기.
/// </summary>
public static class CardFillPrompts
{
    /// <summary>
    /// System instruction for the writer; the per-box keys it mentions are defined by
    /// WriterRequest, and ParseDrafts reads them back.
    /// </summary>
    public const string WriterSystem =
        """
        너는 국가 R&D 착수보고 슬라이드의 카드 문안을 쓰는 편집자다.
        각 과제의 원문 요점을 받아 카드에 들어갈 문안을 쓴다.

        규칙
        - 원문 요점에 있는 사실만 쓴다. 숫자·고유명사를 바꾸지 않는다.
        - 개조식 명사형으로 끝낸다("~개발", "~구축", "~부재", "~곤란"). 문장 끝에 마침표를 쓰지 않는다.
        - 상자마다 주어진 줄 예산을 지킨다. 항목 하나의 길이가 한 줄 글자 수를 넘으면 줄을 하나 더 쓰는 것으로 계산한다.
        - 한 단어만 다음 줄로 넘어가지 않게, 항목 길이를 한 줄 글자 수의 배수에 가깝게 맞추거나 한 줄 안에 끝낸다.
        - 제목은 과제명을 그대로 쓰되 "기획", "기획보고서" 같은 문서 종류는 뺀다.
        - 답은 JSON 하나만 쓴다. 설명·머리말·코드블록 표시를 붙이지 않는다.
        """;

    /// <summary>
    /// Asks for a bare JSON array, the shape ParseItems takes first; ParseItems also accepts an
    /// object that wraps an array.
    /// </summary>
    public const string FitSystem =
        """
        너는 슬라이드 상자의 문구 길이를 맞추는 교정자다. 뜻은 유지하고 길이만 맞춘다.
        개조식 명사형을 유지한다. 답은 JSON 배열(문자열 항목들) 하나만 쓴다.
        """;

    /// <summary>문안 요청: 카드들의 원문 요점과 줄 예산과 템플릿 속 카드 예.</summary>
    public static string WriterRequest(
        IReadOnlyList<(CardSpec Card, string Brief)> cards,
        TextBudget title,
        IReadOnlyList<TextBudget> sections,
        CardLayoutSample? sample)
    {
        var builder = new StringBuilder();
        // The title budget is always listed first; each section's Role becomes a JSON key in the
        // output format, so it must match the roles later passed to ParseDrafts or those sections
        // are never read.
        builder.Append("상자별 줄 예산\n");
        builder.Append($"- 제목(title): {title.Lines}줄 이내, 한 줄 약 {title.CharsPerLine}자\n");
        foreach (var budget in sections)
            builder.Append($"- {budget.Describe()} → 키 \"{budget.Role}\"\n");

        // Each sample section goes on one line with its items joined by " / ".
        if (sample is not null)
        {
            builder.Append("\n템플릿 카드 예시(문체·길이 참고, 내용은 쓰지 않는다)\n");
            builder.Append($"- 제목: {sample.Title}\n");
            foreach (var (role, items) in sample.Sections)
                builder.Append($"- {role}: {string.Join(" / ", items)}\n");
        }

        // Output skeleton: fixed number and title keys, then one array key per section budget, in
        // the order of sections.
        builder.Append("\n출력 형식\n{\"cards\": [{\"number\": \"1\", \"title\": \"…\"");
        foreach (var budget in sections)
            builder.Append($", \"{budget.Role}\": [\"항목\", …]");
        builder.Append("}, …]}\n\n카드\n");

        // A blank or whitespace-only brief becomes an instruction to leave the items empty instead
        // of inventing content; any other brief is trimmed.
        foreach (var (card, brief) in cards)
        {
            builder.Append($"\n### 카드 번호 {card.Number} — {card.Title}\n");
            builder.Append(string.IsNullOrWhiteSpace(brief)
                ? "(원문 요점 없음: 과제명만으로 일반적인 내용을 지어내지 말고 항목을 비워 둔다)\n"
                : brief.Trim() + "\n");
        }
        return builder.ToString();
    }

    /// <summary>외부 도우미에 그대로 보내는 한 장짜리 지시: 작성자 지시문에 문안 요청을 이었다.</summary>
    public static string ExternalPrompt(string writerRequest)
        => WriterSystem + "\n\n" + writerRequest +
           "\n\n답은 위 출력 형식의 JSON 하나만 쓴다. 코드블록 표시나 설명을 붙이지 않는다.";

    /// <summary>줄 예산을 넘긴 상자의 문구 고치기 요청. PowerPoint가 실제로 나눈 줄을 함께 보낸다.</summary>
    public static string FitRequest(
        TextBudget budget,
        IReadOnlyList<string> items,
        IReadOnlyList<TextLineInfo> measured)
    {
        var builder = new StringBuilder();
        builder.Append($"상자: {budget.Label}. 한 줄에 약 {budget.CharsPerLine}자가 들어가고, 전체 {budget.Lines}줄 이내여야 한다.\n");
        builder.Append($"지금 {measured.Count}줄이다. PowerPoint가 실제로 나눈 줄:\n");

        // index advances only after a line whose BreakType is Enter, so wrapped continuation lines
        // keep their item's number; lines A (wrapped), B (Enter), C are labelled item 1, item 1,
        // item 2.
        var index = 1;
        foreach (var line in measured)
        {
            builder.Append($"  (항목{index}) {line.Text}\n");
            if (line.BreakType == LineBreakType.Enter) index++;
        }

        // 짧은 꼬리: 두 줄 이상인 항목의 마지막 줄에 1~4글자만 남은 것을 짚어 둔다
        var stubs = LayoutLint.Segments(measured)
            .Where(segment => segment.Count >= 2 && segment[^1].Text.Trim() is { Length: >= 1 and <= 4 })
            .Select(segment => segment[^1].Text.Trim())
            .ToList();
        // Only segments of two or more lines count, and the tail is their trimmed last line of 1
        // to 4 characters.
        if (stubs.Count > 0)
            builder.Append($"마지막 줄에 짧게 남은 꼬리: {string.Join(", ", stubs.Select(word => $"'{word}'"))} — 줄이거나 바꿔 앞줄에 붙인다.\n");

        // Added only when over budget: 5 measured lines against a 3-line budget asks for 2 fewer.
        if (measured.Count > budget.Lines)
            builder.Append($"{measured.Count - budget.Lines}줄을 줄여야 한다. 항목 수와 순서는 그대로 두고 각 항목을 짧게 한다.\n");

        // The current items are serialized with the same ToolArgs.Json options, so the model sees
        // them in the array shape it must answer in.
        builder.Append("현재 항목(JSON): ").Append(JsonSerializer.Serialize(items, ToolArgs.Json)).Append('\n');
        builder.Append("고친 항목을 JSON 배열로만 답한다.");
        return builder.ToString();
    }

    /// <summary>모델 답에서 JSON 부분만 꺼낸다. 생각 접음표와 앞뒤 군말을 털어 낸다.</summary>
    public static string ExtractJson(string text)
    {
        // The lazy, Singleline pattern removes each think block separately, even across newlines.
        // The slice then runs from the first '{' or '[' to the last matching closer, so 'Sure:
        // {"a":[1]} done' gives '{"a":[1]}'. Brackets are not balanced; a missing opener or a
        // closer before it throws FormatException.
        text = Regex.Replace(text, @"<think>.*?</think>", "", RegexOptions.Singleline).Trim();
        var start = text.IndexOfAny(['{', '[']);
        if (start < 0) throw new FormatException("JSON을 찾지 못했습니다.");
        var close = text[start] == '{' ? '}' : ']';
        var end = text.LastIndexOf(close);
        if (end <= start) throw new FormatException("JSON이 닫히지 않았습니다.");
        return text[start..(end + 1)];
    }

    public static IReadOnlyList<CardDraft> ParseDrafts(string text, IReadOnlyList<string> roles)
    {
        // The root may be a bare card array or an object holding "cards"; anything else throws
        // FormatException.
        using var document = JsonDocument.Parse(ExtractJson(text));
        var root = document.RootElement;
        var cards = root.ValueKind == JsonValueKind.Array
            ? root
            : root.TryGetProperty("cards", out var wrapped) && wrapped.ValueKind == JsonValueKind.Array
                ? wrapped
                : throw new FormatException("답에 \"cards\" 배열이 없습니다.");

        var drafts = new List<CardDraft>();
        foreach (var card in cards.EnumerateArray())
        {
            var sections = new Dictionary<string, IReadOnlyList<string>>();
            // Only the given roles are read; a missing role leaves no entry. Array elements that
            // are not strings keep their raw JSON text, and empty ones are dropped. A single
            // non-array value becomes a one-item list, kept even if it cleans to empty.
            foreach (var role in roles)
            {
                if (card.TryGetProperty(role, out var value))
                    sections[role] = value.ValueKind == JsonValueKind.Array
                        ? value.EnumerateArray()
                            .Select(element => element.ValueKind == JsonValueKind.String
                                ? element.GetString() ?? "" : element.GetRawText())
                            .Select(Clean)
                            .Where(item => item.Length > 0)
                            .ToList()
                        : [Clean(value.GetString() ?? "")];
            }

            // Missing properties read as ""; non-strings give raw text, so a number 1 gives "1".
            string Str(string name)
            {
                if (!card.TryGetProperty(name, out var value)) return "";
                return value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();
            }

            drafts.Add(new CardDraft(Str("number").Trim(), Clean(Str("title")), sections));
        }
        return drafts;
    }

    /// <summary>고치기 요청의 답: 항목 배열. 객체로 감싸 왔으면 첫 배열 속성을 쓴다.</summary>
    public static IReadOnlyList<string> ParseItems(string text)
    {
        using var document = JsonDocument.Parse(ExtractJson(text));
        var root = document.RootElement;

        // When the root is an object, the first array-valued property in document order is used;
        // with none, the check below throws.
        if (root.ValueKind == JsonValueKind.Object)
            foreach (var property in root.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.Array)
                {
                    root = property.Value;
                    break;
                }

        if (root.ValueKind != JsonValueKind.Array)
            throw new FormatException("항목 배열이 아닙니다.");

        // Clean removes one leading bullet or "1." / "2)" marker and trailing periods; "1.5배"
        // keeps its number because of the digit lookahead.
        return root.EnumerateArray()
            .Select(e => Clean(e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.GetRawText()))
            .Where(item => item.Length > 0)
            .ToList();
    }

    /// <summary>원본 제목에서 끝의 괄호 부분과 보고서 종류 꼬리를 뺀다.</summary>
    public static string CleanTitle(string title)
    {
        // Example: "스마트 공장 기획보고서 (안)" loses " (안)" to the first pattern and " 기획보고서" to the
        // second, leaving "스마트 공장"; only one trailing bracket group is removed.
        var result = title.Trim();
        // 끝에 붙은 괄호 부분을 뺀다
        result = Regex.Replace(result, @"\s*[\(\[（][^\)\]）]*[\)\]）]\s*$", "");
        // 끝에 붙은 보고서 종류(기획·최종보고서·연구개발계획서)를 뺀다
        result = Regex.Replace(result, @"\s*(?:기획\s*(?:최종\s*)?(?:보고서)?|최종\s*보고서|연구개발계획서)\s*$", "").Trim();
        return result;
    }

    /// <summary>가운데에 가장 가까운 공백을 줄 바꿈(세로 탭)으로 바꿔 두 줄로 가른다. 가를 공백이 없으면 null.</summary>
    public static string? BalancedBreak(string text)
    {
        // Picks the space nearest text.Length / 2, and a tie keeps the earlier one because the
        // comparison is strict. For "ab cd ef" (middle 4, spaces at 2 and 5) it gives "ab cd\vef".
        // A lone space at index 0 also yields null.
        var middle = text.Length / 2;
        var best = -1;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != ' ') continue;
            if (best < 0 || Math.Abs(i - middle) < Math.Abs(best - middle)) best = i;
        }
        return best > 0 ? text[..best] + '\v' + text[(best + 1)..] : null;
    }

    /// <summary>항목 머리표와 끝 마침표를 뺀다.</summary>
    public static string Clean(string item)
        => Regex.Replace(item.Trim(), @"^(?:[-•·▪◦*]|\d+[.)](?!\d))\s*", "").TrimEnd('.', '。').Trim();
}
