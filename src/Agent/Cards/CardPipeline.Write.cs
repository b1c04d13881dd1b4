/*
 * Drafts card wording in batches. Every card in the plan is split into chunks of WriteBatchSize.
 * Each card gets its position budget text plus the brief for its document. The writer model, or
 * the summarizer if there is none, is asked once per batch and the answer is parsed into drafts. A
 * parse failure is retried once with a note appended. A second failure is reported and that batch
 * contributes no drafts, so the result can be shorter than the card list.
 */
using ValdeVo.Agent.Tools;
using ValdeVo.Llm;
using ValdeVo.Services;

namespace ValdeVo.Agent.Cards;

public sealed partial class CardPipeline
{
    /// <summary>카드를 묶음으로 나눠 문안을 쓰게 한다. 답을 읽지 못하면 묶음마다 한 번 다시 요청한다.</summary>
    private async Task<IReadOnlyList<CardDraft>> WriteAsync(
        CardPlan plan, IReadOnlyDictionary<string, string> briefs, System.Text.StringBuilder report, CancellationToken ct)
    {
        var budgets = plan.Budgets;
        // Write is preferred over Summarize; with neither, nothing can be drafted.
        var write = _ctx.Write ?? _ctx.Summarize
                    ?? throw new AgentToolException("문안을 쓸 LLM이 없습니다.");

        var roles = budgets.Select(b => b.Role).ToList();
        var drafts = new List<CardDraft>();
        // Example: 10 cards with a batch size of 4 give batches of 4, 4 and 2.
        var batches = plan.AllCards.Chunk(WriteBatchSize).ToList();

        for (var index = 0; index < batches.Count; index++)
        {
            if (batches.Count > 1) Status($"카드 문안 작성 {index + 1}/{batches.Count}");

            // A card whose document has no brief gets only its budget text.
            var request = CardFillPrompts.WriterRequest(batches[index].Select(
                    c => (c, PositionBudgetText(plan, c) + "\n" +
                          (c.Document != null && briefs.TryGetValue(c.Document, out var b) ? b : "")))
                .ToList(), plan.TitleBudget, budgets, plan.Sample);

            for (var attempt = 1; attempt <= 2; attempt++)
            {
                var answer = await write(
                    "너는 국가 R&D 착수보고 슬라이드의 카드 문안을 쓰는 편집자다.\r\n" +
                    "각 과제의 원문 요점을 받아 카드에 들어갈 문안을 쓴다.\r\n\r\n" +
                    "규칙\r\n" +
                    "- 원문 요점에 있는 사실만 쓴다. 숫자·고유명사를 바꾸지 않는다.\r\n" +
                    "- 개조식 명사형으로 끝낸다(\"~개발\", \"~구축\", \"~부재\", \"~곤란\"). 문장 끝에 마침표를 쓰지 않는다.\r\n" +
                    "- 상자마다 주어진 줄 예산을 지킨다. 항목 하나의 길이가 한 줄 글자 수를 넘으면 줄을 하나 더 쓰는 것으로 계산한다.\r\n" +
                    "- 한 단어만 다음 줄로 넘어가지 않게, 항목 길이를 한 줄 글자 수의 배수에 가깝게 맞추거나 한 줄 안에 끝낸다.\r\n" +
                    "- 제목은 과제명을 그대로 쓰되 \"기획\", \"기획보고서\" 같은 문서 종류는 뺀다.\r\n" +
                    "- 답은 JSON 하나만 쓴다. 설명·머리말·코드블록 표시를 붙이지 않는다.",
                    request, ct);

                try
                {
                    // Drafts are added only when the whole batch parses, and they keep batch
                    // order.
                    drafts.AddRange(CardFillPrompts.ParseDrafts(answer, roles));
                    break;
                }
                catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException)
                {
                    // 형식이 틀어진 답은 같은 요청을 한 번 더 보낸다
                    if (attempt >= 2)
                    {
                        // The failed batch is named by its card numbers.
                        report.Append($"카드 {string.Join("·", batches[index].Select(c => c.Number))} 문안을 읽지 못함: {ex.Message}\n");
                        break;
                    }

                    report.Append($"문안 JSON 해석 실패, 다시 요청: {ex.Message}\n");
                    // The note is added at most once, because there are only two attempts.
                    request += "\n\n앞의 답은 JSON으로 읽을 수 없었다. 형식대로 JSON 하나만 답한다.";
                }
            }
        }

        return drafts;
    }
}
