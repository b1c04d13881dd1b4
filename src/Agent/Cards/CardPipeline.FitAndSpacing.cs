/*
 * Fits written text to the measured line budgets, then evens out line spacing. FitAsync measures
 * each filled box's rendered line breaks. For up to MaxFitRounds rounds it asks the summarizer to
 * rewrite boxes that Violates flags. Afterwards it drops trailing items from any box still over
 * its line count and lists them in the report. UnifySpacingAsync reads per-role spacing from the
 * template slide and applies the majority value to the matching bodies on the new slide.
 */
using System.Text;
using ValdeVo.Agent.Tools;
using ValdeVo.Models;
using ValdeVo.PowerPoint;
using ValdeVo.Services;

namespace ValdeVo.Agent.Cards;

public sealed partial class CardPipeline
{
    /// <summary>
    /// 줄 예산을 넘거나 끝줄이 짜투리로 남는 상자는 정해 둔 바퀴만큼 LLM에게 다시 쓰게 하고,
    /// 그래도 줄 수를 넘으면 뒤 항목을 덜어 낸다.
    /// </summary>
    private async Task FitAsync(
        List<(int Slide, string Address, TextBudget Budget, IReadOnlyList<string> Paragraphs)> filled,
        StringBuilder report, CancellationToken ct)
    {
        var fixedCount = 0;
        // With no summarizer or LlmFit off, the rewrite loop is skipped, and only trailing-item
        // trimming runs; the report still says zero fits.
        var rounds = _ctx.Summarize != null && _ctx.LlmFit ? MaxFitRounds : 0;

        for (var round = 1; round <= rounds; round++)
        {
            var over = new List<int>();
            var measured = new Dictionary<int, IReadOnlyList<TextLineInfo>>();

            for (var i = 0; i < filled.Count; i++)
            {
                var f = filled[i];
                // Boxes holding only blank paragraphs are never measured or rewritten.
                if (f.Paragraphs.All(string.IsNullOrWhiteSpace)) continue;

                var breaks = await Task.Run(() => _ctx.Ppt.GetTextLineBreaks(_ctx.WorkingPath, f.Slide, f.Address), ct);
                if (!Violates(breaks, f.Budget)) continue;

                over.Add(i);
                // The measured breaks feed the rewrite prompt and serve as the baseline line count
                // when judging the rewrite.
                measured[i] = breaks;
            }

            // The loop stops early once a round finds no violating box.
            if (over.Count == 0) break;

            Status($"길이 맞춤 {round}바퀴: 상자 {over.Count}개");

            foreach (var i in over)
            {
                var f = filled[i];
                try
                {
                    var read = await _ctx.Summarize(
                        "너는 슬라이드 상자의 문구 길이를 맞추는 교정자다. 뜻은 유지하고 길이만 맞춘다.\r\n" +
                        "개조식 명사형을 유지한다. " +
                        "답은 JSON 배열(문자열 항목들) 하나만 쓴다.",
                        CardFillPrompts.FitRequest(f.Budget, f.Paragraphs, measured[i]), ct);
                    var items = CardFillPrompts.ParseItems(read);

                    // The rewrite must keep the same number of items, since they replace the box's
                    // paragraphs one for one; otherwise it is discarded unapplied.
                    if (items.Count != f.Paragraphs.Count)
                    {
                        report.Append($"길이 맞춤 거절 {f.Slide}쪽 {f.Budget.Label}: 항목 수가 바뀜\n");
                        continue;
                    }

                    await FillAsync(f.Slide, f.Address, items, ct);

                    // 다시 쓴 글이 여전히 넘고 줄도 줄지 않았으면 원래 글로 되돌린다
                    var lines = await Task.Run(() => _ctx.Ppt.GetTextLineBreaks(_ctx.WorkingPath, f.Slide, f.Address), ct);
                    // Example: budget 4 and an original of 5 lines. A rewrite of 4 lines is kept.
                    // A rewrite of 5 lines that still violates is reverted. A rewrite of 5 lines
                    // from an original of 6 is kept even though it still exceeds the budget,
                    // because the line count dropped.
                    if (Violates(lines, f.Budget) && lines.Count >= measured[i].Count)
                    {
                        await FillAsync(f.Slide, f.Address, f.Paragraphs, ct);
                        continue;
                    }

                    // Storing the accepted items makes later rounds and the trimming pass work
                    // from the rewrite rather than the original.
                    filled[i] = f with { Paragraphs = items };
                    fixedCount++;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex) when (ex is not PptUserInterventionException)
                {
                    // Other failures are only reported; the box keeps whatever text it had at that
                    // moment.
                    report.Append($"길이 맞춤 실패 {f.Slide}쪽 {f.Address}: {ex.Message}\n");
                }
            }
        }

        // The count is accepted rewrites over all rounds, so one box fixed in both rounds counts
        // twice.
        report.Append($"길이 맞춤 {fixedCount}회\n");

        // 그래도 줄 수를 넘으면 한 항목이 남을 때까지 뒤 항목을 덜어 낸다
        for (var i = 0; i < filled.Count; i++)
        {
            var f = filled[i];

            var items = f.Paragraphs.ToList();
            var dropped = new List<string>();

            var lines = await Task.Run(() => _ctx.Ppt.GetTextLineBreaks(_ctx.WorkingPath, f.Slide, f.Address), ct);
            // Example: budget 4 and items [a, b, c] rendering 6 lines. c is removed, the box is
            // refilled and measured again, and this repeats until it fits or one item is left, so
            // a single long item can still overflow.
            while (lines.Count > f.Budget.Lines && items.Count > 1)
            {
                // Inserting at the front keeps the dropped items in their original order for the
                // report.
                dropped.Insert(0, items[^1]);
                items.RemoveAt(items.Count - 1);
                await FillAsync(f.Slide, f.Address, items, ct);
                lines = await Task.Run(() => _ctx.Ppt.GetTextLineBreaks(_ctx.WorkingPath, f.Slide, f.Address), ct);
            }

            if (dropped.Count != 0)
            {
                filled[i] = f with { Paragraphs = items };

                // 덜어 낸 글은 보고서에 남겨 사용자가 알 수 있게 한다(빼 버리기만 하면 내용이 사라진다)
                report.Append($"{f.Slide}쪽 {f.Budget.Label}: 줄 수를 맞추려고 뺀 항목 — {string.Join(" / ", dropped)}\n");
            }
        }
    }

    /// <summary>
    /// 한 상자의 글이 예산을 어기는지: 줄 수(<paramref name="budget"/>.<see cref="TextBudget.Lines"/>)를 넘거나,
    /// 두 줄 이상인 항목의 끝줄에 네 글자 이하만 짜투리로 남는 것
    /// </summary>
    public static bool Violates(IReadOnlyList<TextLineInfo> lines, TextBudget budget)
    {
        // Example: an item wrapping to two lines whose last line trims to two characters is a
        // violation. A last line that trims to empty is not.
        return lines.Count > budget.Lines ||
               LayoutLint.Segments(lines).Any(s => s.Count >= 2 && s[^1].Text.Trim().Length is > 0 and <= 4);
    }

    /// <summary>
    /// 적용된 글의 줄 간격을 템플릿 카드의 기준으로 맞춘다.
    /// 역할마다 템플릿 카드에서 가장 많이 쓰인 줄 간격을 기준으로 삼고, 우세값이 없으면 두지 않는다
    /// </summary>
    private async Task UnifySpacingAsync(int slide, SlideCards template, CancellationToken ct)
    {
        // The slide is analyzed again from its current shapes, so the bodies found are the ones
        // just filled.
        var layout = CardLayoutAnalyzer.Analyze(
            await Task.Run(() => _ctx.Ppt.ListShapes(_ctx.WorkingPath, slide), ct));

        foreach (var role in template.Cards.SelectMany(c => c.Sections).Select(s => s.Role).Distinct())
        {
            var spacings = new List<float>();
            foreach (var body in template.Cards.SelectMany(c => c.Sections).Where(s => s.Role == role).Select(s => s.Body))
            {
                try
                {
                    // Reference spacing is read from the template slide (_templateSlide), because
                    // the template card's addresses belong to that slide.
                    var format = await Task.Run(() => _ctx.Ppt.GetTextFormat(_ctx.WorkingPath, _templateSlide,
                        CardLayoutAnalyzer.Addr(body)), ct);
                    spacings.Add(format.Spacing);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex) when (ex is not PptUserInterventionException)
                {
                    // 읽지 못한 상자는 기준에서 뺀다
                }
            }

            var groups = spacings.GroupBy(x => x).OrderByDescending(g => g.Count()).ToList();
            // Examples: [1.0, 1.0, 1.2] gives 1.0. [1.0, 1.2] is a tie and skips the role, as does
            // a role with no readable body.
            if (groups.Count == 0 || (groups.Count > 1 && groups[0].Count() == groups[1].Count())) continue;
            var majority = groups[0].Key;

            foreach (var body in layout.Cards.SelectMany(c => c.Sections).Where(s => s.Role == role).Select(s => s.Body))
            {
                var address = CardLayoutAnalyzer.Addr(body);
                var format = await Task.Run(() => _ctx.Ppt.GetTextFormat(_ctx.WorkingPath, slide, address), ct);
                // The 0.05 tolerance leaves spacings that already match the majority untouched;
                // the patch carries only the spacing value.
                if (Math.Abs(format.Spacing - majority) > 0.05f)
                    await Task.Run(() => _ctx.Ppt.SetTextFormat(_ctx.WorkingPath, slide, address,
                        new TextFormatPatch(null, null, null, majority, null)), ct);
            }
        }
    }
}
