/*
 * Records an update check's outcome and the manifest it read.
 */
namespace ValdeVo.Infrastructure;

public sealed record UpdateCheckResult(bool IsUpdateAvailable, UpdateManifest? Manifest, string Message);

public sealed record UpdateManifest(string Version, string PackageUrl, string Sha256);
