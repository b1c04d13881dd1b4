/*
 * Carries one agent turn's run result, before/after thumbnail lists, change descriptions and
 * optional per-model call counts with usage.
 */
using ValdeVo.Agent;
using ValdeVo.Llm;

namespace ValdeVo.Application;

public sealed record AgentTurnResult(
    AgentRunResult Run,
    IReadOnlyList<string> BeforeThumbnails,
    IReadOnlyList<string> AfterThumbnails,
    IReadOnlyList<string> Changes,
    IReadOnlyDictionary<string, (int Calls, LlmUsage Usage)>? UsageByModel = null)
{
    /// <summary>
    /// Empty unless an object initializer sets it.
    /// </summary>
    public IReadOnlyList<int> AfterSlides { get; init; } = [];
}
