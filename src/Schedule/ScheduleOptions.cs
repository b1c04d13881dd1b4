/*
 * Immutable records carry a schedule's rendering options in and its name, table name, counts and
 * summary out; the enum picks the layout.
 */
using System.Collections.Generic;
namespace ValdeVo.Schedule;
/// <summary>
/// Colour defaults are six-digit hex strings, and Style defaults to Table.
/// </summary>
public record ScheduleOptions(
    ScheduleStyle Style = ScheduleStyle.Table,
    ScheduleArea? Area = null,
    IReadOnlyList<string>? Palette = null,
    string HeaderFill="#0A3671", string SubHeaderFill="#DCE4EF", string BandFill="#F3F6FB",
    string GridColor="#D3DCEA", string Accent="#E46C0A", string TextColor="#1F2937", string FontName="");
public record ScheduleResult(string Name, string TableName, int Rows, int Periods, int OverlayShapes, string Summary);
public enum ScheduleStyle { Table, Gantt, InBar }
