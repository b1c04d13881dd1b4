/*
 * Runs AgentWorkflow end to end against a local LLM server and the PowerPoint service, where each
 * request text holds the user's words on its first line and, below them, the tool calls the model
 * answer is expected to make. AgentRig wires the client, renderer, source library and workflow
 * once per test and tears them down in reverse. A test builds a deck, calls RunAsync, and then
 * checks the session's working file, its tool messages and the JSON bodies the server recorded.
 * RunAsync opens a session that Approve or Discard later ends.
 */
using LlmStandIn;
using ValdeVo.Agent;
using ValdeVo.Application;
using ValdeVo.Infrastructure;
using ValdeVo.Llm;
using ValdeVo.PowerPoint;
using ValdeVo.Rag;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

/// <summary>The agent's parts as AppCompositionRoot joins them, on the PowerPoint and LLM stand-ins.</summary>
public sealed class AgentRig : IDisposable
{
    /// <summary>
    /// Records each request body it receives, so tests can read the model name and messages that
    /// were sent.
    /// </summary>
    public LlmServer Server { get; } = new();
    public IPptComService Ppt { get; } = Tests.Ppt.Fresh();
    public PeldatiaLlmOptions Options { get; }
    public PeldatiaLlmClient Llm { get; }
    /// <summary>
    /// Owned by the rig and disposed last, after the renderer that writes into it has stopped being
    /// used.
    /// </summary>
    readonly TemporaryArtifactStore _artifacts = new();
    public AgentWorkflow Workflow { get; }
    public RenderValidator Renderer { get; }

    public AgentRig()
    {
        // Points every model role at the local server's URL. Test assertions expect agent turns to
        // send "agent-model" and the built-in card writer to send "writer-model".
        Options = new PeldatiaLlmOptions(Server.BaseUrl, null, "base-model", "agent-model", "vision-model", "writer-model");
        Llm = new PeldatiaLlmClient(Options);
        Renderer = new RenderValidator(Ppt, _artifacts);
        // The source database lives in a temp folder, so sources attached in one test do not reach
        // another.
        Workflow = new AgentWorkflow(Llm, Options, Ppt, Renderer, new SourceLibrary(Path.Combine(TestDeck.TempFolder(), "sources.db")));
    }

    public void Dispose()
    {
        // The workflow is disposed first because it holds the client and renderer; the server
        // outlives the client that talks to it.
        Workflow.Dispose();
        Llm.Dispose();
        Server.Dispose();
        _artifacts.Dispose();
    }
}

public class AgentTurnTests
{
    [Fact]
    public async Task An_agent_turn_edits_the_working_copy_then_approve_and_discard()
    {
        using var rig = new AgentRig();
        var path = Ppt.Deck([new TextBox("제목", "옛 제목", Height: 60), new TextBox("본문", "옛 본문", Top: 200)]);
        // Captured so the test can later prove that the file on disk was never written.
        var original = File.ReadAllBytes(path);
        var events = new Reports<AgentEvent>();

        // One user line followed by two tool calls, so the turn edits slide 1 and then lints it.
        var turn = await rig.Workflow.RunAsync(path, """
            제목을 바꿔 줘
            set_paragraphs {"slide": 1, "shape": "제목", "paragraphs": ["새 제목"]}
            lint_slide {"slide": 1}
            """, events, default);

        Assert.Equal(AgentStopReason.Finished, turn.Run.Reason);
        var working = rig.Workflow.Session!.WorkingPath;
        // The deck is not open in a window, so the session edits a separate copy and not the given
        // path.
        Assert.NotEqual(path, working);
        Assert.Equal("새 제목", TestDeck.Text(working, 1, "제목"));
        Assert.Equal(original, File.ReadAllBytes(path));
        Assert.Contains(turn.Changes, c => c.Contains("제목"));
        Assert.Contains(events.Items, e => e.Kind == AgentEventKind.ToolFinished && e.ToolName == "lint_slide");
        // Only slide 1 was edited, so the turn reports exactly one slide after the change.
        Assert.Single(turn.AfterSlides);
        Assert.Equal("agent-model", (string?)rig.Server.Requests[0]["model"]);

        // Approve writes the copy out under a new name: the deck's name plus _ValdeVo_ and an
        // 8-digit and a 6-digit group.
        var approved = rig.Workflow.Approve();
        Assert.Matches(@"deck_ValdeVo_\d{8}_\d{6}\.pptx$", approved);
        Assert.Equal("새 제목", TestDeck.Text(approved, 1, "제목"));

        // A plain question with no tool lines ends the turn without tools, and the summary is the
        // answer text the server returns, which here is the question itself.
        var answered = await rig.Workflow.RunAsync(path, "이 문서는 무엇에 관한 것인가요?", null, default);
        Assert.Equal(AgentStopReason.AnsweredWithoutTools, answered.Run.Reason);
        Assert.Equal("이 문서는 무엇에 관한 것인가요?", answered.Run.Summary);
        // Approve ended the previous session, so the path is read again from the session this turn
        // opened.
        working = rig.Workflow.Session!.WorkingPath;
        rig.Workflow.Discard();
        Assert.False(File.Exists(working));
        Assert.Equal(original, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task An_agent_turn_in_the_open_window_edits_the_deck_there_and_spares_unnamed_original_slides()
    {
        using var rig = new AgentRig();
        var path = Ppt.Deck([new TextBox("제목", "옛 제목", Height: 60)], [new TextBox("본문", "옛 본문")], [new TextBox("본문", "셋째 본문")]);
        var original = File.ReadAllBytes(path);
        // With the deck open in a window, the session edits it there (InPlace), and the file on
        // disk stays untouched until approval.
        Ppt.OpenInWindow(path);

        await rig.Workflow.RunAsync(path, """
            1쪽 제목을 바꿔 줘
            set_paragraphs {"slide": 1, "shape": "제목", "paragraphs": ["새 제목"]}
            """, null, default);

        var session = rig.Workflow.Session!;
        Assert.True(session.InPlace);
        Assert.Equal(path, session.WorkingPath);
        Assert.Equal("새 제목", rig.Ppt.GetShapeInfo(path, 1, "제목").FullText);
        Assert.Equal(original, File.ReadAllBytes(path));
        // A baseline copy exists while the in-place session runs; Approve deletes it.
        var baseline = session.Context.BaselinePath!;
        Assert.True(File.Exists(baseline));

        await rig.Workflow.RunAsync(path, """
            본문을 고쳐 줘
            set_paragraphs {"slide": 2, "shape": "본문", "paragraphs": ["새 본문"]}
            """, null, default);
        // The request names no page, so slide 2 counts as an original slide and the tool refuses
        // it with a tool message.
        Assert.Contains(session.Messages, m => m.Role == "tool" && m.Content.Contains("2쪽은 원래 있던 쪽이라 고치지 않습니다"));
        Assert.Equal("옛 본문", rig.Ppt.GetShapeInfo(path, 2, "본문").FullText);

        // This request names pages 1 to 3, which includes slide 2, so the same call now goes
        // through.
        await rig.Workflow.RunAsync(path, """
            1에서 3쪽 본문을 고쳐 줘
            set_paragraphs {"slide": 2, "shape": "본문", "paragraphs": ["새 본문"]}
            """, null, default);
        Assert.Equal("새 본문", rig.Ppt.GetShapeInfo(path, 2, "본문").FullText);

        Assert.Equal(path, rig.Workflow.Approve());
        Assert.False(File.Exists(baseline));
    }
}

public class AgentStopTests
{
    /// <summary>
    /// Calls the delegate inline on Report. Progress&lt;T&gt; would post the call elsewhere
    /// instead, and then the selection could happen after the next tool had already started.
    /// </summary>
    sealed class OnReport<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }

    [Fact]
    public async Task A_stop_answers_every_tool_call_of_its_turn()
    {
        using var rig = new AgentRig();
        var path = Ppt.Deck([new TextBox("제목", "옛 제목", Height: 60)]);
        var deck = Ppt.OpenInWindow(path);
        // 첫 도구가 끝나면 사용자가 창에서 도형을 고른다.
        var selects = new OnReport<AgentEvent>(e =>
        {
            // Selecting a shape in the window once the first tool has finished counts as the user
            // stepping in, so the turn stops before the second set_paragraphs runs.
            if (e.Kind == AgentEventKind.ToolFinished) deck.Windows[1].Selection.SelectShape(1, "제목");
        });
        var turn = await rig.Workflow.RunAsync(path, """
            1쪽 제목을 바꿔 줘
            set_paragraphs {"slide": 1, "shape": "제목", "paragraphs": ["새 제목"]}
            set_paragraphs {"slide": 1, "shape": "제목", "paragraphs": ["둘째 제목"]}
            lint_slide {"slide": 1}
            """, selects, default);
        Assert.Equal(AgentStopReason.UserIntervened, turn.Run.Reason);

        await rig.Workflow.RunAsync(path, "이어서 해 줘", null, default);
        // The last request of the next turn must carry an answer, keyed by tool_call_id, for every
        // id in any tool_calls list, including the calls the stop cut off.
        var sent = rig.Server.Requests[^1]["messages"]!.AsArray();
        var answered = sent.Select(m => (string?)m!["tool_call_id"]).OfType<string>().ToHashSet();
        Assert.All(sent.SelectMany(m => m!["tool_calls"] as System.Text.Json.Nodes.JsonArray ?? []), c => Assert.Contains((string)c!["id"]!, answered));
    }
}

public class AgentSourceTests
{
    [Fact]
    public async Task Attached_folder_is_outlined_searched_read_and_briefed()
    {
        using var rig = new AgentRig();
        var folder = TestDeck.TempFolder();
        File.WriteAllText(Path.Combine(folder, "보고서.md"), "# 보고서\n## 1쪽\n요약문: 교량 점검 로봇 개발\n## 2쪽\n연구개발 내용: 자율 주행 점검 장치\n## 3쪽\n예산 계획\n");
        File.WriteAllText(Path.Combine(folder, "보고서.pdf"), "같은 문서의 pdf 판(글이 같으면 접힌다)");
        File.WriteAllText(Path.Combine(folder, "메모.txt"), "첫 쪽 메모\f둘째 쪽: 하천 정비 일정");
        // The result is (documents, pages): three ## headings in the md and two form-feed pages in
        // the txt make five, and the .pdf adds neither.
        Assert.Equal((2, 5), await rig.Workflow.AttachAsync([folder]));
        Assert.Equal(2, rig.Workflow.AttachedSources.Count);

        var path = Ppt.Deck([new TextBox("제목", "과제 소개")]);
        var turn = await rig.Workflow.RunAsync(path, """
            원문을 살펴봐
            source_outline {}
            search_source {"query": "하천 정비"}
            read_source {"document": "D1", "from_page": 2}
            brief_source {"document": "D2"}
            """, null, default);

        // Tool messages come in call order, so index 0 is the outline, 1 the search, 2 the read
        // and 3 the brief.
        var results = rig.Workflow.Session!.Messages.Where(m => m.Role == "tool").Select(m => m.Content).ToList();
        Assert.StartsWith("원문 목록", results[0]);
        Assert.Contains("[D1 메모.txt p.2]", results[1]);
        Assert.Contains("하천 정비 일정", results[2]);
        Assert.Contains("교량 점검 로봇", results[3]);
        Assert.Equal(AgentStopReason.Finished, turn.Run.Reason);

        rig.Workflow.DetachAll();
        // Once everything is detached, the source tools are not offered, so the tool line is not
        // run.
        var detached = await rig.Workflow.RunAsync(path, "search_source {\"query\": \"하천\"}", null, default);
        // 첨부가 없으면 원문 도구를 주지 않는다.
        Assert.Equal(AgentStopReason.AnsweredWithoutTools, detached.Run.Reason);
    }
}
