/*
 * Runs the tool-calling conversation for one user request inside a session. RunAsync records the
 * request along with up to three earlier ones, and sets which original slides may be changed. Each
 * turn it shrinks old tool results to fit a character budget, asks the model, adds up usage, and
 * then nudges, stops, or runs the turn's tool calls in order. A finish call is refused with lint
 * findings a limited number of times. The run ends on an accepted finish summary, the token or
 * turn limit, a plain answer, or user intervention, and every exit goes through Finish, which logs
 * it.
 */
using System.Text.RegularExpressions;
using ValdeVo.Agent.Tools;
using ValdeVo.Llm;
using ValdeVo.PowerPoint;
using ValdeVo.Services;

namespace ValdeVo.Agent;

/// <summary>
/// 도구 호출 루프. 끝낼 때는 finish 도구로 명시한다. 슬라이드를 바꾼 뒤 도구 없이 멈추면 넛지를 넣는다.
/// </summary>
public sealed class AgentLoop
{
    private readonly ILlmClient llm;
    private readonly ToolRegistry tools;
    private readonly AgentLoopOptions options;

    public AgentLoop(ILlmClient llm, ToolRegistry tools, AgentLoopOptions options)
    {
        this.llm = llm;
        this.tools = tools;
        this.options = options;
    }

    public async Task<AgentRunResult> RunAsync(
        AgentSession session,
        string userMessage,
        IProgress<AgentEvent>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Each exit path returns through this local, so every stop reason is logged with its text,
        // turn count and remaining issue messages.
        AgentRunResult Finish(
            AgentStopReason reason, string finalText, int turns, LlmUsage usage, IReadOnlyList<LintIssue> remaining)
        {
            session.Log.Write("result", new
            {
                reason = reason.ToString(),
                text = finalText,
                turns,
                issues = remaining.Select(i => i.Message)
            });
            return new AgentRunResult(reason, finalText, turns, usage, remaining);
        }

        session.Append(LlmMessage.User(userMessage));
        IReadOnlyList<LlmToolDefinition> definitions = tools.Definitions();
        // Counts refused finish calls. Once it reaches LintRejectionsBeforeFinish, finish is
        // accepted without another lint.
        int lintRejections = 0;
        IReadOnlyList<LintIssue>? issues = null;
        // Holds the lint result from the latest finish call that was checked. At the Finished exit
        // this list is reused instead of linting again; when it is null, the slides are linted
        // again.
        IReadOnlyList<LintIssue>? finishIssues = null;
        int nudges = 0;
        LlmUsage runUsage = LlmUsage.Zero;
        // Cleared at the start so that only a summary set during this run can trigger the Finished
        // exit.
        session.Context.FinishSummary = null;
        // The current message was already appended above, so it is filtered out by text, together
        // with the automatic nudges. For earlier requests A, B, C and now D, the context holds
        // three "이전 요청" lines followed by "현재 요청: D".
        List<string> priorRequests = session.Messages
            .Where(m => m.Role == "user" && !m.Content.StartsWith("(자동 안내)", StringComparison.Ordinal)
                && m.Content != userMessage)
            .Select(m => m.Content)
            .TakeLast(3).ToList();
        session.Context.UserRequest = priorRequests.Count == 0
            ? userMessage
            : string.Join("\n", priorRequests.Select(e => "이전 요청: " + e)) + "\n현재 요청: " + userMessage;
        // Only slide numbers in the current message count; numbers mentioned in earlier requests
        // do not.
        session.Context.PermittedOriginalSlides = MentionedSlides(userMessage);
        for (int turn = 1; turn <= options.MaxTurns; turn++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Recomputed every turn, because ObserveContext below feeds real token counts back
            // into the session's estimate.
            int budget = CharBudget(session);
            int compacted = Compact(session.Messages, budget);
            if (compacted > 0)
            {
                progress?.Report(new AgentEvent(AgentEventKind.Compacted, $"오래된 도구 결과 {compacted}건을 줄였습니다."));
            }
            progress?.Report(new AgentEvent(AgentEventKind.Thinking, $"{turn}턴"));
            // Measured after compaction, so the size is paired with the prompt-token count of the
            // request actually sent.
            int sentChars = session.Messages.Sum(m => m.Content.Length);
            LlmCompletion completion;
            try
            {
                completion = await Ask(session, definitions, cancellationToken);
            }
            catch (LlmException error) when (error.Message.Contains("context window", StringComparison.OrdinalIgnoreCase))
            {
                // 계산·실측한 예산이 실제 한도를 넘긴 것이다. 더 줄여 한 번만 다시 묻는다.
                Compact(session.Messages, budget / 2, keepRecent: 2);
                progress?.Report(new AgentEvent(AgentEventKind.Compacted, "문맥 한도를 넘어 이전 결과를 더 줄이고 다시 묻습니다."));
                sentChars = session.Messages.Sum(m => m.Content.Length);
                completion = await Ask(session, definitions, cancellationToken);
            }
            // Calibrates only when the provider reports prompt tokens.
            if (completion.Usage.PromptTokens > 0)
            {
                session.ObserveContext(sentChars, completion.Usage.PromptTokens);
            }
            runUsage += completion.Usage;
            session.AddUsage(completion.Usage);
            // The assistant message with its tool calls must come before the tool results, because
            // each result refers to a call id.
            session.Append(LlmMessage.Assistant(completion.Content, completion.ToolCalls));
            if (!string.IsNullOrWhiteSpace(completion.Content))
            {
                progress?.Report(new AgentEvent(AgentEventKind.Message, completion.Content.Trim()));
            }
            // Nudges only when no tools were called, nudges remain, some slide was changed, and
            // the reply does not ask the user something. Each nudge uses up a turn.
            if (completion.ToolCalls.Count == 0
                && nudges < options.NudgesWithoutFinish && session.Context.Origins.Touched.Count > 0
                && !AsksUser(completion.Content))
            {
                nudges++;
                IReadOnlyList<LintIssue> check = await LintTouchedAsync(session.Context, cancellationToken);
                // If the changed slides lint clean, the plain nudge is sent. Otherwise the lint
                // findings are appended, cut to 3000 characters.
                string nudge = check.Count == 0 ? ContinueNudge
                    : "(자동 안내) 슬라이드를 바꾼 상태입니다. 남은 단계가 있으면 말하지 말고 지금 도구를 호출하세요. "
                    + "다 끝났으면 finish(summary)를 호출하세요. "
                    + "사용자에게 물어볼 것이 있으면 finish의 summary에 적으세요.\n" + Truncate(LayoutLint.Describe(check), MaxNudgeChars);
                session.Append(LlmMessage.User(nudge));
                continue;
            }
            // A reply without tools reaches here when nothing was changed, when the reply asks the
            // user something, or when the nudges are used up.
            if (completion.ToolCalls.Count == 0)
            {
                string text = completion.Content.Trim();
                IReadOnlyList<LintIssue> end = await LintTouchedAsync(session.Context, cancellationToken);
                return Finish(AgentStopReason.AnsweredWithoutTools, text, turn, runUsage, end);
            }
            foreach (LlmToolCall call in completion.ToolCalls)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new AgentEvent(AgentEventKind.ToolStarted, call.ArgumentsJson, call.Name));
                ToolOutcome outcome;
                try
                {
                    outcome = await tools.ExecuteAsync(session.Context, call, cancellationToken);
                }
                catch (PptUserInterventionException stop)
                {
                    session.Append(LlmMessage.Tool(call.Id, "중단: " + stop.Message));
                    // 같은 턴의 남은 호출에도 답을 남긴다. 답 없는 호출이 있으면 다음 요청이 거절된다.
                    foreach (LlmToolCall skipped in completion.ToolCalls.SkipWhile(c => !ReferenceEquals(c, call)).Skip(1))
                        session.Append(LlmMessage.Tool(skipped.Id, "중단: " + stop.Message));
                    progress?.Report(new AgentEvent(AgentEventKind.ToolFinished, stop.Message, call.Name, IsError: true));
                    return Finish(
                        AgentStopReason.UserIntervened, stop.Message, turn, runUsage, Array.Empty<LintIssue>());
                }
                string result = outcome.Content;
                // Every finish call clears the previous finish lint, so findings from a refused
                // finish are not reported for a later accepted one.
                if (call.Name == "finish")
                {
                    finishIssues = null;
                }
                // finish를 받아들이기 전에 바꾼 슬라이드를 한 번 더 점검하고 위반이 있으면 되돌린다.
                if (call.Name == "finish" && !outcome.IsError
                    && lintRejections < options.LintRejectionsBeforeFinish)
                {
                    finishIssues = issues = await LintTouchedAsync(session.Context, cancellationToken);
                    if (issues.Count > 0)
                    {
                        lintRejections++;
                        session.Context.FinishSummary = null;
                        result = "아직 끝낼 수 없습니다. 고친 뒤 다시 finish 하세요.\n" + LayoutLint.Describe(issues);
                        // Marking the call as an error makes the progress report show it as
                        // refused.
                        outcome = outcome with { IsError = true };
                    }
                }
                // Tool results are cut to MaxToolResultChars before they enter the history, and
                // Truncate's note tells the model how much was dropped.
                session.Append(LlmMessage.Tool(call.Id, Truncate(result, options.MaxToolResultChars)));
                progress?.Report(new AgentEvent(AgentEventKind.ToolFinished, result, call.Name, outcome.IsError));
                // Reset after each call, so lint findings from a refused finish do not carry over
                // to the next call.
                issues = null;
            }
            // Checked only after all of the turn's calls have run, so calls listed after finish in
            // the same turn still run.
            if (session.Context.FinishSummary is { } rawReport)
            {
                IReadOnlyList<LintIssue> doneIssues = finishIssues
                    ?? await LintTouchedAsync(session.Context, cancellationToken);
                return Finish(AgentStopReason.Finished, rawReport, turn, runUsage, doneIssues);
            }
            // Compares the session's total usage, which counts across runs, not runUsage. A limit
            // of zero or less turns the check off.
            if (options.MaxSessionTokens > 0 && session.Usage.TotalTokens >= options.MaxSessionTokens)
            {
                IReadOnlyList<LintIssue> stopIssues = await LintTouchedAsync(session.Context, cancellationToken);
                return Finish(AgentStopReason.TokenLimit, "세션 토큰 상한에 도달해 멈췄습니다.", turn, runUsage, stopIssues);
            }
        }
        // Reached only when every turn ended in a nudge or in tool calls without an accepted
        // finish.
        string stopTextOut = $"{options.MaxTurns}턴 상한에 도달해 멈췄습니다.";
        IReadOnlyList<LintIssue> stopIssuesOut = await LintTouchedAsync(session.Context, cancellationToken);
        return Finish(AgentStopReason.TurnLimit, stopTextOut, options.MaxTurns, runUsage, stopIssuesOut);
    }

    /// <summary>
    /// Compact skips messages that start with this prefix, so a result is shortened only once.
    /// </summary>
    public const string ElidedPrefix = "[이전 도구 결과 생략";

    /// <summary>
    /// Starts with the same "(자동 안내)" marker that RunAsync filters out of earlier requests, so
    /// nudges are never taken for user requests.
    /// </summary>
    public const string ContinueNudge = "(자동 안내) 슬라이드를 바꾼 상태입니다. 남은 단계가 있으면 말하지 말고 지금 "
        + "도구를 호출하세요. 다 끝났으면 finish(summary)를 호출하세요. 사용자에게 물어볼 것이 있으면 "
        + "finish의 summary에 적으세요.";

    private const int MaxNudgeChars = 3_000;

    /// <summary>
    /// "20에서 25쪽", "25쪽부터 31쪽까지", "12, 23, 33쪽", "5~9쪽" 같은 범위를 쪽 수 집합으로 푼다.
    /// 범위는 200쪽까지만 펼친다.
    /// </summary>
    public static IReadOnlySet<int> MentionedSlides(string request)
    {
        var slides = new HashSet<int>();
        foreach (Match match in Regex.Matches(request,
            @"(\d{1,3})\s*(?:쪽|페이지|슬라이드)?\s*(?:~|-|–|부터|에서)\s*(\d{1,3})\s*(?:쪽|페이지|슬라이드)"))
        {
            // The upper bound and the 200-page cap are re-parsed from the match on every pass.
            // "1-999쪽" stops after page 200.
            for (int page = int.Parse(match.Groups[1].Value); page <= int.Parse(match.Groups[2].Value)
                && page - int.Parse(match.Groups[1].Value) < 200; page++)
            {
                slides.Add(page);
            }
        }
        // A single number needs a unit right after it. A bare "슬라이드" counts only in the "번 슬라이드"
        // form.
        foreach (Match match in Regex.Matches(request, @"(\d{1,3})\s*(?:쪽|페이지|번\s*슬라이드)"))
        {
            slides.Add(int.Parse(match.Groups[1].Value));
        }
        // A comma list needs 쪽 or 페이지 after its last number. All numbers inside the matched text
        // are then added.
        foreach (Match match in Regex.Matches(request, @"(\d{1,3})(?:\s*,\s*(\d{1,3}))+\s*(?:쪽|페이지)"))
        {
            foreach (int page in Regex.Matches(match.Value, @"\d{1,3}").Select(m => int.Parse(m.Value)))
            {
                slides.Add(page);
            }
        }
        return slides;
    }

    private Task<LlmCompletion> Ask(AgentSession session, IReadOnlyList<LlmToolDefinition> definitions, CancellationToken ct)
    {
        // Sends the whole history. With ToolChoice "auto" the model may answer in plain text,
        // which RunAsync handles as a nudge or a stop.
        var request = new LlmRequest(session.Messages, options.Model, options.MaxTokensPerTurn)
        {
            Tools = definitions,
            ToolChoice = "auto"
        };
        return llm.CompleteAsync(request, ct);
    }

    private int CharBudget(AgentSession session)
    {
        // Tokens left for the prompt after reserving room for the reply and a safety margin. For
        // example, a window of 128000, 4000 per turn and a margin of 2000 leave 122000.
        int promptLimit = options.ContextWindowTokens - options.MaxTokensPerTurn - options.ContextSafetyTokens;
        int? estimated = session.EstimateCharBudget(promptLimit);
        // The session's estimate is clamped to at least 4000 characters and at most
        // ContextCharBudget. With no estimate yet, the configured budget is used.
        return estimated is int budget
            ? Math.Min(options.ContextCharBudget, Math.Max(4_000, budget))
            : options.ContextCharBudget;
    }

    /// <summary>모델이 건드린 슬라이드를 검사한다. 검사에 실패한 슬라이드는 건너뛴다.</summary>
    private static async Task<IReadOnlyList<LintIssue>> LintTouchedAsync(AgentToolContext context, CancellationToken ct)
    {
        var issues = new List<LintIssue>();
        // Slides are linted in ascending order, so findings come out grouped by slide number.
        foreach (int slide in context.Origins.Touched.OrderBy(s => s))
        {
            try
            {
                issues.AddRange(await PptAgentTools.LintAsync(context, slide, null, ct));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so RunAsync still stops. Any other lint failure only
                // drops that slide's findings.
                throw;
            }
            catch
            {
                // 종료를 막지 않는다.
            }
        }
        return issues;
    }

    /// <summary>
    /// 답이 사용자에게 묻는 것인지 가른다. 물음표나 요청·제안하는 어미가 있으면 묻는 것으로 본다.
    /// </summary>
    public static bool AsksUser(string content)
    {
        string text = content.Trim();
        if (text.Length == 0)
        {
            return false;
        }
        if (text.Contains('?') || text.Contains('？'))
        {
            return true;
        }
        return new[] { "알려주시면", "알려 주시면", "알려주세요", "알려 주세요", "말씀해", "주시겠", "할까요",
            "드릴까요", "원하시", "첨부해" }.Any(text.Contains);
    }

    /// <summary>
    /// The result can be longer than max by the size of the note. A 5000-character text with max
    /// 3000 keeps 3000 characters and reports 2000 omitted.
    /// </summary>
    public static string Truncate(string text, int max)
    {
        if (text.Length <= max)
        {
            return text;
        }
        return text[..max] + $"\n…(결과 {text.Length - max}자 생략. 범위를 좁혀 다시 요청하세요)";
    }

    /// <summary>
    /// 오래된 도구 결과를 줄여 문맥 예산 안에 맞춘다.
    /// 통째로 비우지 않고 앞부분만 남기는 것은, 비운 결과를 모델이 되풀이해 호출하게 하기 때문이다.
    /// </summary>
    public static int Compact(List<LlmMessage> messages, int budget, int keepRecent = 6)
    {
        int total = messages.Sum(m => m.Content.Length);
        int elided = 0;
        for (int i = 0; i < messages.Count - keepRecent && total > budget; i++)
        {
            LlmMessage message = messages[i];
            if (message.Role != "tool" || message.Content.StartsWith(ElidedPrefix, StringComparison.Ordinal))
            {
                continue;
            }
            // Keeps the first 80 characters with newlines flattened, so the shortened entry stays
            // on one line but still shows which result it was.
            string head = message.Content[..Math.Min(80, message.Content.Length)].Replace('\n', ' ');
            string replacement = $"{ElidedPrefix}: {head}…]";
            // The running total changes by the difference between the old and new lengths, so the
            // budget check does not sum the whole list again.
            total -= message.Content.Length - replacement.Length;
            messages[i] = message with { Content = replacement };
            elided++;
        }
        return elided;
    }
}
