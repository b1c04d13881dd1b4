/*
 * Turns a user's slide request into a CardJob. System and Request build the model prompt from a
 * document list and the request, and Parse reads the JSON reply into slides of CardSpec through
 * the shared ExtractJson. SplitToCapacity then splits oversized slides into template-sized pages,
 * which is why System asks for all cards in one slides entry. MissingNumbers reports card numbers
 * the reply dropped, and Describe gives a one-line summary. Str is the common reader for optional
 * string properties.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValdeVo.Agent.Cards;

/// <summary>
/// 사용자 요청에서 "카드 템플릿 채우기" 작업 사양을 뽑는 모델 지시문과 답 읽기.
/// </summary>
public static class CardJobExtractor
{
    public const string System =
        """
        사용자의 PPT 요청에서 "카드 템플릿 채우기" 작업 사양을 JSON으로 뽑는다. 요청에 있는 값만 쓴다.
        - template_slide: 복제할 카드 템플릿 쪽 번호
        - after: 새 쪽을 넣을 위치(이 쪽 뒤). "34쪽 뒤", "35·36쪽을 만들고"면 34
        - slides: 만들 쪽 순서대로. 각 쪽의 cards는 왼쪽 카드부터 요청에 적힌 순서 그대로, 빠짐없이
          - number: 카드 번호(문자열), title: 과제명(요청에 적힌 그대로), tag: 카드 머리 태그(요청에 있으면)
          - document: 그 과제의 원문 별칭. 원문 목록에서 과제명과 가장 맞는 것
          - title(쪽): 그 쪽의 슬라이드 제목(요청에 있으면)
        - header: 패널 위 머리말(요청에 있으면), legend: 범례 문구(요청에 있으면)
        - "문서(파일)마다 카드 하나"처럼 카드를 하나하나 적지 않았으면, 원문 목록의 모든 문서로 카드를 만든다.
          title은 문서명에서 앞 번호, [붙임] 같은 머리표, "기획", "최종보고서", "연구개발계획서", 확장자를 뺀 과제명,
          number는 요청에 없으면 1부터 차례로 붙인다. 쪽을 나누지 말고 slides 하나에 모두 넣는다(코드가 템플릿 카드 수대로 나눈다).
        - 템플릿 쪽이 "해당 쪽", "그 쪽"처럼 앞 대화의 쪽을 가리키면, 요청에 적힌 쪽 번호나 문맥의 쪽을 쓴다. 정할 수 없으면 null로 둔다.
        JSON 하나만 답한다.
        예: {"template_slide": 33, "after": 34, "slides": [{"title": "…(1/2)", "cards": [{"number": "1", "title": "…", "tag": "…", "document": "D1"}, …]}, …], "header": "…", "legend": "…"}
        """;

    public static string Request(string userRequest, string documents)
        => "원문 목록\n" + documents + "\n\n요청\n" + userRequest;

    public static CardJob Parse(string text)
    {
        using var document = JsonDocument.Parse(CardFillPrompts.ExtractJson(text));
        var root = document.RootElement;

        // Accepts a JSON number or a numeric string; a number out of int range, a null or a
        // non-numeric string throws FormatException naming the key.
        int Int(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.Number ? v.TryGetInt32(out var n) : int.TryParse(v.GetString(), out n))
                ? n
                : throw new FormatException($"'{name}'(쪽 번호)가 없습니다.");

        JsonElement slidesElement;
        // A bare "cards" reply is wrapped into a one-slide array so the loop below handles both
        // shapes; Clone detaches the element from the document it was parsed from.
        if (root.TryGetProperty("slides", out var s) && s.ValueKind == JsonValueKind.Array)
            slidesElement = s.Clone();
        else if (root.TryGetProperty("cards", out var c) && c.ValueKind == JsonValueKind.Array)
            // 한 쪽짜리 답
            slidesElement = JsonDocument.Parse("[{\"cards\": " + c.GetRawText() + "}]").RootElement.Clone();
        else
            throw new FormatException("'slides' 배열이 없습니다.");

        var slides = new List<CardSlideSpec>();
        foreach (var slideElement in slidesElement.EnumerateArray())
        {
            if (!slideElement.TryGetProperty("cards", out var cards) || cards.ValueKind != JsonValueKind.Array)
                throw new FormatException("각 쪽에 'cards' 배열이 있어야 합니다.");

            // number and title are required; tag and document stay null when absent or blank.
            var slideCards = cards.EnumerateArray().Select(card => new CardSpec(
                Str(card, "number") ?? throw new FormatException("카드 'number'가 없습니다."),
                Str(card, "title") ?? throw new FormatException("카드 'title'이 없습니다."),
                Str(card, "tag"), Str(card, "document"))).ToList();
            if (slideCards.Count == 0) throw new FormatException("카드가 없는 쪽이 있습니다.");

            slides.Add(new CardSlideSpec(slideCards, Str(slideElement, "title")));
        }

        if (slides.Count == 0) throw new FormatException("만들 쪽이 없습니다.");
        // template_slide and after are read only after the slides, so slide errors surface first.
        return new CardJob(Int(root, "template_slide"), Int(root, "after"), slides, Str(root, "header"), Str(root, "legend"));
    }

    /// <summary>
    /// 한 쪽의 카드가 템플릿 카드 수를 넘으면 여러 쪽으로 나눈다. 제목 끝의 (n/m) 꼬리는 나눈 쪽 수대로 다시 매긴다.
    /// </summary>
    public static CardJob SplitToCapacity(CardJob job, int capacity)
    {
        // Returns the job unchanged when capacity is zero or negative, or when every slide already
        // fits.
        if (capacity <= 0 || job.Slides.All(s => s.Cards.Count <= capacity)) return job;

        var slides = new List<CardSlideSpec>();
        // Seven cards with capacity 3 become slides of 3, 3 and 1, each copying the original
        // title.
        foreach (var slide in job.Slides)
            for (var start = 0; start < slide.Cards.Count; start += capacity)
                slides.Add(new CardSlideSpec(slide.Cards.Skip(start).Take(capacity).ToList(), slide.Title));

        // (n/m) 꼬리를 다시 매긴다
        for (var index = 0; index < slides.Count; index++)
        {
            // Only titles already ending in (n/m) are renumbered, by position across all produced
            // slides: one "(1/2)" slide split into three becomes (1/3), (2/3), (3/3). Titles
            // without the tail stay duplicated.
            var title = slides[index].Title;
            if (title is not null && Regex.IsMatch(title, @"\(\d+/\d+\)\s*$"))
                slides[index] = slides[index] with { Title = Regex.Replace(title, @"\(\d+/\d+\)\s*$", $"({index + 1}/{slides.Count})") };
        }

        return job with { Slides = slides };
    }

    /// <summary>요청에 "n번"으로 적힌 카드 번호 가운데 작업 사양에서 빠진 것.</summary>
    public static IReadOnlyList<string> MissingNumbers(string userRequest, CardJob job)
    {
        // Matches 1 to 3 digits before 번 that are not preceded by a digit or dot, so "1234번" and
        // "1.5번" yield nothing. Numbers are compared as strings, so "01번" against card "1" is
        // reported missing.
        var requested = Regex.Matches(userRequest, @"(?<![\d.])(\d{1,3})번")
            .Select(m => m.Groups[1].Value).Distinct().ToList();
        var used = job.Slides.SelectMany(s => s.Cards).Select(c => c.Number).ToHashSet();
        return requested.Where(n => !used.Contains(n)).ToList();
    }

    /// <summary>
    /// Example: "템플릿 33쪽 → 34쪽 뒤에 2쪽: 1 A[D1], 2 B | 3 C".
    /// </summary>
    public static string Describe(CardJob job)
        => $"템플릿 {job.TemplateSlide}쪽 → {job.InsertAfter}쪽 뒤에 {job.Slides.Count}쪽: "
           + string.Join(" | ", job.Slides.Select(s =>
               string.Join(", ", s.Cards.Select(c => $"{c.Number} {c.Title}" + (c.Document is null ? "" : $"[{c.Document}]")))));

    /// <summary>
    /// 속성 값을 다듬은 문자열로 읽는다. 없거나 null이거나 비었으면 null.
    /// </summary>
    internal static string? Str(JsonElement e, string name)
    {
        // Non-string values give their raw text, so 3 reads as "3"; whitespace-only text reads as
        // null, and other text is trimmed.
        if (!e.TryGetProperty(name, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        var text = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}
