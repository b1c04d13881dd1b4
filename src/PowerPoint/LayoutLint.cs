/*
 * Builds per-slide layout warnings for PowerPoint text boxes. SlideLintCollector asks the PPT
 * service for each shape's box, text lines, rendered text height and text format, and packs them
 * into a LintSlide. LayoutLint.Check first runs per-shape rules on text shapes that differ from
 * their baseline counterpart: a line budget, title balance or orphans, and overflow. It then runs
 * two slide-wide rules over every shape: format drift among shapes that share a role, and overlaps
 * caused by added shapes. Describe renders the resulting LintIssue list as text.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ValdeVo.Models;
using ValdeVo.Services;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace ValdeVo.PowerPoint;

/// <summary>슬라이드 하나의 전체 측정값. <see cref="SlideLintCollector"/>가 만든다.</summary>
public sealed record LintSlide(int SlideIndex, IReadOnlyList<LintShape> Shapes);

/// <summary>검사 기준. 팩트는 <see cref="PptRules"/>에서 온다(<c>Settings.Current.Rules</c> 주입).
/// 이건 <see cref="PptRules"/>에 없는 값과, 기술 코드·스캐너가 들어갈 때 덮어 쓰는 값.</summary>
public sealed record LintSettings(
    int OrphanMaxChars = 4,
    float TitleSecondLineMinRatio = 0.3f,
    float OverflowTolerance = 1.0f,
    float OverlapTolerance = 1.0f,
    /// <summary>제목으로 보는 도형 역할 — <c>PptRules.TitleRoles</c>.</summary>
    IReadOnlyList<string>? TitleRoles = null)
{
    /// <summary>
    /// IsTitle matches these as case-insensitive substrings of the role, so "subtitle" also counts
    /// as a title under the defaults.
    /// </summary>
    public IReadOnlyList<string> TitleRolesOrDefault => TitleRoles ?? ["title", "제목"];

    /// <summary>정해 둔 값을 단일 표면(<see cref="Settings.Rules"/>)대로 조립한다.</summary>
    public static LintSettings FromRules(PptRules rules) => new(
        OrphanMaxChars: rules.OrphanMaxChars,
        TitleSecondLineMinRatio: rules.TitleSecondLineMinRatio,
        OverflowTolerance: rules.OverflowTolerance,
        TitleRoles: rules.TitleRoles);
}

/// <summary>PowerPoint에서 사람이 눈으로 보지 못하는 형식을 짚는 검사.
///
/// 모두 PPT 접근 없이 측정값([LintShape])만으로 결정적으로 답하므로 보정값·기술 코드 판정 전에 돌릴 수 있다.
/// 입력의 줄은 그 줄 끝의 <c>BreakType</c>으로 끊어 논리 문단으로 복원한다.</summary>
public static class LayoutLint
{
    /// <summary>
    /// Matches letters, digits, an underscore and then the role, e.g. "t01_title" gives "title"; a
    /// name without such a prefix does not match.
    /// </summary>
    private static readonly Regex RoleName = new(@"^[A-Za-z]+\d+_(.+)$");

    /// <summary>도형마다 짚는다 — 낱말하나 고아·줄 예산·본문 흘러넘침.
    /// 글꼴·크기 흐트러짐은 <see cref="CheckFormatDrift"/>가 서식이 같아야 하는 도형을 맞대어 짚는다.</summary>
    public static IReadOnlyList<LintIssue> Check(LintSlide slide, LintSlide? baseline, LintSettings settings)
    {
        var issues = new List<LintIssue>();
        // Shapes without text, and shapes the template left as they were, skip only these
        // per-shape rules; drift and overlap checks still see them.
        foreach (var shape in slide.Shapes.Where(s => s.HasText && !Unchanged(s, baseline)))
        {
            var reference = shape.Counterpart(baseline);
            // Example: 4 lines against a counterpart's 3 reports BaselineLines, and ExcessHint
            // sizes the one extra line.
            if (reference is { HasText: true } && shape.Lines.Count > reference.Lines.Count)
                issues.Add(new LintIssue(LintRule.BaselineLines,
                    shape.Address,
                    $"{shape.Address} {shape.Lines.Count}줄 > 기준 {reference.Lines.Count}줄{ExcessHint(shape.Lines, reference.Lines.Count)}"));

            // A shape gets either the title-balance check or the orphan check, never both.
            if (IsTitle(shape, settings))
                CheckTitleBalance(shape, settings, issues);
            else
                CheckOrphans(shape, settings, issues);
            // Example: Height 100, BoundHeight 101.5, tolerance 1 reports a 1.5pt overflow, unless
            // the template already overflowed with at least as many lines.
            if (shape.BoundHeight > shape.Height + settings.OverflowTolerance
                && !TemplateOverflowsAlike(shape, baseline, settings))
                issues.Add(new LintIssue(LintRule.Overflow,
                    shape.Address,
                    $"{shape.Address} 텍스트가 상자보다 {shape.BoundHeight - shape.Height:0.#}pt 넘침{WidenHint(shape)}"));
        }
        CheckFormatDrift(slide, baseline, issues);
        CheckOverlaps(slide, settings, issues);
        return issues;
    }

    /// <summary>기준 디크와 크기·글이 그대로인 도형 — 템플릿 그대로라 여기서 검사할 게 없다.</summary>
    public static bool Unchanged(LintShape shape, LintSlide? baseline)
    {
        // Without a counterpart this is false, so every such shape is checked. Sizes are compared
        // exactly, and only line text is compared, not its format.
        var reference = shape.Counterpart(baseline);
        return reference is not null
            && reference.Height == shape.Height
            && reference.Width == shape.Width
            && reference.Lines.Select(l => l.Text).SequenceEqual(shape.Lines.Select(l => l.Text));
    }
    public static string ExcessHint(IReadOnlyList<TextLineInfo> lines, int budget)
    {
        // Counts trimmed characters in the lines past the budget. Example: 5 lines, budget 3, last
        // two lines of 6 and 2 characters give "2줄 초과, 약 8자".
        if (lines.Count <= budget) return "";
        var chars = lines.Skip(budget).Sum(l => l.Text.Trim().Length);
        return $" — {lines.Count - budget}줄 초과, 약 {chars}자 줄이세요";
    }

    /// <summary>
    /// Prints one "- [Rule] message" line per issue under a count header.
    /// </summary>
    public static string Describe(IReadOnlyList<LintIssue> issues)
        => issues.Count == 0 ? "위반 없음"
            : $"위반 {issues.Count}건\n" + string.Join("\n", issues.Select(i => $"- [{i.Rule}] {i.Message}"));

    /// <summary>도형 이름에서 이중 슬롯 역할을 뗀다 — 도형 생성(t01_)과 설정(r01_)의 공통 형식.</summary>
    public static string? RoleOf(string name)
    {
        var match = RoleName.Match(name);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>줄을 문단으로 나눈다.</summary>
    public static IReadOnlyList<IReadOnlyList<TextLineInfo>> Segments(IReadOnlyList<TextLineInfo> lines)
    {
        // Any break other than AutoWrap closes a segment, including Shift+Enter, so a Shift+Enter
        // line ends its own segment. Trailing wrapped lines form a final segment, and empty input
        // gives an empty list.
        var segments = new List<IReadOnlyList<TextLineInfo>>();
        var current = new List<TextLineInfo>();
        foreach (var line in lines)
        {
            current.Add(line);
            if (line.BreakType != LineBreakType.AutoWrap)
            {
                segments.Add(current);
                current = [];
            }
        }
        if (current.Count > 0) segments.Add(current);
        return segments;
    }

    private static bool IsTitle(LintShape shape, LintSettings settings)
    {
        // A name without the prefix is matched as a whole.
        var role = RoleOf(shape.Name) ?? shape.Name;
        return settings.TitleRolesOrDefault.Any(t => role.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>문단마다 마지막 줄만 본다.</summary>
    private static void CheckOrphans(LintShape shape, LintSettings settings, List<LintIssue> issues)
    {
        // The number advances only after segments that do not end in Shift+Enter, so Shift+Enter
        // pieces share their paragraph's number in messages.
        var index = 1;
        foreach (var paragraph in Segments(shape.Lines))
        {
            var last = paragraph[^1];
            // A one-line segment is never an orphan, and a whitespace-only last line (length 0) is
            // ignored. With OrphanMaxChars 4, a last line "end." is reported.
            if (paragraph.Count >= 2)
            {
                var visible = VisibleLength(last.Text);
                if (visible > 0 && visible <= settings.OrphanMaxChars)
                    issues.Add(new LintIssue(LintRule.OrphanWord,
                        shape.Address,
                        $"{shape.Address} {index}문단 마지막 줄 '{last.Text.Trim()}'만 남음{WidenHint(shape)}"));
            }
            if (last.BreakType != LineBreakType.ShiftEnter) index++;
        }
    }

    private static void CheckTitleBalance(LintShape shape, LintSettings settings, List<LintIssue> issues)
    {
        foreach (var paragraph in Segments(shape.Lines))
        {
            // Only two-line segments are judged. Example: 20 visible characters and ratio 0.3 give
            // a threshold of 6, so a second line of 5 is reported and one of 6 is not.
            if (paragraph.Count != 2) continue;
            var first = VisibleLength(paragraph[0].Text);
            var second = VisibleLength(paragraph[1].Text);
            if (first > 0 && second < first * settings.TitleSecondLineMinRatio)
                issues.Add(new LintIssue(LintRule.TitleBalance,
                    shape.Address,
                    shape.Address + " 둘째 줄 '" + paragraph[1].Text.Trim() + "' — Shift+Enter로 균형"));
        }
    }

    /// <summary>같은 역할 도형은 같은 템플릿에서 왔으니 글꼴·크기·자간이 하나로 모여 있어야 한다 —
    /// 한 슬라이드 안에서 역할마다 가장 많은 값과 다른 도형을 짚는다.</summary>
    private static void CheckFormatDrift(LintSlide slide, LintSlide? baseline, List<LintIssue> issues)
    {
        // Needs a format and a role-prefixed name; a role must appear at least twice on the slide
        // to be compared.
        foreach (var group in slide.Shapes
                     .Where(s => s.Format is not null && RoleOf(s.Name) is not null)
                     .GroupBy(s => RoleOf(s.Name)!)
                     .Where(g => g.Count() >= 2))
        {
            Drift(group, f => f.FontName, "글꼴", v => v);
            Drift(group, f => f.Size, "크기", v => $"{v:0.#}");
            Drift(group, f => f.Spacing, "자간", v => $"{v:0.#}");
        }

        void Drift<T>(IEnumerable<LintShape> shapes, Func<TextFormatInfo, T> pick, string label, Func<T, string> show)
        {
            var values = shapes.GroupBy(s => pick(s.Format!)).OrderByDescending(g => g.Count()).ToList();
            // With a tie for the most common value there is no dominant value, so nothing is
            // reported. Example: sizes 18, 18, 20 flag the 20, while 18, 20 flag nothing.
            if (values.Count < 2 || values[0].Count() == values[1].Count()) return;
            var dominant = values[0].Key;
            // Unchanged shapes still count toward the dominant value but are never reported
            // themselves.
            foreach (var shape in values.Skip(1).SelectMany(g => g).Where(s => !Unchanged(s, baseline)))
                issues.Add(new LintIssue(LintRule.Sibling,
                    shape.Address,
                    $"{shape.Address} {label} {show(pick(shape.Format!))} (다른 상자 {show(dominant)})"));
        }
    }

    /// <summary>새로 만든 도형이 다른 도형과 겹치면 짚는다. 한쪽이 다른 쪽을 품는 겹침은 설계라 짚지 않는다.</summary>
    private static void CheckOverlaps(LintSlide slide, LintSettings settings, List<LintIssue> issues)
    {
        // Each added shape is tested against every other shape, so two overlapping added shapes
        // are reported once from each side.
        foreach (var added in slide.Shapes.Where(s => s.IsAdded))
        foreach (var other in slide.Shapes)
        {
            if (other == added || other.Address == added.Address) continue;
            // Overlap extents go negative when boxes are apart. Example: added spans 0–100, other
            // spans 90–200, so ox is 10.
            var ox = Math.Min(added.Left + added.Width, other.Left + other.Width) - Math.Max(added.Left, other.Left);
            var oy = Math.Min(added.Top + added.Height, other.Top + other.Height) - Math.Max(added.Top, other.Top);
            if (ox <= settings.OverlapTolerance || oy <= settings.OverlapTolerance) continue;
            // Only an added shape lying inside the other is excused. An added shape enclosing a
            // shape that was not added is still reported.
            if (Contains(other, added, settings.OverlapTolerance)) continue;
            issues.Add(new LintIssue(LintRule.Overlap,
                added.Address,
                $"{added.Address}가 {other.Address}와 {ox:0.#}×{oy:0.#}pt 겹침"));
        }
    }

    private static bool TemplateOverflowsAlike(LintShape shape, LintSlide? baseline, LintSettings settings)
    {
        var reference = shape.Counterpart(baseline);
        // The template shape must itself overflow, and the new text must not add lines beyond it.
        return reference is { HasText: true } && reference.BoundHeight > reference.Height + settings.OverflowTolerance
            && shape.Lines.Count <= reference.Lines.Count;
    }

    /// <summary>짧은 한 줄 상자면 문구를 고치는 대신 폭을 넓히라는 도구용 처방을 붙인다.</summary>
    private static string WidenHint(LintShape shape)
    {
        // A final segment without a closing break also counts as a paragraph here. The hint needs
        // exactly one paragraph and at most 30 trimmed characters in total.
        var single = Segments(shape.Lines).Count(s => s[^1].BreakType != LineBreakType.ShiftEnter) == 1
                     && shape.Lines.Sum(l => l.Text.Trim().Length) <= 30;
        return single
            ? $" — 짧은 한 줄 상자면 문구 대신 set_geometry로 폭을 넓히세요(지금 {shape.Width:0.#}pt)"
            : "";
    }

    /// <summary>
    /// The tolerance widens the outer box on all four edges.
    /// </summary>
    private static bool Contains(LintShape outer, LintShape inner, float tolerance)
        => inner.Left >= outer.Left - tolerance && inner.Top >= outer.Top - tolerance
           && inner.Left + inner.Width <= outer.Left + outer.Width + tolerance
           && inner.Top + inner.Height <= outer.Top + outer.Height + tolerance;

    /// <summary>공백이 아닌 글자 수 — 배경·장식 공백은 보이지 않는다.</summary>
    private static int VisibleLength(string text) => text.Count(c => !char.IsWhiteSpace(c));
}

/// <summary>PPT에서 슬라이드의 도형 측정값을 모아 <see cref="LintSlide"/>를 만든다.</summary>
public static class SlideLintCollector
{
    /// <param name="addedAddresses">이 작업에서 새로 만든 도형들 — 주소로도, 도구가 운반한 이름으로도 맞춘다.</param>
    public static LintSlide Collect(IPptComService ppt, string path, int slideIndex,
                                    IReadOnlySet<string>? addedAddresses = null)
    {
        var shapes = new List<LintShape>();
        foreach (var entry in ppt.ListShapes(path, slideIndex))
        {
            // Shapes without text keep empty lines, a height of 0 and no format, so they never
            // overflow and never join drift groups.
            IReadOnlyList<TextLineInfo> lines = Array.Empty<TextLineInfo>();
            float boundHeight = 0;
            TextFormatInfo? format = null;
            if (entry.HasText)
            {
                lines = ppt.GetTextLineBreaks(path, slideIndex, entry.Address);
                // Missing shape info leaves BoundHeight at 0, which never trips the overflow rule.
                boundHeight = ppt.GetShapeInfo(path, slideIndex, entry.Address)?.BoundHeight ?? 0f;
                // A failed format read leaves the format null, which only drops the shape from
                // drift checks.
                try { format = ppt.GetTextFormat(path, slideIndex, entry.Address); }
                catch { }
            }
            // A shape counts as added if either its address or its name is in the set.
            shapes.Add(new LintShape(entry.Address, entry.Name, entry.Left, entry.Top, entry.Width,
                entry.Height, lines, boundHeight, format,
                IsAdded: (addedAddresses is not null && addedAddresses.Contains(entry.Address))
                         || (addedAddresses is not null && addedAddresses.Contains(entry.Name)),
                Id: entry.Id));
        }
        return new LintSlide(slideIndex, shapes);
    }
}
