namespace ValdeVo.Agent;

/// <summary>모델이 작성하는 다단계 작업계획.</summary>
public sealed record PptTaskPlan(
    string Summary,
    bool RequiresApproval,
    IReadOnlyList<PptPlanCommand> Commands,
    IReadOnlyList<string> Warnings);

/// <summary>작업계획의 명령 하나. 명령마다 쓰는 칸만 채운다.</summary>
public sealed record PptPlanCommand(
    string Name,
    int? SlideIndex = null,
    string? Reason = null,
    int? SourceSlideIndex = null,
    int? InsertAfterSlideIndex = null,
    string? ShapeName = null,
    string? NewText = null,
    string? ExpectedText = null);
