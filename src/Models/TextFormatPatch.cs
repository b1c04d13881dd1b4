namespace ValdeVo.Models;

/// <summary>Whole-shape text-format patch: only non-null members apply, so a caller can change one
/// property alone.</summary>
public record TextFormatPatch(float? Size = null, bool? Bold = null, string? Color = null, float? Spacing = null, string? FontName = null);
