/*
 * Pairs a label with detail text and a Hidden flag (default false).
 */
namespace ValdeVo.Application;
public sealed record ToolLine(string Label, string Detail, bool Hidden = false);
