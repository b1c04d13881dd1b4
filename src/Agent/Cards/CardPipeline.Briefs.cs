/*
 * Builds one brief per distinct source document named by the cards, keyed without regard to case.
 * Each document's excerpts are read on a worker thread. When a summarizer exists and the excerpts
 * are non-empty, they are condensed with a prompt that lists every section label and an item-count
 * range. A semaphore lets at most three documents run at once. The result is empty when no card
 * names a document or no sources are attached.
 */
using ValdeVo.Agent.Tools;
using ValdeVo.Models;
using ValdeVo.PowerPoint;
using ValdeVo.Services;

namespace ValdeVo.Agent.Cards;

public sealed partial class CardPipeline
{
    /// <summary>
    /// 카드에 쓰인 원문마다 요점을 병렬로(세 개씩) 정리한다.
    /// 요약할 LLM이 없거나 발췌가 비면 발췌를 그대로 쓴다
    /// </summary>
    private async Task<Dictionary<string, string>> BriefAllAsync(
        IReadOnlyList<CardSpec> cards, IReadOnlyList<TextBudget> budgets, CancellationToken ct)
    {
        var briefs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var documents = cards.Select(c => c.Document).Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (documents.Count == 0 || _ctx.Sources == null) return briefs;

        // The count range is at least 2 to Paragraphs+2: a budget with 3 paragraphs gives "3~5",
        // and one with 1 paragraph gives "2~3" because Math.Max raises the lower bound.
        var focus = string.Join(", ", budgets.Select(b => $"{b.Label} {Math.Max(b.Paragraphs, 2)}~{b.Paragraphs + 2}개"));
        using var gate = new SemaphoreSlim(3);

        async Task<(string Document, string Brief)> One(string document)
        {
            // The slot is taken before the try, so a cancelled wait never reaches the finally and
            // never releases a slot it did not get.
            await gate.WaitAsync(ct);
            try
            {
                Status($"원문 {document} 요점 정리 중");
                var excerpts = await Task.Run(delegate
                { return _ctx.Sources.Excerpts(document, PptAgentTools.BriefQueries, 2, 14000); }, ct);
                // The brief falls back to the raw excerpt text, which may be an empty string.
                if (excerpts.Length == 0 || _ctx.Summarize == null)
                { return (document, excerpts); }

                var brief = await _ctx.Summarize(
                    $"아래는 국가 R&D 기획보고서의 발췌다. 발표 카드에 넣을 내용을 정리하라.\n" +
                    $"항목: {focus}\n" +
                    "규칙: 발췌에 있는 사실만 쓴다. 각 항목은 개조식 한 줄, 명사형으로 끝낸다. " +
                    "항목마다 근거 쪽을 (p.N)으로 붙인다. 머리말 없이 항목만 쓴다.",
                    excerpts, ct);
                return (document, brief);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // 요점 정리가 실패해도 한 과제 때문에 전체를 멈추지 않는다
                return (document, "(요점 정리 실패: " + ex.Message + ")");
            }
            finally { gate.Release(); }
        }

        // Documents were de-duplicated above, so each one is briefed once and gets exactly one
        // entry.
        foreach (var (document, brief) in await Task.WhenAll(documents.Select(One)))
            briefs[document] = brief;

        return briefs;
    }
}
