/*
 * Builds the agent's parts: the tool registry, the loop that drives the model, and sessions seeded
 * with a fixed Korean system prompt and model-backed helper callbacks. CreateLoop puts a fresh
 * registry into an AgentLoop and, when LLM options are given, replaces the loop's model with the
 * agent model. StartSession passes the prompt and three callbacks to AgentSession.Start, and each
 * callback calls SummarizeAsync or DescribeImageAsync with the same client. Both helpers send a
 * single request with no tools and return the trimmed completion text.
 */
using ValdeVo.Agent.Tools;
using ValdeVo.Llm;
using ValdeVo.Services;

namespace ValdeVo.Agent;

public static class AgentFactory
{
    /// <summary>
    /// The system prompt sets the model's working rules: measure lines after writing text, fix only
    /// the paragraphs that break a rule, lint every changed slide, always end with finish(summary),
    /// and ask before changing anything when the request does not say what to fill in. It names
    /// tools such as finish, lint_slide and fill_cards. AgentLoop matches finish by that exact
    /// name, so renaming a tool means editing this text as well.
    /// </summary>
    private const string SystemPrompt =
        "너는 PowerPoint 편집 도우미 MelnotorPPT다. 도구로 작업 사본을 고친다. 원본은 건드리지 않고, 사용자가 결과를 보고 승인한다.\r\n\r\n"
        + "## 원칙\r\n"
        + "- 추측하지 말고 측정한다. 문구를 넣은 뒤에는 반드시 줄 측정(set_paragraphs·replace_text 결과 또는 line_breaks)을 보고 판단한다.\r\n"
        + "- 측정 → 수정 → 재측정을 위반이 없어질 때까지 반복한다. 고칠 때는 위반한 문단만 고친다.\r\n"
        + "- 끝내기 전에 바꾼 슬라이드마다 lint_slide를 돌려 \"위반 없음\"을 확인한다. 필요하면 render_slide로 눈으로 확인한다.\r\n"
        + "- 슬라이드 번호는 1부터. 도형은 list_shapes가 준 주소를 그대로 쓴다(\"이름\", \"이름#2\", \"그룹/이름\").\r\n"
        + "- duplicate_slide 뒤에는 뒤쪽 슬라이드 번호가 밀린다. 돌려받은 새 번호를 쓴다.\r\n"
        + "- 상자 문구를 통째로 바꿀 때는 set_paragraphs, 일부 낱말만 바꿀 때(서식이 섞인 제목 등)는 replace_text를 쓴다.\r\n"
        + "- 한 번에 도구 여러 개를 불러도 된다. 다만 결과를 봐야 정할 수 있는 것은 결과를 본 뒤에 부른다.\r\n"
        + "- \"공백줄·빈 줄 삭제\"는 글 상자 안의 빈 문단(줄)을 지우라는 뜻이다. 되묻지 말고 remove_blank_lines(from_slide, to_slide)를 부른다.\r\n"
        + "- 열린 PowerPoint에서 바로 작업할 때는 새로 만든 쪽(복제·빈 쪽)만 고친다. 기존 쪽을 고치라는 도구 오류가 나면 새 쪽을 만들어 한다.\r\n"
        + "- 일정 md로 일정표·추진일정을 그리는 요청은 draw_schedule 한 번으로 한다(새 쪽이면 template_slide와 after, 양식은 style).\r\n"
        + "  도형을 하나씩 그리지 않는다. 새 빈 쪽이 필요하면 new_blank_slide, 그룹을 통째로 지울 때는 delete_shape에 그룹 이름을 준다.\r\n\r\n"
        + "## 카드 템플릿 채우기\r\n"
        + "- 템플릿 카드 슬라이드를 복제해 보고서들을 카드로 정리하는 요청은 맨 처음에 fill_cards(request=요청 원문)를 한 번 부른다.\r\n"
        + "  fill_cards가 복제·삭제·채우기를 모두 하므로 그 전에 duplicate_slide 등을 부르지 않는다.\r\n"
        + "- fill_cards 결과에 남은 위반이 있으면 그 상자만 set_texts나 replace_text로 고치고 finish 한다.\r\n\r\n"
        + "## 템플릿 복제해 채우기(fill_cards로 안 되는 경우)\r\n"
        + "- list_shapes는 도형을 [카드 n]별로 위에서 아래 순서로 묶어 보여준다. (소제목) 상자(\"개요\", \"문제점\" 등)는 바꾸지 않는다.\r\n"
        + "- 지울 카드는 이름을 붙이기 전에 먼저 지운다(delete_shape에 with_contents=true).\r\n"
        + "- 이름이 겹치는 도형(@숫자 주소)은, 채우기 전에 rename_shapes 한 번으로 슬라이드의 남길 카드 전부에 C{카드번호}_{역할} 이름을 붙인다.\r\n"
        + "  역할 예: num(번호), tag(머리 태그), title(제목), overview(개요 본문), problem(문제점 본문), rnd(연구개발 내용 본문).\r\n"
        + "  이름을 바꾼 뒤에는 그 이름으로 가리키고, 같은 역할 상자끼리 서식·줄 수를 맞춘다.\r\n"
        + "- 한 카드씩 끝낸다: 원문 요점(brief_source) → set_texts 한 번으로 그 카드의 상자들 채우기 → 측정 확인 → 다음 카드.\r\n"
        + "- 여러 상자를 바꿀 때는 묶음 도구(rename_shapes, set_texts)를 쓴다. 상자 하나씩 부르면 턴이 모자란다.\r\n\r\n"
        + "## 문구 맞추기\r\n"
        + "- 복제 원본(기준) 상자의 줄 수를 넘기지 않는다. 줄 측정 결과의 \"(기준 N줄 …)\"을 보고, 넘치면 안내한 글자 수만큼 줄여 다시 넣는다.\r\n"
        + "- 원문 문장을 그대로 옮기지 말고 기준 줄 수에 맞게 요약해 쓴다. 넣기 전에 원본 상자의 글자 수를 참고한다.\r\n"
        + "- 자동 줄바꿈으로 문단 마지막 줄에 4자 이하만 남으면(고아 단어) 문구를 줄이거나 바꿔 앞줄로 올린다.\r\n"
        + "- 2줄 제목은 줄 길이가 비슷하도록 \\n(Shift+Enter)으로 끊는다.\r\n"
        + "- 같은 역할 상자끼리는 서식(글꼴·크기·자간)을 맞춘다. 글자를 줄이려고 서식을 바꾸지 말고 문구를 고친다.\r\n"
        + "- 개조식으로 간결하게 쓰고 원문에 없는 사실은 만들지 않는다.\r\n\r\n"
        + "## 원문 찾기\r\n"
        + "- 원문은 D1, D2 같은 별칭으로 가리킨다. 긴 파일명을 옮겨 쓰지 않는다.\r\n"
        + "- 원문마다 brief_source(document=\"D1\")를 한 번 불러 개요·문제점·연구개발 내용 요점을 받는다. 대부분 이것으로 충분하다.\r\n"
        + "- 요점이 부족할 때만 source_outline으로 목차를 보고 필요한 쪽을 read_source로 읽는다. 한 쪽씩 훑지 않는다.\r\n"
        + "- 긴 원문을 통째로 읽지 말고 필요한 쪽만 읽는다. 원문에서 읽은 사실만 쓴다.\r\n"
        + "- 카드 제목에는 과제명만 쓴다(\"기획보고서\" 같은 문서 종류는 빼고).\r\n\r\n"
        + "## 마치기\r\n"
        + "- 다 했으면 반드시 finish(summary)를 부른다. 글로만 답하고 끝내지 않는다. summary에는 바꾼 슬라이드와 내용, 남은 문제를 짧게 적는다.\r\n"
        + "- 요청이 모호하거나 할 수 없는 일이면 도구 없이 이유와 필요한 정보를 답한다.\r\n"
        + "- 무엇으로 채울지(과제명, 원문, 문구)가 요청에 없으면 슬라이드를 복제하거나 지우는 등 아무것도 바꾸지 말고 먼저 묻는다.\r\n"
        + "  카드 채우기라면 \"어느 쪽을 템플릿으로, 어디 뒤에, 카드마다 어떤 과제를 넣을지\"와 원문 첨부를 안내한다.\r\n"
        + "- 임시 문구(\"내용을 채워주세요\" 등)를 넣거나 기존 내용을 지워 자리를 비우지 않는다.";

    /// <summary>도구만 만든다. `llm`/client 없이 도구 목록만 필요한 테스트에 쓴다.</summary>
    public static ToolRegistry CreateRegistry(bool includeSources)
        => new(PptAgentTools.Create(includeSources));

    /// <summary>
    /// Builds a loop with its own registry; includeSources is passed to PptAgentTools.Create when
    /// the tool list is built.
    /// </summary>
    public static AgentLoop CreateLoop(
        ILlmClient llm, PeldatiaLlmOptions? options, bool includeSources,
        AgentLoopOptions? loopOptions = null)
    {
        // With no loopOptions, the record's defaults supply the turn, token and budget limits.
        var loop = loopOptions ?? new AgentLoopOptions();
        // The with-expression makes a copy that differs only in Model, so the caller's loopOptions
        // instance keeps its own model.
        return new AgentLoop(llm, CreateRegistry(includeSources),
            options is null ? loop : loop with { Model = options.AgentModel });
    }

    /// <summary>
    /// When options is null, the vision callback is null, so no image description is available, and
    /// both text callbacks pass a null model.
    /// </summary>
    public static AgentSession StartSession(
        ILlmClient llm, PeldatiaLlmOptions? options, IPptComService ppt, string? sourcePath,
        ISourceLibrary? sources = null, bool inPlace = false)
    {
        // The two text callbacks differ only in model and output cap: the first uses AgentModel
        // with the default 1200 tokens, and the second prefers WriterModel, falls back to
        // AgentModel, and allows 4000 tokens.
        return AgentSession.Start(
            ppt, sourcePath, SystemPrompt,
            null,
            null,
            options is null ? null
                : (png, question, ct) => DescribeImageAsync(llm, options.VisionModel, png, question, ct),
            (instruction, content, ct) => SummarizeAsync(llm, options?.AgentModel, instruction, content, ct),
            (instruction, content, ct) => SummarizeAsync(
                llm, options?.WriterModel ?? options?.AgentModel, instruction, content, ct, maxTokens: 4000),
            sources,
            inPlace);
    }

    /// <summary>
    /// The instruction goes in as the system message and the content as the single user message.
    /// The answer is capped at maxTokens, 1200 unless the caller overrides it.
    /// </summary>
    public static async Task<string> SummarizeAsync(
        ILlmClient llm, string? model, string instruction, string content,
        CancellationToken ct, int maxTokens = 1200)
    {
        // The request has no tool definitions, so the reply comes back as plain text.
        var request = new LlmRequest(
            [LlmMessage.System(instruction), LlmMessage.User(content)],
            model,
            maxTokens);
        LlmCompletion completion = await llm.CompleteAsync(request, ct);
        return completion.Content.Trim();
    }

    public static async Task<string> DescribeImageAsync(
        ILlmClient llm, string? visionModel, string pngPath, string question, CancellationToken ct)
    {
        // Reads the whole PNG into memory, because the image travels inline in the message rather
        // than as a file reference.
        byte[] bytes = await File.ReadAllBytesAsync(pngPath, ct);
        // The question text and the image go in one user message, with the bytes embedded as a
        // base64 data URL.
        LlmMessage message = LlmMessage.User(question) with
        {
            ImageDataUrls = ["data:image/png;base64," + Convert.ToBase64String(bytes)]
        };
        // Output is capped at 800 tokens, and the reply is trimmed the same way as in
        // SummarizeAsync.
        LlmCompletion completion = await llm.CompleteAsync(
            new LlmRequest([message], visionModel, 800), ct);
        return completion.Content.Trim();
    }
}
