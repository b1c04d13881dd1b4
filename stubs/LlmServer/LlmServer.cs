// Stand-in for the Peldatia LLM gateway: a small HTTP server on 127.0.0.1 that speaks the
// OpenAI-style chat-completions protocol (POST /chat/completions)
// and answers deterministically from the request itself, with no fixed replies:
// - the last message is a user message with lines "tool_name {json}" naming offered tools
//   -> those tool calls;
// - the last message is a tool result -> a call of "finish" (when offered) whose summary is
//   made of the results' first lines, else those lines as text;
// - the last user message carries an image -> a description of its size in pixels;
// - otherwise -> the last fenced code block of the last user message, else that message itself.
// Usage counts are computed from the text (about four characters a token).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LlmStandIn;

public sealed class LlmServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _calls;

    /// <summary>Starts on a free port of 127.0.0.1.</summary>
    public LlmServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    /// <summary>The request bodies received, newest last.</summary>
    public List<JsonNode> Requests { get; } = new();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        using var response = context.Response;
        try
        {
            if (context.Request.HttpMethod != "POST" || !context.Request.Url!.AbsolutePath.EndsWith("/chat/completions"))
            {
                Write(response, 404, Error("not found"));
                return;
            }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var request = JsonNode.Parse(reader.ReadToEnd())!;
            lock (Requests) Requests.Add(request);
            var (content, calls) = Answer(request);
            string id = "chatcmpl-" + Interlocked.Increment(ref _calls);
            string model = (string?)request["model"] ?? "";
            var usage = new JsonObject
            {
                ["prompt_tokens"] = Tokens(request["messages"]!.ToJsonString()),
                ["completion_tokens"] = Tokens(content + calls.ToJsonString()),
            };
            usage["total_tokens"] = (int)usage["prompt_tokens"]! + (int)usage["completion_tokens"]!;

            var message = new JsonObject { ["role"] = "assistant", ["content"] = calls.Count > 0 ? null : content };
            if (calls.Count > 0) message["tool_calls"] = calls;
            Write(response, 200, new JsonObject
            {
                ["id"] = id,
                ["object"] = "chat.completion",
                ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["message"] = message, ["finish_reason"] = calls.Count > 0 ? "tool_calls" : "stop",
                }),
                ["usage"] = usage,
            }.ToJsonString());
        }
        catch (Exception ex)
        {
            Write(response, 400, Error(ex.Message));
        }
    }

    private static (string Content, JsonArray Calls) Answer(JsonNode request)
    {
        var messages = request["messages"]!.AsArray();
        var offered = (request["tools"] as JsonArray ?? [])
            .Select(t => (string?)t!["function"]?["name"]).OfType<string>().ToHashSet();
        var calls = new JsonArray();
        var last = messages[^1]!;

        if ((string?)last["role"] == "tool")
        {
            // The tool results after the last assistant message.
            var results = messages.Reverse().TakeWhile(m => (string?)m!["role"] == "tool")
                .Reverse().Select(m => Text(m!["content"]).Split('\n')[0]).ToList();
            string summary = string.Join("\n", results);
            if (!offered.Contains("finish")) return (summary, calls);
            calls.Add(Call(calls.Count, "finish", new JsonObject { ["summary"] = summary }.ToJsonString()));
            return ("", calls);
        }

        var user = messages.LastOrDefault(m => (string?)m!["role"] == "user");
        if (user?["content"] is JsonArray parts && parts.FirstOrDefault(p => (string?)p!["type"] == "image_url") is { } image)
        {
            var (w, h) = PngSize((string)image["image_url"]!["url"]!);
            return ($"그림 크기 {w}×{h} 픽셀", calls);
        }

        string text = Text(user?["content"]);
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            int space = trimmed.IndexOfAny([' ', '\t']);
            var name = space < 0 ? trimmed : trimmed[..space];
            if (!offered.Contains(name)) continue;
            var args = space < 0 ? "{}" : trimmed[space..].Trim();
            JsonNode.Parse(args);
            calls.Add(Call(calls.Count, name, args));
        }
        if (calls.Count > 0) return ("", calls);

        int fence = text.LastIndexOf("```", StringComparison.Ordinal);
        int open = fence > 0 ? text.LastIndexOf("```", fence - 1, StringComparison.Ordinal) : -1;
        if (open >= 0)
        {
            var block = text[(open + 3)..fence];
            int newline = block.IndexOf('\n');
            return ((newline >= 0 ? block[(newline + 1)..] : block).Trim(), calls);
        }
        return (text, calls);
    }

    private static JsonObject Call(int index, string name, string arguments) => new()
    {
        ["id"] = $"call_{index + 1}_{name}",
        ["type"] = "function",
        ["function"] = new JsonObject { ["name"] = name, ["arguments"] = arguments },
    };

    private static string Text(JsonNode? content) => content switch
    {
        JsonArray parts => string.Join("\n", parts.Where(p => (string?)p!["type"] == "text").Select(p => (string?)p!["text"])),
        null => "",
        _ => (string?)content ?? "",
    };

    private static (int Width, int Height) PngSize(string dataUrl)
    {
        var bytes = Convert.FromBase64String(dataUrl[(dataUrl.IndexOf(',') + 1)..]);
        int Big(int i) => (bytes[i] << 24) | (bytes[i + 1] << 16) | (bytes[i + 2] << 8) | bytes[i + 3];
        return bytes.Length >= 24 && bytes[1] == 'P' ? (Big(16), Big(20)) : (0, 0);
    }

    private static int Tokens(string text) => (text.Length + 3) / 4;

    private static string Error(string message)
        => new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["code"] = "bad_request" } }.ToJsonString();

    private static void Write(HttpListenerResponse response, int status, string body)
    {
        response.StatusCode = status;
        response.KeepAlive = false;
        response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(body);
        response.OutputStream.Write(bytes);
    }

    public void Dispose() => _listener.Close();
}
