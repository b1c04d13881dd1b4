using System.Collections.Generic;

namespace ValdeVo.Schedule;

/// <summary>A named group of <see cref="ScheduleMilestone"/> entries.</summary>
public record MilestoneGroup(
    string Label,
    string Name,
    IReadOnlyList<ScheduleMilestone> Milestones);
