using ValdeVo.Agent.Tools;
using ValdeVo.Models;
using ValdeVo.PowerPoint;
using ValdeVo.Services;

namespace ValdeVo.Agent.Cards;

public sealed partial class CardPipeline
{
    /// <summary>
    /// 카드 한 장을 채우고 상자 이름에 C1_title 같은 표식을 붙인다.
    /// 채운 본문 상자 목록을 돌려준다
    /// </summary>
    private async Task<IReadOnlyList<(int Slide, string Address, TextBudget Budget, IReadOnlyList<string> Paragraphs)>>
        FillCardAsync(int slide, int position, CardLayout card, CardSpec spec, CardDraft? draft,
            TextBudget titleBudget, IReadOnlyList<TextBudget> budgets, CancellationToken ct)
    {
        var filled = new List<(int, string, TextBudget, IReadOnlyList<string>)>();

        // position is 1-based, so shapes are named C1_card, C1_title and so on.
        var cardName = $"C{position}";

        var shapes = new List<(ShapeEntry? Shape, string Name)> { (card.Container, cardName + "_card") };

        if (card.Number != null)
        {
            await FillAsync(slide, CardLayoutAnalyzer.Addr(card.Number),
                new[] { spec.Number }, ct);
            shapes.Add((card.Number, cardName + "_num"));
        }

        if (card.Tag != null)
        {
            // An empty tag leaves the template's tag text in place, but the box is still renamed.
            if (!string.IsNullOrEmpty(spec.Tag))
            {
                await FillAsync(slide, CardLayoutAnalyzer.Addr(card.Tag), new[] { spec.Tag }, ct);

                // 태그 상자를 카드 오른쪽 끝까지 넓힐 수 있으면 넓힌다
                var width = card.Right - card.Tag.Left - 6f;
                if (width > card.Tag.Width)
                    await Task.Run(() => _ctx.Ppt.SetShapeGeometry(_ctx.WorkingPath, slide,
                        CardLayoutAnalyzer.Addr(card.Tag), new ShapeGeometry(null, null, width, null)), ct);
            }

            shapes.Add((card.Tag, cardName + "_tag"));
        }

        if (card.Title != null)
        {
            var titleText = CardFillPrompts.CleanTitle(spec.Title);
            var titleAddress = CardLayoutAnalyzer.Addr(card.Title);
            await FillAsync(slide, titleAddress, new[] { titleText }, ct);

            // 두 줄 제목의 끝줄이 너무 짧으면 줄바꿈 위치를 고른다
            await BalanceTitleAsync(slide, titleAddress, titleText, ct);

            shapes.Add((card.Title, cardName + "_title"));
        }

        foreach (var section in card.Sections)
        {
            // A role with no matching budget uses the first one, so budgets must not be empty.
            var budget = budgets.FirstOrDefault(b => b.Role == section.Role) ?? budgets[0];

            // 문안이 없는 자리는 빈 문단 하나로 채운다
            var paragraphs = (draft is { } d && d.Sections.GetValueOrDefault(section.Role) is { Count: > 0 } v)
                ? (IReadOnlyList<string>)v
                : new[] { "" };

            await FillAsync(slide, CardLayoutAnalyzer.Addr(section.Body), paragraphs, ct);

            filled.Add((slide, CardLayoutAnalyzer.Addr(section.Body), budget, paragraphs));
            shapes.Add((section.LabelShape, cardName + "_" + section.Role + "_label"));
            shapes.Add((section.Body, cardName + "_" + section.Role));
        }

        // Renaming happens only after all filling is done. A failed rename is skipped, except for
        // cancellation and user intervention.
        foreach (var (shape, name) in shapes)
        {
            try
            {
                await Task.Run(() => _ctx.Ppt.RenameShape(_ctx.WorkingPath, slide,
                    CardLayoutAnalyzer.Addr(shape), name), ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (ex is not PptUserInterventionException)
            {
                // 그룹 안 도형을 개별 이름으로 찾지 못할 때도 있으나 문안 적용에는 지장이 없으면 넘어간다
            }
        }

        return filled;
    }

    /// <summary>
    /// 두 줄로 나뉜 카드 제목의 끝줄이 첫 줄의 40%보다 짧으면 줄바꿈 위치를 고른 글로 다시 채운다.
    /// 그 결과 세 줄 이상이 되면 원래 글로 되돌린다
    /// </summary>
    private async Task BalanceTitleAsync(int slide, string address, string text, CancellationToken ct)
    {
        var lines = await Task.Run(() => _ctx.Ppt.GetTextLineBreaks(_ctx.WorkingPath, slide, address), ct);
        if (lines.Count != 2) return;

        var firstLineLength = lines[0].Text.Trim().Length;
        // Example: with a 20-character first line, a second line of 7 characters is rebalanced,
        // while one of 8 is left alone.
        if (lines[1].Text.Trim().Length >= firstLineLength * 0.4) return;

        var balanced = CardFillPrompts.BalancedBreak(text);
        if (balanced == null) return;

        await FillAsync(slide, address, new[] { balanced }, ct);
        // Measured again after refilling. If the balanced text spreads over more than two lines,
        // the original text is restored.
        if ((await Task.Run(() => _ctx.Ppt.GetTextLineBreaks(_ctx.WorkingPath, slide, address), ct)).Count > 2)
            await FillAsync(slide, address, new[] { text }, ct);
    }

    /// <summary>카드가 놓일 자리의 줄 예산을 설명하는 글. 어느 쪽에도 없는 카드면 빈 글.</summary>
    public static string PositionBudgetText(CardPlan plan, CardSpec card)
    {
        foreach (var slide in plan.Job.Slides)
        {
            // The index is the card's position on its own slide, not across all slides.
            var index = slide.Cards.ToList().IndexOf(card);
            if (index < 0) continue;

            // Positions past the measured template cards reuse the last position's budget.
            var (title, sections) = plan.PositionBudgets[Math.Min(index, plan.PositionBudgets.Count - 1)];
            return "이 카드 자리 예산: " +
                   string.Join(", ", new[] { $"제목 {title.Lines}줄" }
                       .Concat(sections.Select(s => $"{s.Label} {s.Lines}줄(한 줄 약 {s.CharsPerLine}자)")));
        }

        return "";
    }
}
