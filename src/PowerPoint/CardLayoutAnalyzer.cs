/*
 * Infers a card-style layout for one slide from each shape's position, size and whether it has
 * text. Analyze picks tall shapes with no text as cards, drops any card nested in a larger one,
 * and passes each card the shapes whose centers fall inside it. AnalyzeCard sorts those shapes
 * into a number, a tag, a title and label/body sections. Analyze then looks for an enclosing panel
 * and a header text above it. Describe turns the result into readable lines, using Addr for each
 * shape.
 */
namespace ValdeVo.PowerPoint;

using ValdeVo.Models;

/// <summary>한 슬라이드의 카드형 구조 — 도형의 위치·크기·텍스트로 추출.</summary>
public static class CardLayoutAnalyzer
{
    /// <summary>섹션 라벨에서 역할명을 추정한다 — 모르면 s{번호}.</summary>
    public static string RoleOf(string label, int index)
    {
        // KnownRoles is checked in array order and the first match wins; spaces are stripped from
        // the label first, so "연구 개발" matches "연구개발".
        foreach (var (key, role) in KnownRoles)
        {
            if (label.Replace(" ", "").Contains(key))
                return role;
        }
        // The index is zero-based, so the first label without a known role becomes "s1".
        return $"s{index + 1}";
    }

    /// <summary>슬라이드의 카드 레이아웃 — 글 없는 세로 도형 중 가장 넓은 도형 폭의 0.6배 미만인 것이 카드.</summary>
    public static SlideCards Analyze(IReadOnlyList<ShapeEntry> shapes)
    {
        // The widest shape is measured over all shapes, text boxes included. With 900 as the
        // widest, a card must be under 540 wide. An empty list gives 0, so no shape can pass the
        // filter.
        var widest = shapes.Count == 0 ? 0f : shapes.Max(s => s.Width);
        var cards = shapes
            .Where(s => !s.HasText && s.Height >= 150 && s.Width >= 80 && s.Width < widest * 0.6)
            .OrderBy(s => s.Left).ThenBy(s => s.Top)
            .ToList();
        // 더 큰 카드 안에 든 카드는 뺀다
        cards = cards.Where(c => !cards.Any(o => !ReferenceEquals(o, c) && Inside(c, o) && Area(o) > Area(c))).ToList();
        var layouts = new List<CardLayout>();
        for (var i = 0; i < cards.Count; i++)
        {
            var card = cards[i];
            // Shapes that are themselves cards are never members. A shape centred in two
            // overlapping cards joins both.
            var members = shapes.Where(s => !ReferenceEquals(s, card) && !cards.Contains(s) && CenterIn(s, card)).ToList();
            // Card numbers are 1-based and follow the left-then-top order.
            layouts.Add(AnalyzeCard(i + 1, card, members));
        }
        // The panel is the smallest shape with no text that contains every card's center. With no
        // cards there is no panel.
        var panel = cards.Count == 0 ? null : shapes
            .Where(s => !s.HasText && !cards.Contains(s) && cards.All(c => CenterIn(c, s)))
            .OrderBy(Area).FirstOrDefault();
        // The header must start at most 60 above the panel top and end no more than 30 below it.
        // Its left edge must lie within the panel's left half, with 5 of slack. The candidate
        // closest above the panel wins.
        var header = panel == null ? null : shapes
            .Where(s => s.HasText && s.Top < panel.Top && s.Top + s.Height <= panel.Top + 30
                        && s.Top > panel.Top - 60 && s.Left >= panel.Left - 5 && s.Left < panel.Left + panel.Width / 2)
            .OrderByDescending(s => s.Top).FirstOrDefault();
        return new SlideCards(panel, header, layouts);
    }

    /// <summary>한 카드 — 번호 원형, 태그, 제목, 라벨-본문 섹션.</summary>
    static CardLayout AnalyzeCard(int index, ShapeEntry card, List<ShapeEntry> members)
    {
        // Sorting top-then-left makes every FirstOrDefault below pick the topmost matching shape.
        var texted = members.Where(s => s.HasText).OrderBy(s => s.Top).ThenBy(s => s.Left).ToList();
        // 번호 원형 — 폭 45 이하의 정사각에 가까운 도형에 숫자만.
        var number = texted.FirstOrDefault(s =>
            s.Width <= 45 && Math.Abs(s.Width - s.Height) <= 8 && s.TextPreview.Trim().All(char.IsDigit) && s.TextPreview.Trim().Length > 0);
        // 태그 — 번호 오른쪽 같은 줄의 낮은 글.
        var tag = number == null ? null : texted.FirstOrDefault(s =>
            !ReferenceEquals(s, number) && Math.Abs(s.Top - number.Top) <= 12 && s.Left > number.Left && s.Height <= 30);
        // 섹션 라벨 — 낮고 짧은 한 문단 글.
        var labels = texted.Where(s => !ReferenceEquals(s, number) && !ReferenceEquals(s, tag) && s.Height <= 22
                                       && s.TextPreview.Trim().Length is > 0 and <= 12 && !s.TextPreview.Contains('¶')).ToList();
        // With no labels the cutoff is unbounded, so the title can be any remaining text shape.
        var firstLabelTop = labels.Count > 0 ? labels.Min(l => l.Top) : float.MaxValue;
        // 제목 — 번호·태그·라벨 밖, 첫 라벨 위의 글 중 가장 넓은 것.
        var title = texted
            .Where(s => !ReferenceEquals(s, number) && !ReferenceEquals(s, tag) && !labels.Contains(s) && s.Top < firstLabelTop)
            .OrderByDescending(s => s.Width).ThenBy(s => s.Top)
            .FirstOrDefault();
        // 섹션 — 라벨 아래, 다음 라벨 위의 첫 글이 본문.
        var sections = new List<CardSection>();
        for (var i = 0; i < labels.Count; i++)
        {
            var label = labels[i];
            // The last label's body window has no lower bound.
            var nextTop = i + 1 < labels.Count ? labels[i + 1].Top : float.MaxValue;
            var body = texted.FirstOrDefault(s =>
                !labels.Contains(s) && !ReferenceEquals(s, title)
                && s.Top > label.Top && s.Top < nextTop);
            // A label with no body adds no section, but still uses up its index for the fallback
            // role name.
            if (body == null) continue;
            var name = label.TextPreview.Trim();
            sections.Add(new CardSection(name, RoleOf(name, i), label, body));
        }
        return new CardLayout(index, card, number, tag, title, sections, members);
    }

    /// <summary>슬라이드 구조를 사람이 읽을 요약으로.</summary>
    public static string Describe(SlideCards slide)
    {
        var lines = new List<string>();
        lines.Add($"카드 {slide.Cards.Count}개, 패널 {Addr(slide.Panel)}, 머리말 {Addr(slide.Header)}");
        foreach (var c in slide.Cards)
        {
            lines.Add($"카드 {c.Index}: 번호 {Addr(c.Number)}, 태그 {Addr(c.Tag)}, 제목 {Addr(c.Title)}, "
                      + string.Join(", ", c.Sections.Select(s => $"{s.Label}({s.Role}) {Addr(s.Body)}")));
        }
        return string.Join("\n", lines);
    }

    public static string Addr(ShapeEntry? s) => s == null ? "없음" : (s.Id > 0 ? $"@{s.Id}" : s.Address);

    static bool CenterIn(ShapeEntry s, ShapeEntry box)
    {
        var cx = s.Left + s.Width / 2;
        var cy = s.Top + s.Height / 2;
        // Edges count as inside.
        return cx >= box.Left && cx <= box.Left + box.Width && cy >= box.Top && cy <= box.Top + box.Height;
    }

    /// <summary>
    /// Allows 1 unit of slack on every side.
    /// </summary>
    static bool Inside(ShapeEntry inner, ShapeEntry outer)
        => inner.Left >= outer.Left - 1 && inner.Top >= outer.Top - 1
        && inner.Left + inner.Width <= outer.Left + outer.Width + 1
        && inner.Top + inner.Height <= outer.Top + outer.Height + 1;

    static float Area(ShapeEntry s) => s.Width * s.Height;

    /// <summary>라벨로 추정되는 역할.</summary>
    static readonly (string Text, string Role)[] KnownRoles =
    {
        ("개요", "overview"), ("문제", "problem"), ("한계", "problem"), ("필요", "need"),
        ("연구개발", "rnd"), ("내용", "rnd"), ("목표", "goal"), ("성과", "outcome"), ("기대", "effect"),
    };
}
