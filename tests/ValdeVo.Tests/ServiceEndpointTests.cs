using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using ValdeVo.Application;
using Xunit;

namespace ValdeVo.Tests;

[Collection("environment")]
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
    }
}
