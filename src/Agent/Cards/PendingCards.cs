using ValdeVo.Agent.Cards;

namespace ValdeVo.Agent.Cards;

/// <summary>
/// Carries an un–confirmed card plan from the preview turn to the confirming turn.
///
/// <see cref="Plan"/> is the previewed card plan. <see cref="Prompt"/> is the preview user
/// message that produced it.
/// </summary>
public sealed record PendingCards(CardPipeline.CardPlan Plan, string Prompt);
