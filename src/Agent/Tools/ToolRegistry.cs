using System.Text.Json;
using ValdeVo.Llm;

namespace ValdeVo.Agent.Tools;

/// <summary>What a tool sends back to the model. Errors come back as readable text,
/// never as exceptions — the model can often correct itself given the message.
/// Pipeline bugs still throw; those are not its problem.</summary>
public sealed record ToolOutcome(string Content, bool IsError);

/// <summary>The set the model can call, with one dispatch point. Turns unknown
/// names and malformed arguments into outcomes the model can act on.</summary>
public sealed class ToolRegistry
{
    private readonly Dictionary<string, AgentTool> _tools = new(StringComparer.Ordinal);

    public ToolRegistry(IEnumerable<AgentTool> tools)
    {
        // Names compare ordinally, so case matters. A later tool with the same name replaces an
        // earlier one.
        foreach (var tool in tools) _tools[tool.Name] = tool;
    }

    public IReadOnlyCollection<AgentTool> Tools => _tools.Values;

    public IReadOnlyList<LlmToolDefinition> Definitions() =>
        _tools.Values.Select(t => t.ToDefinition()).ToList();

    public bool TryGet(string name, out AgentTool tool) => _tools.TryGetValue(name, out tool!);

    public async Task<ToolOutcome> ExecuteAsync(
        AgentToolContext context, LlmToolCall call, CancellationToken cancellationToken)
    {
        if (!_tools.TryGetValue(call.Name, out var tool))
        {
            return new ToolOutcome($"오류: '{call.Name}' 도구는 없습니다. 사용 가능: " +
                                   string.Join(", ", _tools.Keys), IsError: true);
        }

        JsonDocument document;
        try
        {
            // Empty or blank arguments parse as an empty object, so a call without arguments still
            // reaches tools that need none.
            document = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(call.ArgumentsJson) ? "{}" : call.ArgumentsJson);
        }
        catch (JsonException ex)
        {
            return new ToolOutcome($"오류: 인자가 올바른 JSON이 아닙니다 — {ex.Message}", IsError: true);
        }

        // The document stays open until the tool's await completes, because RootElement is only
        // valid while its document is undisposed.
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return new ToolOutcome("오류: 인자는 JSON 객체여야 합니다.", IsError: true);

            // Backstop behind the prompt: fails the CALL, never the chat or the deck.
            if (tool.Writes && context.InPlace &&
                ProtectedSlide(context, document.RootElement) is { } protectedSlide)
            {
                return new ToolOutcome(
                    $"오류: {protectedSlide}쪽은 원래 있던 쪽이라 고치지 않습니다(열린 PowerPoint에서 바로 작업 중). " +
                    $"새 쪽을 만들어 작업하세요. 사용자가 그 쪽 번호를 적어 요청하면 고칠 수 있습니다.",
                    IsError: true);
            }

            try
            {
                var content = await tool.Execute(context, document.RootElement, cancellationToken)
                                         .ConfigureAwait(false);
                return new ToolOutcome(content, IsError: false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller instead of becoming an error outcome.
                throw;
            }
            catch (Services.PptUserInterventionException)
            {
                // Manual setup is not an error and must not be handed back to the
                // model as one — it would try to "correct" a working deck.
                throw;
            }
            catch (AgentToolException ex)
            {
                return new ToolOutcome("오류: " + ex.Message, IsError: true);
            }
            catch (Exception ex)
            {
                // An intervention wrapped inside another exception is unwrapped and rethrown, so
                // it is never reported to the model as a failed call.
                if (ex.GetBaseException() is Services.PptUserInterventionException user)
                    throw user;
                return new ToolOutcome($"오류: {call.Name} 실행 실패 — {ex.GetBaseException().Message}",
                    IsError: true);
            }
        }
    }

    /// <summary>The first target slide a WRITE could not change without breaking
    /// the open PowerPoint. A slide made this session may be edited; a slide the
    /// user already had may not, unless its original index is explicitly permitted.</summary>
    public static int? ProtectedSlide(AgentToolContext context, JsonElement args)
    {
        var targets = new List<int>();
        if (ToolArgs.OptionalIntOrNull(args, "slide") is { } one) targets.Add(one);
        if (ToolArgs.OptionalIntOrNull(args, "from_slide") is { } from)
        {
            var to = ToolArgs.OptionalIntOrNull(args, "to_slide") ?? from;
            // The range may run in either direction, and a missing to_slide means one slide: from
            // 5 to 3 checks 3, 4 and 5.
            for (var target = Math.Min(from, to); target <= Math.Max(from, to); target++)
                targets.Add(target);
        }

        foreach (var target in targets)
        {
            // Targets are checked in order, the single slide first. The first one that was neither
            // created this session nor permitted is returned.
            if (!context.Origins.IsCreated(target) &&
                !context.PermittedOriginalSlides.Contains(context.Origins.OriginalIndexOf(target)))
                return target;
        }
        return null;
    }
}
