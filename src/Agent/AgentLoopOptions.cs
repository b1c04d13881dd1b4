namespace ValdeVo.Agent;

/// <summary>
/// Paramétrage de la boucle agentique.
/// </summary>
public sealed record AgentLoopOptions
{
    /// <summary>Modèle utilisé par défaut quand la session n'en précise pas.</summary>
    public string Model { get; init; } = "gpt-5.5";

    /// <summary>Budget de tours de conversation.</summary>
    public int MaxTurns { get; init; } = 30;

    /// <summary>Plafond de tokens de completion par tour.</summary>
    public int MaxTokensPerTurn { get; init; } = 2048;

    /// <summary>Tronque le résultat textuel des outils avant ré-injection dans l'historique.</summary>
    public int MaxToolResultChars { get; init; } = 8000;

    /// <summary>Budget global de caractères pour l'historique visible par l'agent.</summary>
    public int ContextCharBudget { get; init; } = 36_000;

    /// <summary>Fenêtre de contexte par défaut, en tokens.</summary>
    public int ContextWindowTokens { get; init; } = 32_768;

    /// <summary>Marge laissée avant le dépassement de fenêtre : la compaction déclenche à fenêtre − marge.</summary>
    public int ContextSafetyTokens { get; init; } = 2_500;

    /// <summary>Plafond de tokens pour la session : au-delà, clôture propre.
    /// <c>0</c> = désactivé.</summary>
    public int MaxSessionTokens { get; init; } = 400_000;

    /// <summary>Nombre de refus de <c>finish</c> tant que des issues de lint restent ouvertes.
    /// <c>0</c> = désactivé.</summary>
    public int LintRejectionsBeforeFinish { get; init; } = 2;

    /// <summary>Sécurité machine : un tour de modèle sans appel de tool
    /// alors que des issues restent ouvertes → nudge avant de conclure.</summary>
    public int NudgesWithoutFinish { get; init; } = 2;
}
