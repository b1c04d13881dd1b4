/*
 * Checks for a newer release by fetching a JSON manifest from an HTTPS address, which comes from
 * an environment variable or, failing that, from DotEnv.Load on the app's base directory. The
 * constructor resolves that address once. CheckAsync downloads the manifest, validates it and
 * compares its version with the caller's. It returns a plain result when no address is configured
 * but throws on HTTP or manifest errors. Dispose releases the HTTP client.
 */
using System.Net.Http;
using System.Text.Json;

namespace ValdeVo.Infrastructure;

public sealed class UpdateService : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly Uri? _manifestUri;

    public UpdateService()
    {
        var raw = Environment.GetEnvironmentVariable("VALDEVO_UPDATE_MANIFEST_URL")
            ?? DotEnv.Load(AppContext.BaseDirectory).GetValueOrDefault("VALDEVO_UPDATE_MANIFEST_URL");
        // A missing, relative or non-HTTPS value leaves this null, so CheckAsync reports "not
        // configured" instead of failing.
        _manifestUri = Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;
    }

    public async Task<UpdateCheckResult> CheckAsync(Version currentVersion, CancellationToken cancellationToken = default)
    {
        if (_manifestUri is null) return new(false, null, "자동 업데이트 주소가 설정되지 않았습니다.");
        using var response = await _http.GetAsync(_manifestUri, cancellationToken);
        // A non-success status throws here, before the body is read.
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Web defaults match camelCase JSON names case-insensitively, so "version" binds to
        // Version.
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web), cancellationToken) ?? throw new InvalidDataException("업데이트 manifest가 비어 있습니다.");
        if (!Version.TryParse(manifest.Version, out var latest)) throw new InvalidDataException("업데이트 manifest의 version이 올바르지 않습니다.");
        if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var packageUri) || packageUri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("업데이트 packageUrl은 HTTPS 절대 주소여야 합니다.");
        // Requires exactly 64 hex characters in either case, the length of a 32-byte SHA-256
        // digest.
        if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("업데이트 SHA-256 값이 올바르지 않습니다.");
        // Only a strictly greater version counts; for example, latest 1.3.0 against current 1.2.5
        // reports an update, while an equal version reports up to date.
        return latest > currentVersion ? new(true, manifest, $"ValdeVo {latest} 업데이트를 사용할 수 있습니다.") : new(false, manifest, "최신 버전입니다.");
    }

    public void Dispose() => _http.Dispose();
}
