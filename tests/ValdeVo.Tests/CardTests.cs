using ValdeVo.Agent;
using Xunit;

namespace ValdeVo.Tests;

/// <summary>
/// fill_cards through AgentWorkflow on both stand-ins: a card-template slide, two attached reports,
/// the model's JSON carried by the request itself.
/// </summary>
public class CardTests
{
    /// <summary>Cover, card template (three cards on a panel, each: number, tag, title, 개요 and 문제점), end.</summary>
    static string TemplateDeck()
    {
        var template = new List<Item>
        {
            new TextBox("제목", "과제 카드 템플릿", 40, 10, 640, 40, FontSize: 24),
            new TextBox("머리말", "머리말 예시", 40, 70, 300, 24, FontSize: 12),
            new TextBox("패널", "", 30, 100, 660, 430),
        };
        for (int i = 1; i <= 3; i++)
        {
            // Cards start at x = 40, 255 and 470: a width of 200 plus a gap of 15.
            float x = 40 + (i - 1) * 215;
            template.AddRange([
                new TextBox("카드" + i, "", x, 110, 200, 410),
                new TextBox("번호" + i, i.ToString(), x + 8, 118, 30, 30, FontSize: 12),
                new TextBox("태그" + i, "태그", x + 45, 120, 80, 24, FontSize: 10),
                new TextBox("과제명" + i, "과제명 예시", x + 8, 160, 184, 50, FontSize: 14),
                new TextBox("개요 라벨" + i, "개요", x + 8, 220, 184, 20, FontSize: 11),
                new TextBox("개요" + i, "개요 예시 하나\n개요 예시 둘", x + 8, 245, 184, 60, FontSize: 12),
                new TextBox("문제점 라벨" + i, "문제점", x + 8, 320, 184, 20, FontSize: 11),
                new TextBox("문제점" + i, "문제점 예시 하나\n문제점 예시 둘", x + 8, 345, 184, 60, FontSize: 12),
            ]);
        }
        // The template is slide 2, between a cover and an end slide, so the new card slide becomes
        // 3 and the end slide moves to 4.
        return Ppt.Deck([new TextBox("제목", "표지")], [.. template], [new TextBox("제목", "끝")]);
    }

    /// <summary>
    /// The model's answer. It is embedded in report 1 and pasted back as the answer.
    /// </summary>
    const string Drafts = """
        {"cards": [
          {"number": "1", "title": "교량 점검 로봇", "overview": ["교량 하부 자율 점검", "손상 자동 판독"], "problem": ["인력 점검 사각지대", "고소 작업 위험"]},
          {"number": "2", "title": "하천 정비 드론", "overview": ["하천 지형 드론 측량", "정비 구간 자동 선정"], "problem": ["현장 측량 인력 부족", "홍수기 접근 곤란"]}
        ]}
        """;

    /// <summary>
    /// Two reports in a folder. The built-in writer sees both reports' excerpts, one after the other, in one
    /// request, and the stand-in answers with the last fenced block there: report 1 opens it before the model's
    /// answer, report 2 closes it (each report alone has a single fence, so its brief is the excerpt itself).
    /// </summary>
    static async Task Attach(AgentRig rig)
    {
        var folder = TestDeck.TempFolder();
        // This report opens a json fence and never closes it. Report 2's closing fence ends the
        // block once both excerpts are joined.
        File.WriteAllText(Path.Combine(folder, "1_교량 점검 로봇 기획보고서.md"),
            "# 교량 점검 로봇 기획보고서\n요약문: 교량 하부를 자율 주행 로봇으로 점검하는 기술 개발\n" +
            "현황 문제점 한계: 인력 점검의 사각지대와 고소 작업 위험\n모델 답:\n```json\n" + Drafts + "\n");
        File.WriteAllText(Path.Combine(folder, "2_하천 정비 드론 기획보고서.md"),
            "# 하천 정비 드론 기획보고서\n요약문: 드론으로 하천 지형을 측량해 정비 구간을 고르는 기술 개발\n" +
            "현황 문제점 한계: 현장 측량 인력 부족, 홍수기 접근 곤란\n```\n");
        Assert.Equal(2, (await rig.Workflow.AttachAsync([folder])).Files);
    }

    /// <summary>The request: a fill_cards line for the stand-in, then the job JSON it echoes back to the spec extractor.</summary>
    const string Request = """
        2쪽 카드 템플릿으로 2쪽 뒤에 카드 쪽을 만들어 줘. 1번 교량 점검 로봇, 2번 하천 정비 드론.
        fill_cards {"request": "카드"}
        ```json
        {"template_slide": 2, "after": 2, "header": "2025 착수 과제",
         "slides": [{"title": "착수 과제 현황", "cards": [
           {"number": "1", "title": "교량 점검 로봇 기획보고서", "tag": "신규", "document": "D1"},
           {"number": "2", "title": "하천 정비 드론", "tag": "계속", "document": "D2"}]}]}
        ```
        """;

    /// <summary>The new slide 3: two filled cards named C1_…/C2_…, the third card gone, header and title set.</summary>
    static void AssertCards(AgentRig rig, string working)
    {
        var shapes = TestDeck.Read(working, 3);
        // The job called card 1 교량 점검 로봇 기획보고서, but the title comes from the drafts.
        Assert.Equal("교량 점검 로봇", TestDeck.Text(working, 3, "C1_title"));
        Assert.Equal("1", TestDeck.Text(working, 3, "C1_num"));
        Assert.Equal("신규", TestDeck.Text(working, 3, "C1_tag"));
        Assert.Equal("교량 하부 자율 점검\n손상 자동 판독", TestDeck.Text(working, 3, "C1_overview"));
        Assert.Equal("인력 점검 사각지대\n고소 작업 위험", TestDeck.Text(working, 3, "C1_problem"));
        Assert.Equal("하천 정비 드론", TestDeck.Text(working, 3, "C2_title"));
        Assert.Equal("계속", TestDeck.Text(working, 3, "C2_tag"));
        Assert.Equal("현장 측량 인력 부족\n홍수기 접근 곤란", TestDeck.Text(working, 3, "C2_problem"));
        Assert.Equal("개요", TestDeck.Text(working, 3, "C2_overview_label"));
        // Only two cards were asked for, so every shape of the third card is gone from the new
        // slide.
        Assert.DoesNotContain(shapes.Keys, k => k.EndsWith('3'));
        Assert.Equal("2025 착수 과제", TestDeck.Text(working, 3, "머리말"));
        Assert.Equal("착수 과제 현황", TestDeck.Text(working, 3, "제목"));
        // 패널은 남은 두 카드에 왼쪽 여백만큼 더해 줄었다: 455 + 10 - 30.
        Assert.Equal(435f, rig.Ppt.ListShapes(working, 3).Single(s => s.Name == "패널").Width, 0.5f);
        // 템플릿 쪽은 그대로, 끝 쪽은 뒤로 밀렸다.
        Assert.Equal("과제명 예시", TestDeck.Text(working, 2, "과제명3"));
        Assert.Equal("끝", TestDeck.Text(working, 4, "제목"));
    }

    [Fact]
    public async Task External_writer_gets_a_prompt_then_the_pasted_answer_fills_the_cards()
    {
        using var rig = new AgentRig();
        await Attach(rig);
        rig.Workflow.ExternalWriting = true;
        var path = TemplateDeck();
        // The template title shares its ending with the new title, so replacing the title must not
        // cut a word off its front too.
        rig.Ppt.SetShapeText(path, 2, "제목", "착수 과제 현황 과제"); // 새 제목과 다른 끝(" 과제")이 앞에도 있다

        var turn = await rig.Workflow.RunAsync(path, Request, null, default);

        Assert.Equal(AgentStopReason.Finished, turn.Run.Reason);
        Assert.Contains("작성 요청문", turn.Run.Summary);
        var pending = rig.Workflow.PendingCards;
        Assert.NotNull(pending);
        Assert.Contains("### 카드 번호 1 — 교량 점검 로봇", pending.Prompt);
        // The limits come from the template shapes. 문제점1 holds two example paragraphs, hence 항목
        // 2개.
        Assert.Contains("문제점: 전체 2줄 이내(한 줄 약 10자, 템플릿은 항목 2개) → 키 \"problem\"", pending.Prompt);
        Assert.Contains("드론으로 하천 지형을 측량", pending.Prompt);
        var working = rig.Workflow.Session!.WorkingPath;
        Assert.Equal("끝", TestDeck.Text(working, 3, "제목"));   // 아직 복제하지 않았다

        // Text before the fence is ignored; the cards come from the fenced json block.
        var applied = await rig.Workflow.ApplyPendingCardsAsync("답입니다.\n```json\n" + Drafts + "\n```", null, default);

        Assert.Equal(AgentStopReason.Finished, applied.Run.Reason);
        Assert.Null(rig.Workflow.PendingCards);
        // The new card slide 3 is among the after-slides.
        Assert.Contains(3, applied.AfterSlides);
        AssertCards(rig, working);
    }

    [Fact]
    public async Task Built_in_writer_briefs_the_reports_and_writes_the_pending_cards()
    {
        using var rig = new AgentRig();
        await Attach(rig);
        rig.Workflow.ExternalWriting = true;
        var path = TemplateDeck();
        await rig.Workflow.RunAsync(path, Request, null, default);
        Assert.NotNull(rig.Workflow.PendingCards);
        // Requests from the first turn are skipped, so only the writer's requests are counted.
        int before = rig.Server.Requests.Count;

        var written = await rig.Workflow.WritePendingWithDefaultAsync(null, default);

        Assert.Equal(AgentStopReason.Finished, written.Run.Reason);
        Assert.Null(rig.Workflow.PendingCards);
        AssertCards(rig, rig.Workflow.Session!.WorkingPath);
        var models = rig.Server.Requests.Skip(before).Select(r => (string?)r["model"]).ToList();
        Assert.Equal(2, models.Count(m => m == "agent-model"));   // 원문마다 요점 정리
        // The writer request comes after the two briefs and uses the writer model.
        Assert.Equal("writer-model", models.Last(m => m != "agent-model"));
    }
}
