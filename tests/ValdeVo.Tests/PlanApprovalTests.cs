using System.Text.Json;
using ValdeVo.Agent;
using ValdeVo.Agent.Cards;
using ValdeVo.Application;
using ValdeVo.Models;
using ValdeVo.Rag;
using Xunit;

namespace ValdeVo.Tests;

public class PlanApprovalTests
{
    /// <summary>
    /// Web defaults write camelCase names, the same form as the plan JSON the model returns.
    /// </summary>
    static string Fenced(object plan) => "```json\n" + JsonSerializer.Serialize(plan, new JsonSerializerOptions(JsonSerializerDefaults.Web)) + "\n```";

    [Fact]
    public async Task Plans_are_previewed_applied_to_a_copy_or_cancelled()
    {
        using var rig = new AgentRig();
        var path = Ppt.Deck([new TextBox("제목", "연간 보고")], [new TextBox("제목", "예산 현황"), new TextBox("본문", "항목별 금액")]);
        // The bytes are kept so the test can prove that applying writes to a copy and not to the
        // source.
        var original = File.ReadAllBytes(path);
        var templates = TestDeck.TempFolder();
        TestDeck.Create(Path.Combine(templates, "library.pptx"), [new TextBox("제목", "표지")],
            [new TextBox("제목", "단계별 추진 일정"), new TextBox("본문", "착수 설계 시공 준공")]);
        var repository = new TemplateRepository(Path.Combine(templates, "templates.db"));
        // The template folder is indexed so that search_template_library has candidates to return.
        await new PptIndexer(repository).IndexFolderAsync(templates);
        var workflow = new ApprovalWorkflow(rig.Ppt, rig.Renderer, new LayoutDecisionRouter(rig.Ppt, new TemplateRetriever(repository)));
        var session = new DocumentSession { Presentation = new PptPresentation("deck.pptx", path, 2) };

        // 외부 요청: PptPromptBuilder → LLM → PptTaskPlan JSON → 작업.
        var request = new ExternalRequest("ext-1", "2쪽을 복제하고 제목을 바꿔 줘\n" + Fenced(new
        {
            summary = "복제 후 제목 교체", requiresApproval = true, warnings = Array.Empty<string>(),
            commands = new object[]
            {
                new { name = "duplicate_slide", sourceSlideIndex = 2, insertAfterSlideIndex = 2 },
                new { name = "replace_shape_text", slideIndex = 3, shapeName = "제목", newText = "예산 계획", expectedText = (string?)null },
            },
        }), null);
        var job = await workflow.PlanExternalAsync(rig.Llm, request, session);
        // Both commands are parsed, and the job stays Planned until it is previewed and applied.
        Assert.Equal(("ext-1", 2, PptJobState.Planned), (job.ExternalRequestId, job.Plan.Commands.Count, job.State));
        Assert.Contains("2쪽을 복제해 2쪽 뒤에 삽입", await workflow.PreparePreviewAsync(job));
        var result = await workflow.ApplyAsync(job);
        Assert.Equal(PptJobState.Completed, job.State);
        Assert.Equal(3, rig.Ppt.ListSlides(result).Count);
        // The duplicate lands as slide 3 and takes the new title, while slide 2 keeps its own.
        Assert.Equal(("예산 현황", "예산 계획"), (TestDeck.Text(result, 2, "제목"), TestDeck.Text(result, 3, "제목")));
        Assert.Equal(original, File.ReadAllBytes(path));

        // 요청이 적은 파일이 대상이다(열려 있지 않고 앞선 대상이 없어도). 없는 파일이면 그 까닭으로 멈춘다.
        var other = TestDeck.Create(Path.Combine(TestDeck.TempFolder(), "other.pptx"), [new TextBox("제목", "다른 보고")], [new TextBox("제목", "둘째")]);
        // The request's File is used even when the session has no presentation.
        Assert.Equal(Path.GetFullPath(other), (await workflow.PlanExternalAsync(rig.Llm, request with { File = other }, new DocumentSession())).SourcePath);
        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() =>
            workflow.PlanExternalAsync(rig.Llm, request with { File = Path.Combine(Path.GetDirectoryName(other)!, "missing.pptx") }, session));
        Assert.Contains("missing.pptx", missing.Message);

        // 템플릿 라이브러리에서 고른 쪽을 넣는다(계획 JSON은 문서 문맥에 실려 온다).
        var reply = await rig.Llm.CompleteAsync(PptPromptBuilder.BuildPlanRequest("추진 일정 슬라이드를 넣어 줘", session, Fenced(new
        {
            summary = "일정 쪽 추가", requiresApproval = true, warnings = Array.Empty<string>(),
            commands = new object[]
            {
                new { name = "search_template_library" },
                new { name = "insert_slide", sourceSlideIndex = 1, insertAfterSlideIndex = 1 },
            },
        })));
        // The rig's model echoes the fenced plan from the context, and ExtractJson pulls it out of
        // the reply.
        var plan = JsonSerializer.Deserialize<PptTaskPlan>(CardFillPrompts.ExtractJson(reply.Content!), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var insert = workflow.Create("추진 일정 슬라이드를 넣어 줘", plan, session);
        await workflow.PreparePreviewAsync(insert);
        // Slide 2 of the library deck holds the schedule text, so that slide is the chosen
        // candidate.
        Assert.Equal((LayoutDecisionKind.TemplateLibrary, 2), (insert.LayoutDecision!.Kind, insert.LayoutDecision.Candidate!.SlideIndex));
        var inserted = await workflow.ApplyAsync(insert);
        Assert.Equal("단계별 추진 일정", TestDeck.Text(inserted, 2, "제목"));

        // 사전 상태가 다르면 미리보기에서 멈추고, 취소한 작업은 적용되지 않는다.
        var stale = workflow.Create("제목 교체", new PptTaskPlan("교체", true,
            [new PptPlanCommand("replace_shape_text", SlideIndex: 1, ShapeName: "제목", NewText: "새", ExpectedText: "다른 글")], []), session);
        // ExpectedText differs from the slide's actual title, so the preview stops before anything
        // is written.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workflow.PreparePreviewAsync(stale));
        var cancelled = workflow.Create("복제", new PptTaskPlan("복제", true, [new PptPlanCommand("duplicate_slide", SourceSlideIndex: 1, InsertAfterSlideIndex: 1)], []), session);
        await workflow.PreparePreviewAsync(cancelled);
        workflow.Cancel(cancelled);
        // Once a job is cancelled, applying it throws and its state stays Cancelled.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workflow.ApplyAsync(cancelled));
        Assert.Equal(PptJobState.Cancelled, cancelled.State);
    }
}
