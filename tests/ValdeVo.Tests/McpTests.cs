/*
 * Drives McpServer over plain HTTP with JSON-RPC 2.0 posts. McpClient numbers each request and
 * parses the reply body as JSON. For tools/call it folds the text items into one string next to
 * the isError flag. McpProtocolTests.Start binds a server to a free port chosen through the
 * VALDEVO_MCP_PORT variable, which is read while the server is constructed; McpToolTests reuses
 * Start and McpClient. The protocol test covers the handshake, a notification, refusal of a
 * foreign origin, tool listing, error shapes and a port clash.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValdeVo.Mcp;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

/// <summary>An MCP client for the tests: JSON-RPC over HTTP POST to McpServer on this machine.</summary>
public sealed class McpClient : IDisposable
{
    readonly HttpClient _http;
    readonly McpServer? _server;
    /// <summary>
    /// Last request id used; RpcAsync pre-increments it, so the first request carries id 1 and each
    /// later one the next number.
    /// </summary>
    int _id;

    /// <param name="server">A server this client stops when it is disposed.</param>
    public McpClient(string address, McpServer? server = null)
    {
        _http = new HttpClient { BaseAddress = new Uri(address), Timeout = TimeSpan.FromMinutes(2) };
        // HttpListener on Linux (its managed version) can drop a kept-alive connection between requests: one connection per request.
        _http.DefaultRequestHeaders.ConnectionClose = true;
        _server = server;
    }

    public async Task<JsonNode> RpcAsync(string method, JsonNode? parameters = null)
    {
        // The HTTP status is not checked, so a JSON-RPC error comes back as a node with an error
        // member rather than as an exception.
        var response = await _http.PostAsJsonAsync("", new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++_id, ["method"] = method, ["params"] = parameters });
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    /// <summary>tools/call; returns (the text items joined, isError, the content items).</summary>
    public async Task<(string Text, bool IsError, JsonArray Content)> CallAsync(string tool, object? arguments = null)
    {
        // Null arguments are sent as JSON null. Any other object, anonymous ones included, is
        // serialized to a node. Image items are left out of Text but stay in Content.
        var reply = await RpcAsync("tools/call", new JsonObject { ["name"] = tool, ["arguments"] = arguments is null ? null : JsonSerializer.SerializeToNode(arguments) });
        var result = reply["result"]!;
        var content = result["content"]!.AsArray();
        return (string.Join("\n", content.Where(c => (string?)c!["type"] == "text").Select(c => (string?)c!["text"])), (bool)result["isError"]!, content);
    }

    public void Dispose()
    {
        _http.Dispose();
        // Disposing the client also stops a server passed in, so one using on the client ends a
        // test's server.
        _server?.Dispose();
    }
}

public class McpProtocolTests
{
    internal static McpServer Start(IPptComService ppt, out string address)
    {
        // The port is set only around the constructor and cleared right after, so servers built
        // later without a port do not inherit this one.
        Environment.SetEnvironmentVariable("VALDEVO_MCP_PORT", ServiceEndpointTests.FreePort().ToString());
        var server = new McpServer(new McpToolCatalog(ppt));
        Environment.SetEnvironmentVariable("VALDEVO_MCP_PORT", null);
        server.Start();
        // Start reports a bind failure through StartError rather than by throwing, so a null here
        // means the server is listening.
        Assert.Null(server.StartError);
        address = server.Address;
        return server;
    }

    [Fact]
    public async Task Server_answers_initialize_ping_tools_list_and_reports_errors()
    {
        using var server = Start(new PptComService(), out var address);
        using var client = new McpClient(address);

        // The reply echoes the requested protocol version and advertises a tools capability.
        var init = await client.RpcAsync("initialize", new JsonObject { ["protocolVersion"] = "2025-03-26", ["capabilities"] = new JsonObject() });
        Assert.Equal("2025-03-26", (string?)init["result"]!["protocolVersion"]);
        Assert.NotNull(init["result"]!["capabilities"]!["tools"]);
        using (var http = new HttpClient())
        {
            http.DefaultRequestHeaders.ConnectionClose = true; // as McpClient
            // A message without an id is a notification; the server answers it with 202 Accepted
            // and no JSON-RPC reply.
            var note = await http.PostAsJsonAsync(address, new { jsonrpc = "2.0", method = "notifications/initialized" });
            Assert.Equal(HttpStatusCode.Accepted, note.StatusCode);
            // 브라우저 페이지(다른 출처)가 보낸 요청은 받지 않는다.
            var page = new HttpRequestMessage(HttpMethod.Post, address) { Content = JsonContent.Create(new { jsonrpc = "2.0", id = 99, method = "ping" }) };
            page.Headers.Add("Origin", "https://example.com");
            // Even a plain ping is refused with 403 when the Origin header names another site.
            Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(page)).StatusCode);
        }
        Assert.NotNull((await client.RpcAsync("ping"))["result"]);

        var tools = (await client.RpcAsync("tools/list"))["result"]!["tools"]!.AsArray();
        var names = tools.Select(t => (string)t!["name"]!).ToHashSet();
        // Only part of the catalog is spot-checked here, since the list may hold more tools; every
        // listed tool must declare an object input schema.
        foreach (var expected in new[] { "list_presentations", "open_presentation", "export_pdf", "render_slides", "add_picture", "set_picture_crop",
                     "apply_picture_plan", "compress_pictures", "import_slides", "delete_slides", "move_slide", "set_paragraphs", "list_shapes" })
            Assert.Contains(expected, names);
        Assert.All(tools, t => Assert.Equal("object", (string?)t!["inputSchema"]!["type"]));

        // An unknown tool name and non-object arguments both come back as a normal result with
        // isError set, not as JSON-RPC errors.
        var unknown = await client.CallAsync("no_such_tool", new { });
        Assert.True(unknown.IsError);
        Assert.Contains("no_such_tool", unknown.Text);
        var notObject = await client.RpcAsync("tools/call", new JsonObject { ["name"] = "list_slides", ["arguments"] = new JsonArray(1) });
        Assert.True((bool)notObject["result"]!["isError"]!);
        // -32601 is JSON-RPC's method-not-found code, so resources/list is not served.
        Assert.Equal(-32601, (int)(await client.RpcAsync("resources/list"))["error"]!["code"]!);

        // 같은 포트를 다시 잡으면 시작 오류로 알린다.
        Environment.SetEnvironmentVariable("VALDEVO_MCP_PORT", new Uri(address).Port.ToString());
        // This server tries to bind the port the first server still holds. Start records the
        // failure in StartError instead of throwing.
        using var second = new McpServer(new McpToolCatalog(new PptComService()));
        Environment.SetEnvironmentVariable("VALDEVO_MCP_PORT", null);
        second.Start();
        Assert.NotNull(second.StartError);
    }
}
