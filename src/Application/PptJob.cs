/*
 * Records one presentation edit job. Its identity, source file, instruction and plan are fixed at
 * creation, while its state, preview, result, error, validation, layout decision and thumbnails
 * can only be set within this assembly.
 */
using ValdeVo.Agent;
using ValdeVo.PowerPoint;
using ValdeVo.Rag;

namespace ValdeVo.Application;

public sealed class PptJob
{
    public required Guid Id { get; init; }
    public required string SourcePath { get; init; }
    public required DateTime SourceLastWriteUtc { get; init; }
    public required string Instruction { get; init; }
    public required PptTaskPlan Plan { get; init; }
    public PptJobState State { get; internal set; }
    public string? Preview { get; internal set; }
    public string? ResultPath { get; internal set; }
    public string? Error { get; internal set; }
    public LayoutValidationResult? Validation { get; internal set; }
    public LayoutDecision? LayoutDecision { get; internal set; }
    public string? ExternalRequestId { get; internal set; }
    /// <summary>
    /// Both thumbnail lists start empty rather than null.
    /// </summary>
    public IReadOnlyList<string> BeforeThumbnails { get; internal set; } = Array.Empty<string>();
    public IReadOnlyList<string> AfterThumbnails { get; internal set; } = Array.Empty<string>();
}

public enum PptJobState { Planned, PreviewReady, Applying, Completed, Cancelled, Failed }
