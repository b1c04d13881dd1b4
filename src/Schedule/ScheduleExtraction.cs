/*
 * Immutable records model a schedule: groups hold named sections, sections hold tasks with parsed
 * dates plus their original text.
 */
namespace ValdeVo.Schedule;

public record ScheduleTask(string Name, DateTime Start, DateTime End, string StartText, string EndText);

public record ScheduleSection(string Name, IReadOnlyList<ScheduleTask> Tasks);

public record ScheduleGroup(string Number, string Name, IReadOnlyList<ScheduleSection> Sections)
{
    public IEnumerable<ScheduleTask> Tasks => Sections.SelectMany(s => s.Tasks);

    /// <summary>
    /// True when at least one section has a non-empty name, so a group whose sections are all
    /// unnamed reports false.
    /// </summary>
    public bool HasSubsections => Sections.Any(s => s.Name.Length > 0);
}

public record ScheduleMilestone(string Name, DateTime Date, string DateText);
