namespace ValdeVo.Llm;

using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValdeVo.Infrastructure;

/// <summary>Peldatia 게이트웨이 접속 설정. 환경변수가 먼저, 없으면 실행 폴더부터 위로 찾은 .env.</summary>
public sealed record PeldatiaLlmOptions(
    string BaseUrl, string? ApiKey, string Model, string AgentModel, string VisionModel, string? WriterModel)
{
    public static PeldatiaLlmOptions FromEnvironment(string baseDirectory)
    {
        var file = DotEnv.Load(baseDirectory);
        // An environment variable wins over the .env file. An empty value counts as unset in
        // either place, so an empty variable falls through to the file.
        string? Get(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value
            : file.TryGetValue(name, out var fromFile) && fromFile.Length > 0 ? fromFile : null;

        var baseUrl = Get("PELDATIA_BASE_URL")
            ?? throw new InvalidOperationException("PELDATIA_BASE_URL이 설정되지 않았습니다(환경변수 또는 .env).");
        var model = Get("PELDATIA_MODEL") ?? "gpt-5.5";
        return new PeldatiaLlmOptions(baseUrl.TrimEnd('/'), Get("PELDATIA_API_KEY"), model,
            Get("PELDATIA_AGENT_MODEL") ?? model, Get("PELDATIA_VISION_MODEL") ?? model, Get("PELDATIA_WRITER_MODEL"));
    }
}

/// <summary>OpenAI 방식 chat completions(POST {base}/chat/completions)를 말하는 클라이언트.</summary>
public sealed class PeldatiaLlmClient : ILlmClient, IDisposable
{
    private readonly PeldatiaLlmOptions _options;
    /// <summary>
    /// With ResponseHeadersRead this timeout covers only the wait for headers. Reading the stream
    /// after that is not limited by it.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public PeldatiaLlmClient(PeldatiaLlmOptions options)
    {
        _options = options;
        if (options.ApiKey is { Length: > 0 } key)
            _http.DefaultRequestHeaders.Authorization = new("Bearer", key);
    }

    public async Task<LlmCompletion> CompleteAsync(LlmRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(request, stream: false, cancellationToken);
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken))!;
        var choice = (body["choices"] as JsonArray)?.FirstOrDefault();
        var message = choice?["message"];
        var calls = (message?["tool_calls"] as JsonArray ?? [])
            .Select(c => new LlmToolCall((string?)c!["id"] ?? "", (string?)c["function"]?["name"] ?? "",
                (string?)c["function"]?["arguments"] ?? "{}"))
            .ToList();
        return new LlmCompletion((string?)message?["content"], calls, (string?)choice?["finish_reason"],
            Usage(body["usage"]), (string?)body["id"], (string?)body["model"]);
    }

    public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(request, stream: true, cancellationToken);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // Lines other than data lines, such as blank lines, comments and event names, are
            // skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var data = line[5..].Trim();
            // [DONE] ends the stream even if more lines follow.
            if (data == "[DONE]") break;
            var chunk = JsonNode.Parse(data)!;
            if ((string?)(chunk["choices"] as JsonArray)?.FirstOrDefault()?["delta"]?["content"] is { Length: > 0 } text)
                yield return new LlmStreamEvent(LlmStreamEventKind.Delta, text, (string?)chunk["id"], Model: (string?)chunk["model"]);
            // Usage chunks are requested through stream_options in SendAsync. The usage is copied
            // into a JsonElement so it does not depend on the parsed node.
            if (chunk["usage"] is JsonObject usage)
                yield return new LlmStreamEvent(LlmStreamEventKind.Completed, null, (string?)chunk["id"],
                    Model: (string?)chunk["model"], Usage: JsonSerializer.Deserialize<JsonElement>(usage.ToJsonString()));
        }
    }

    public async Task TestConnectionAsync(CancellationToken cancellationToken = default)
        => await CompleteAsync(new LlmRequest([LlmMessage.User("ping")], _options.Model, 1), cancellationToken);

    private async Task<HttpResponseMessage> SendAsync(LlmRequest request, bool stream, CancellationToken cancellationToken)
    {
        var body = new JsonObject
        {
            ["model"] = request.Model ?? _options.Model,
            ["messages"] = new JsonArray(request.Messages.Select(Message).ToArray()),
        };
        if (request.MaxOutputTokens is { } max) body["max_tokens"] = max;
        if (request.Tools is { Count: > 0 } tools)
        {
            body["tools"] = new JsonArray(tools.Select(t => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = t.Name,
                    ["description"] = t.Description,
                    ["parameters"] = JsonNode.Parse(t.ParametersSchema),
                },
            }).ToArray());
            // tool_choice is sent only together with a non-empty tool list.
            if (request.ToolChoice is { } choice) body["tool_choice"] = choice;
        }
        if (stream)
        {
            body["stream"] = true;
            body["stream_options"] = new JsonObject { ["include_usage"] = true };
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Post, _options.BaseUrl + "/chat/completions")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            }, stream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            throw new LlmException($"LLM 서버에 연결하지 못했습니다: {ex.Message}", "connection_error", inner: ex);
        }
        // On success the caller owns the response and disposes it.
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            JsonNode? error = null;
            // A non-JSON error body is tolerated. The message then falls back to the status code
            // and the raw text.
            try { error = JsonNode.Parse(text)?["error"] as JsonObject; } catch (JsonException) { }
            throw new LlmException((string?)error?["message"] ?? $"LLM 요청 실패 ({(int)response.StatusCode}): {text}",
                error?["code"]?.ToString(), (int)response.StatusCode);
        }
    }

    private static JsonNode Message(LlmMessage message)
    {
        var node = new JsonObject { ["role"] = message.Role };
        if (message.ImageDataUrls is { Count: > 0 } images)
        {
            // With images, content becomes a parts array: the text part first, then one image_url
            // part per URL.
            var parts = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = message.Content });
            foreach (var url in images)
                parts.Add(new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = url } });
            node["content"] = parts;
        }
        else node["content"] = message.Content;
        if (message.ToolCalls is { Count: > 0 } calls)
            node["tool_calls"] = new JsonArray(calls.Select(c => (JsonNode)new JsonObject
            {
                ["id"] = c.Id,
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.ArgumentsJson },
            }).ToArray());
        if (message.ToolCallId is { } id) node["tool_call_id"] = id;
        return node;
    }

    private static LlmUsage Usage(JsonNode? usage)
        => new((int?)usage?["prompt_tokens"] ?? 0, (int?)usage?["completion_tokens"] ?? 0);

    public void Dispose() => _http.Dispose();
}
