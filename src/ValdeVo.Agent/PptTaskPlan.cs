namespace ValdeVo.Agent;

/// <summary>모델이 작성하는 다단계 작업계획.</summary>
public sealed record PptTaskPlan(
    string Summary,
    bool RequiresApproval,
    IReadOnlyList<PptPlanCommand> Commands,
    IReadOnlyList<string> Warnings);
