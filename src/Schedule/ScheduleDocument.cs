using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdeVo.Schedule;

/// <summary>
/// A complete schedule: a title plus ordered <see cref="ScheduleGroup"/> bars and
/// named <see cref="MilestoneGroup"/> entries.
/// </summary>
public record ScheduleDocument(
    string Title,
    IReadOnlyList<ScheduleGroup> Groups,
    IReadOnlyList<MilestoneGroup> MilestoneGroups)
{
    /// <summary>All bars across all groups, in document order.</summary>
    public IEnumerable<ScheduleTask> AllTasks => Groups.SelectMany(g => g.Tasks);

    /// <summary>Earliest bar or milestone date.</summary>
    public DateTime First =>
        AllTasks.Select(t => t.Start)
                .Concat(MilestoneGroups.SelectMany(m => m.Milestones).Select(m => m.Date))
                .Min();

    /// <summary>Latest bar or milestone date.</summary>
    public DateTime Last =>
        AllTasks.Select(t => t.End)
                .Concat(MilestoneGroups.SelectMany(m => m.Milestones).Select(m => m.Date))
                .Max();
}
