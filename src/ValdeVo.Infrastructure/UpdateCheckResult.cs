namespace ValdeVo.Infrastructure;

public sealed record UpdateCheckResult(bool IsUpdateAvailable, UpdateManifest? Manifest, string Message);
