/*
 * Shape bounds whose four members each default to null when omitted.
 */
namespace ValdeVo.Models;

public record ShapeGeometry(float? Left = null, float? Top = null, float? Width = null, float? Height = null);
