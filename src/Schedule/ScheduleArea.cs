namespace ValdeVo.Schedule;

/// <summary>
/// The drawing rectangle a schedule is rendered into, in the units of the target surface.
/// </summary>
public record ScheduleArea(float Left, float Top, float Width, float Height)
{
    /// <summary>The default area.</summary>
    public static ScheduleArea Default { get; } = new(33f, 80f, 897f, 424f);
}
