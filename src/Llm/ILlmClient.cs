/*
 * Defines the contract and data records for a chat-completion LLM client: a request carries
 * messages plus optional tools and tool choice, and a completion returns text, tool calls, finish
 * reason and token usage. `UnavailableLlmClient` fails every call with a configuration_error
 * `LlmException`. `MeteredLlmClient` wraps another client and adds the usage of each successful
 * non-streaming completion to a shared `UsageMeter`, keyed by model. Streaming and connection
 * tests pass through it unmetered. `UsageMeter` guards its per-model totals with a lock, and its
 * static helpers compare and format snapshots taken from it.
 */
namespace ValdeVo.Llm;

using System.Text.Json;

/// <summary>채팅 완성 API를 말하는 LLM 클라이언트.</summary>
public interface ILlmClient
{
    Task<LlmCompletion> CompleteAsync(LlmRequest request, CancellationToken cancellationToken = default);

    IAsyncEnumerable<LlmStreamEvent> StreamAsync(LlmRequest request, CancellationToken cancellationToken = default);

    Task TestConnectionAsync(CancellationToken cancellationToken = default);
}

public sealed record LlmRequest(IReadOnlyList<LlmMessage> Messages, string? Model = null, int? MaxOutputTokens = null)
{
    public IReadOnlyList<LlmToolDefinition>? Tools { get; init; }
    public string? ToolChoice { get; init; }
}

/// <summary>대화의 한 메시지. Role은 system·user·assistant·tool.</summary>
public sealed record LlmMessage(string Role, string Content)
{
    public IReadOnlyList<LlmToolCall>? ToolCalls { get; init; }
    public string? ToolCallId { get; init; }
    public IReadOnlyList<string>? ImageDataUrls { get; init; }

    /// <summary>
    /// A null content becomes an empty string, so messages built through these factories never
    /// carry a null `Content`.
    /// </summary>
    public static LlmMessage System(string content) => new("system", content ?? "");
    public static LlmMessage User(string content) => new("user", content ?? "");
    /// <summary>
    /// An empty tool-call list is stored as null, so "no tool calls" has a single representation
    /// downstream.
    /// </summary>
    public static LlmMessage Assistant(string? content, IReadOnlyList<LlmToolCall>? toolCalls = null)
        => new("assistant", content ?? "") { ToolCalls = toolCalls is { Count: > 0 } ? toolCalls : null };
    public static LlmMessage Tool(string toolCallId, string content) => new("tool", content ?? "") { ToolCallId = toolCallId };
}

public sealed record LlmToolCall(string Id, string Name, string ArgumentsJson);

/// <summary>모델에게 주는 도구 하나. ParametersSchema는 JSON Schema 텍스트.</summary>
public sealed record LlmToolDefinition(string Name, string Description, string ParametersSchema);

public enum LlmStreamEventKind { Delta, Completed }

public sealed record LlmUsage(int PromptTokens, int CompletionTokens)
{
    /// <summary>
    /// Starting value for every sum in `UsageMeter`, both for new models and for `Total`.
    /// </summary>
    public static readonly LlmUsage Zero = new(0, 0);

    public int TotalTokens => PromptTokens + CompletionTokens;

    public static LlmUsage operator +(LlmUsage a, LlmUsage b)
        => new(a.PromptTokens + b.PromptTokens, a.CompletionTokens + b.CompletionTokens);
}

public sealed record LlmCompletion(
    string? Content,
    IReadOnlyList<LlmToolCall> ToolCalls,
    string? FinishReason,
    LlmUsage Usage,
    string? RequestId = null,
    string? Model = null);

public sealed record LlmStreamEvent(
    LlmStreamEventKind Kind,
    string? Content = null,
    string? RequestId = null,
    string? Route = null,
    string? Model = null,
    JsonElement? Usage = null);

/// <summary>
/// `ErrorCode` and `StatusCode` are optional; callers here set only `ErrorCode`, to
/// "configuration_error".
/// </summary>
public sealed class LlmException : Exception
{
    public LlmException(string message, string? errorCode = null, int? statusCode = null, Exception? inner = null)
        : base(message, inner)
    {
        ErrorCode = errorCode;
        StatusCode = statusCode;
    }

    public string? ErrorCode { get; }
    public int? StatusCode { get; }
}

/// <summary>설정 자체가 불완전(호스트 미지정 등)할 때 모든 호출을 configuration_error로 실패시키는 구현.</summary>
public sealed class UnavailableLlmClient(string reason) : ILlmClient
{
    public string Reason { get; } = reason;

    public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The await makes this an async iterator, so the exception is raised when enumeration
        // first advances, not when `StreamAsync` is called.
        await Task.CompletedTask;
        throw new LlmException(Reason, "configuration_error");
#pragma warning disable CS0162 // 반복기로 만들기 위한 것: 이 줄에는 오지 않는다.
        yield break;
#pragma warning restore CS0162
    }

    /// <summary>
    /// Returns a faulted task instead of throwing, so the error surfaces only when the caller
    /// awaits.
    /// </summary>
    public Task<LlmCompletion> CompleteAsync(LlmRequest request, CancellationToken cancellationToken = default)
        => Task.FromException<LlmCompletion>(new LlmException(Reason, "configuration_error"));

    public Task TestConnectionAsync(CancellationToken cancellationToken = default)
        => Task.FromException(new LlmException(Reason, "configuration_error"));
}

/// <summary>모델별 토큰 사용량 누적. 호출 결과에서 가져온 숫자만 더하므로 추정이 섞이지 않는다.</summary>
public sealed class UsageMeter
{
    /// <summary>
    /// The ordinal comparer makes model IDs that differ only in case count as separate entries.
    /// </summary>
    private readonly Dictionary<string, (int Calls, LlmUsage Usage)> _byModel =
        new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public void Add(string model, LlmUsage usage)
    {
        lock (_lock)
        {
            // A model's first call starts from (0, Zero). For example, calls reporting (100,20)
            // and then (50,10) leave (2 calls, 150 prompt, 30 completion).
            var (calls, prev) = _byModel.GetValueOrDefault(model, (0, LlmUsage.Zero));
            _byModel[model] = (calls + 1, prev + usage);
        }
    }

    public IReadOnlyDictionary<string, (int Calls, LlmUsage Usage)> Snapshot()
    {
        // Returns a copy made under the lock, so callers can enumerate it while other threads keep
        // adding.
        lock (_lock) return new Dictionary<string, (int, LlmUsage)>(_byModel);
    }

    public LlmUsage Total
    {
        get { lock (_lock) return _byModel.Values.Aggregate(LlmUsage.Zero, (a, v) => a + v.Usage); }
    }

    /// <summary>두 스냅샷의 차이.</summary>
    public static IReadOnlyDictionary<string, (int Calls, LlmUsage Usage)> Delta(
        IReadOnlyDictionary<string, (int Calls, LlmUsage Usage)> before,
        IReadOnlyDictionary<string, (int Calls, LlmUsage Usage)> after)
        => after.Select(kv =>
            {
                // A model missing from `before` is treated as starting from zero calls and zero
                // tokens.
                var (bc, bu) = before.GetValueOrDefault(kv.Key, (0, LlmUsage.Zero));
                return (kv.Key, (kv.Value.Calls - bc,
                    new LlmUsage(kv.Value.Usage.PromptTokens - bu.PromptTokens,
                                 kv.Value.Usage.CompletionTokens - bu.CompletionTokens)));
            })
            .Where(x => x.Item2.Item1 > 0)
            .ToDictionary(x => x.Key, x => x.Item2);

    /// <summary>
    /// Orders models by total tokens, largest first, and joins them with commas; N0 formatting
    /// follows the current culture's digit grouping.
    /// </summary>
    public static string Describe(IReadOnlyDictionary<string, (int Calls, LlmUsage Usage)> usage)
        => usage.Count == 0
            ? "LLM 호출 없음"
            : string.Join(", ", usage.OrderByDescending(kv => kv.Value.Usage.TotalTokens)
                .Select(kv => $"{kv.Key} {kv.Value.Calls}회 {kv.Value.Usage.TotalTokens:N0}토큰(입력 {kv.Value.Usage.PromptTokens:N0}/출력 {kv.Value.Usage.CompletionTokens:N0})"));
}

/// <summary>호출 결과를 <see cref="UsageMeter"/>에 적는 데코레이터. 모델 ID는 Request.Model 우선, 없으면 기본 모델.</summary>
public sealed class MeteredLlmClient(ILlmClient inner, UsageMeter meter, string defaultModel) : ILlmClient
{
    public UsageMeter Meter { get; } = meter;

    public async Task<LlmCompletion> CompleteAsync(LlmRequest request, CancellationToken cancellationToken = default)
    {
        // If the inner call throws, nothing is recorded, so the meter counts only completions that
        // returned.
        var completion = await inner.CompleteAsync(request, cancellationToken);
        // The key is the requested model or the default, not the model the completion reports.
        meter.Add(request.Model ?? defaultModel, completion.Usage);
        return completion;
    }

    /// <summary>
    /// Streamed calls are forwarded without touching the meter.
    /// </summary>
    public IAsyncEnumerable<LlmStreamEvent> StreamAsync(LlmRequest request, CancellationToken cancellationToken = default)
        => inner.StreamAsync(request, cancellationToken);

    public Task TestConnectionAsync(CancellationToken cancellationToken = default) => inner.TestConnectionAsync(cancellationToken);
}
