using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValdeVo.Services;

namespace ValdeVo.Mcp;

/// <summary>
/// Claude Code가 붙는 MCP 서버. http://localhost:{VALDEVO_MCP_PORT, 기본 38701}/mcp/ 에서
/// JSON-RPC 2.0을 POST로 받고 JSON으로 답한다(SSE 없는 Streamable HTTP).
/// </summary>
public sealed class McpServer : IDisposable
{
    private const string ProtocolVersion = "2025-06-18";
    private readonly McpToolCatalog _catalog;
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();

    public McpServer(McpToolCatalog catalog)
    {
        _catalog = catalog;
        // A missing or unparsable port falls back to 38701.
        var port = int.TryParse(Environment.GetEnvironmentVariable("VALDEVO_MCP_PORT"), out var p) ? p : 38701;
        Address = $"http://localhost:{port}/mcp/";
    }

    public string Address { get; }

    /// <summary>시작하지 못했으면 그 까닭. 시작했으면 null.</summary>
    public string? StartError { get; private set; }

    /// <summary>듣기 시작한다. 실패해도 예외를 던지지 않고 StartError에 남긴다.</summary>
    public void Start()
    {
        try
        {
            _listener.Prefixes.Add(Address);
            _listener.Start();
            _ = Task.Run(LoopAsync);
        }
        catch (Exception ex)
        {
            StartError = $"MCP 서버를 시작하지 못했습니다({Address}): {ex.Message}";
        }
    }

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (_stop.IsCancellationRequested || !_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            // Each request runs on its own task, so a slow tool call does not block accepting
            // others. Handlers can therefore run concurrently.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        // Disposing the response sends it, so early returns send only their status code.
        using var response = context.Response;
        try
        {
            if (context.Request.HttpMethod != "POST")
            {
                response.StatusCode = 405;
                return;
            }
            // 브라우저 페이지(다른 출처)가 보낸 요청은 받지 않는다(MCP: 서버는 Origin을 확인한다).
            if (LocalOrigin.IsForeign(context.Request))
            {
                response.StatusCode = 403;
                return;
            }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync();

            JsonNode? request;
            try { request = JsonNode.Parse(body); }
            catch (JsonException) { await WriteAsync(response, Failure(null, -32700, "JSON을 읽지 못했습니다.")); return; }

            var reply = await ReplyAsync(request as JsonObject);
            if (reply is null)
            {
                // 202 with an empty body.
                response.StatusCode = 202; // 알림에는 답하지 않는다.
                return;
            }
            await WriteAsync(response, reply);
        }
        catch (Exception ex)
        {
            PptDiagnosticLog.Write("mcp", "요청 처리 실패: " + ex.GetBaseException().Message);
            // Setting the status can throw once writing has started. In that case only the log
            // entry remains.
            try { response.StatusCode = 500; } catch (InvalidOperationException) { }
        }
    }

    private async Task<JsonObject?> ReplyAsync(JsonObject? request)
    {
        // The id is cloned because a JsonNode can have only one parent, and it is placed into the
        // reply.
        var id = request?["id"]?.DeepClone();
        var method = (string?)request?["method"];
        if (method is null) return Failure(id, -32600, "method가 없습니다.");
        // Only id-less notifications go unanswered. Any other id-less request still gets a reply
        // with a null id.
        if (id is null && method.StartsWith("notifications/", StringComparison.Ordinal)) return null;

        switch (method)
        {
            case "initialize":
                return Success(id, new JsonObject
                {
                    ["protocolVersion"] = (string?)request!["params"]?["protocolVersion"] ?? ProtocolVersion,
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject { ["name"] = "valdevo", ["version"] = typeof(McpServer).Assembly.GetName().Version?.ToString() ?? "1.0" },
                });
            case "ping":
                return Success(id, new JsonObject());
            case "tools/list":
                return Success(id, new JsonObject
                {
                    ["tools"] = new JsonArray(_catalog.Tools.Select(t => (JsonNode)new JsonObject
                    {
                        ["name"] = t.Name,
                        ["description"] = t.Description,
                        ["inputSchema"] = t.InputSchema.DeepClone(),
                    }).ToArray()),
                });
            case "tools/call":
                var name = (string?)request!["params"]?["name"];
                if (name is null) return Failure(id, -32602, "params.name이 없습니다.");
                // Missing arguments become an empty object.
                var arguments = JsonSerializer.SerializeToElement(request["params"]?["arguments"] ?? new JsonObject());
                // Tool calls are cancelled only when the server is disposed, not when the client
                // disconnects.
                var result = await _catalog.CallAsync(name, arguments, _stop.Token);
                return Success(id, new JsonObject
                {
                    ["content"] = new JsonArray(result.Content.Select(c => (JsonNode)(c.Png is { } png
                        ? new JsonObject { ["type"] = "image", ["mimeType"] = "image/png", ["data"] = Convert.ToBase64String(png) }
                        : new JsonObject { ["type"] = "text", ["text"] = c.Text ?? "" })).ToArray()),
                    ["isError"] = result.IsError,
                });
            default:
                return Failure(id, -32601, $"'{method}' 메서드는 없습니다.");
        }
    }

    private static JsonObject Success(JsonNode? id, JsonObject result)
        => new() { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

    private static JsonObject Failure(JsonNode? id, int code, string message)
        => new() { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    private static async Task WriteAsync(HttpListenerResponse response, JsonObject reply)
    {
        response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        await response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose()
    {
        // Cancel before Close, so that the exception GetContextAsync throws on close hits the stop
        // filter in LoopAsync and ends the loop.
        _stop.Cancel();
        try { _listener.Close(); } catch (ObjectDisposedException) { }
    }
}
