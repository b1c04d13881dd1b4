using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using UpdateStandIn;
using ValdeVo.Application;
using ValdeVo.Infrastructure;
using Xunit;

namespace ValdeVo.Tests;

public class ServiceEndpointTests
{
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task External_endpoint_registers_hands_on_reports_and_activates()
    {
        var port = FreePort();
        Environment.SetEnvironmentVariable("VALDEVO_EXTERNAL_PORT", port.ToString());
        var registry = new ExternalJobRegistry();
        var handed = new List<ExternalRequest>();
        int activated = 0;
        using var endpoint = new ExternalCommandEndpoint(registry, r => { handed.Add(r); return Task.CompletedTask; }, () => activated++);
        endpoint.Start();
        Environment.SetEnvironmentVariable("VALDEVO_EXTERNAL_PORT", null);
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        http.DefaultRequestHeaders.ConnectionClose = true; // as McpClient: no kept-alive connections to HttpListener on Linux

        var posted = await http.PostAsJsonAsync("request", new { id = "job-1", text = "2쪽 제목을 바꿔 줘", file = "a.pptx" });
        Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
        Assert.Equal(new ExternalRequest("job-1", "2쪽 제목을 바꿔 줘", "a.pptx"), Assert.Single(handed));

        registry.Update("job-1", ExternalJobState.Completed, "완료: 결과.pptx");
        var state = await http.GetFromJsonAsync<JsonElement>("request/job-1");
        Assert.Equal(("Completed", "완료: 결과.pptx"), (state.GetProperty("state").GetString(), state.GetProperty("result").GetString()));

        var generated = await (await http.PostAsJsonAsync("request", new { text = "요약" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Received", (await http.GetFromJsonAsync<JsonElement>("request/" + generated.GetProperty("id").GetString())).GetProperty("state").GetString());

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("request/nobody")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("request", new { id = "x" })).StatusCode);
        await http.PostAsync("activate", null);
        Assert.Equal(1, activated);

        // 브라우저 페이지(다른 출처)의 요청은 받지 않고, 이 PC의 페이지는 받는다.
        var page = new HttpRequestMessage(HttpMethod.Post, "request") { Content = JsonContent.Create(new { text = "요약" }) };
        page.Headers.Add("Origin", "https://example.com");
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(page)).StatusCode);
        var local = new HttpRequestMessage(HttpMethod.Post, "request") { Content = JsonContent.Create(new { text = "요약" }) };
        local.Headers.Add("Origin", $"http://localhost:{port}");
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(local)).StatusCode);
        Assert.Equal(3, handed.Count);
    }
}

public class UpdateServiceTests
{
    static async Task<UpdateCheckResult> Check(string? manifest, string current)
    {
        using var server = manifest is null ? null : new ManifestServer(manifest);
        Environment.SetEnvironmentVariable("VALDEVO_UPDATE_MANIFEST_URL", server?.Url);
        try
        {
            using var service = new UpdateService();
            return await service.CheckAsync(Version.Parse(current));
        }
        finally
        {
            Environment.SetEnvironmentVariable("VALDEVO_UPDATE_MANIFEST_URL", null);
        }
    }

    static string Manifest(string version, string url = "https://127.0.0.1/ValdeVo.zip", string? sha = null)
        => JsonSerializer.Serialize(new { version, packageUrl = url, sha256 = sha ?? new string('a', 64) });

    [Fact]
    public async Task Update_check_offers_newer_versions_and_refuses_bad_manifests()
    {
        var newer = await Check(Manifest("2.3.0"), "2.2.20");
        Assert.True(newer.IsUpdateAvailable);
        Assert.Equal("2.3.0", newer.Manifest!.Version);

        var same = await Check(Manifest("2.2.20"), "2.2.20");
        Assert.Equal((false, "최신 버전입니다."), (same.IsUpdateAvailable, same.Message));

        await Assert.ThrowsAsync<InvalidDataException>(() => Check(Manifest("2.3.0", sha: "not-a-hash"), "2.2.20"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Check(Manifest("2.3.0", url: "http://127.0.0.1/ValdeVo.zip"), "2.2.20"));

        var unset = await Check(null, "2.2.20");
        Assert.Equal((false, "자동 업데이트 주소가 설정되지 않았습니다."), (unset.IsUpdateAvailable, unset.Message));
    }
}
