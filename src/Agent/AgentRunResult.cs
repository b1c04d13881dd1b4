using ValdeVo.Llm;
using ValdeVo.PowerPoint;

namespace ValdeVo.Agent;

/// <summary>Issue d'une session : raison d'arrêt, résumé, tours effectués, consommation et issues restantes.</summary>
public sealed record AgentRunResult(
    AgentStopReason Reason,
    string Summary,
    int Turns,
    LlmUsage Usage,
    IReadOnlyList<LintIssue> RemainingIssues);

/// <summary>Événement de progression de la session, destiné à l'affichage.</summary>
public sealed record AgentEvent(
    AgentEventKind Kind,
    string Text,
    string? ToolName = null,
    bool IsError = false);

/// <summary>
/// Finished means an accepted finish. UserIntervened comes from PptUserInterventionException.
/// TokenLimit counts the whole session.
/// </summary>
public enum AgentStopReason { Finished, AnsweredWithoutTools, UserIntervened, TokenLimit, TurnLimit }

/// <summary>
/// Compacted is reported only when at least one tool result was shortened.
/// </summary>
public enum AgentEventKind { Thinking, Message, ToolStarted, ToolFinished, Compacted }
