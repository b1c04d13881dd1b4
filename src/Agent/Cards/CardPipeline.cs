/*
 * Drives the card-filling job from start to finish. RunFromRequestAsync asks an LLM for a job
 * spec. It then either prepares a plan and stores it with an external prompt in PendingCards, or
 * runs the job directly. A direct run goes through PrepareAsync, BriefAllAsync, WriteAsync and
 * ApplyAsync. A stored job resumes through ApplyExternalAsync with a pasted answer, or through
 * WritePendingWithDefaultAsync. _templateSlide is shared state: PrepareAsync and ApplyAsync set
 * it, ApplyAsync keeps it current as duplicated slides shift the template, and UnifySpacingAsync
 * reads it.
 */
using System.Text;
using System.Text.Json;
using ValdeVo.Agent.Tools;
using ValdeVo.Llm;
using ValdeVo.Models;
using ValdeVo.PowerPoint;
using ValdeVo.Services;

namespace ValdeVo.Agent.Cards;

public sealed partial class CardPipeline
{
    /// <summary>
    /// Upper bound on LLM rewrite rounds in FitAsync.
    /// </summary>
    public const int MaxFitRounds = 2;
    /// <summary>
    /// Excerpt length per document for the external prompt, shorter than the 14000 characters used
    /// for internal briefs.
    /// </summary>
    public const int ExternalExcerptChars = 8000;

    private readonly AgentToolContext _ctx;

    /// <summary>한 번에 문안을 쓰게 하는 카드 수.</summary>
    public const int WriteBatchSize = 4;

    /// <summary>줄 간격의 기준을 읽을 템플릿 카드 쪽(<see cref="PrepareAsync"/> 때 정한다).</summary>
    private int _templateSlide;

    public CardPipeline(AgentToolContext ctx)
    {
        this._ctx = ctx;
    }

    /// <summary>요청에서 카드 사양을 뽑아, 외부 답변 모드면 작성 요청문을 보관해 두고 아니면 바로 작성·적용한다.</summary>
    public async Task<string> RunFromRequestAsync(string userRequest, CancellationToken ct)
    {
        // The spec is extracted with Write when available, otherwise Summarize.
        var ask = _ctx.Write ?? _ctx.Summarize
                  ?? throw new AgentToolException("사양을 뽑을 LLM이 없습니다.");

        Status("요청에서 카드 사양을 뽑는 중");

        var outline = _ctx.Sources?.Outline(null) ?? "(첨부 원문 없음)";
        var request = CardJobExtractor.Request(userRequest, outline);

        CardJob job = null;
        string problem = null;
        // At most two attempts; the loop ends as soon as a job is accepted, and the second attempt
        // receives the first attempt's problem.
        for (var attempt = 1; attempt <= 2 && job == null; attempt++)
        {
            var answer = await ask(
                "사용자의 PPT 요청에서 \"카드 템플릿 채우기\" 작업 사양을 JSON으로 뽑는다. 요청에 있는 값만 쓴다.\r\n" +
                "- template_slide: 복제할 카드 템플릿 쪽 번호\r\n" +
                "- after: 새 쪽을 넣을 위치(이 쪽 뒤). \"34쪽 뒤\", \"35·36쪽을 만들고\"면 34\r\n" +
                "- slides: 만들 쪽 순서대로. 각 쪽의 cards는 왼쪽 카드부터 요청에 적힌 순서 그대로, 빠짐없이\r\n" +
                "  - number: 카드 번호(문자열), title: 과제명(요청에 적힌 그대로), tag: 카드 머리 태그(요청에 있으면)\r\n" +
                "  - document: 그 과제의 원문 별칭. 원문 목록에서 과제명과 가장 맞는 것\r\n" +
                "  - title(쪽): 그 쪽의 슬라이드 제목(요청에 있으면)\r\n" +
                "- header: 패널 위 머리말(요청에 있으면), legend: 범례 문구(요청에 있으면)\r\n" +
                "- \"문서(파일)마다 카드 하나\"처럼 카드를 하나하나 적지 않았으면, 원문 목록의 모든 문서로 카드를 만든다.\r\n" +
                "  title은 문서명에서 앞 번호, [붙임] 같은 머리표, \"기획\", \"최종보고서\", \"연구개발계획서\", 확장자를 뺀 과제명,\r\n" +
                "  number는 요청에 없으면 1부터 차례로 붙인다. 쪽을 나누지 말고 slides 하나에 모두 넣는다(코드가 템플릿 카드 수대로 나눈다).\r\n" +
                "- 템플릿 쪽이 \"해당 쪽\", \"그 쪽\"처럼 앞 대화의 쪽을 가리키면, 요청에 적힌 쪽 번호나 문맥의 쪽을 쓴다. 정할 수 없으면 null로 둔다.\r\n" +
                "JSON 하나만 답한다.\r\n" +
                "예: {\"template_slide\": 33, \"after\": 34, \"slides\": [{\"title\": \"…(1/2)\", \"cards\": [" +
                "{\"number\": \"1\", \"title\": \"…\", \"tag\": \"…\", \"document\": \"D1\"}, …]}, …], \"header\": \"…\", \"legend\": \"…\"}",
                problem == null ? request : request + "\n\n앞의 답 문제: " + problem + ". 고쳐서 다시 답한다.",
                ct);

            try
            {
                var extracted = CardJobExtractor.Parse(answer);

                // 현재 요청의 카드 번호가 전부 있는지(대화 요약·발췌에서 긁어온 문서만 남는 일을 막는다)
                var marker = userRequest.LastIndexOf("현재 요청: ", StringComparison.Ordinal);
                // Only text from the last "current request" marker onward is checked for card
                // numbers. Without the marker, the whole request is checked.
                var current = marker < 0 ? userRequest : userRequest[marker..];
                var missing = CardJobExtractor.MissingNumbers(current, extracted);

                // On the second attempt a job with missing numbers is accepted anyway.
                if (missing.Count > 0 && attempt < 2)
                {
                    problem = "요청의 카드 " + string.Join(", ", missing) + "번이 빠졌다";
                    continue;
                }

                job = extracted;
            }
            catch (Exception ex) when (ex is FormatException or JsonException && attempt < 2)
            {
                // The filter applies only to the first attempt, so a parse error on the second
                // attempt propagates out of this method.
                problem = ex.Message;
            }
        }

        if (job == null)
            throw new AgentToolException("요청에서 카드 사양을 뽑지 못했습니다: " + problem);

        var spec = "사양: " + CardJobExtractor.Describe(job) + "\n";

        // External mode prepares the plan and prompt and returns without editing any slide.
        if (_ctx.ExternalWriter)
        {
            var plan = await PrepareAsync(job, ct);
            var prompt = await ExternalPromptAsync(plan, ct);
            _ctx.PendingCards = new PendingCards(plan, prompt);
            return spec + plan.Report
                   + $"작성 요청문을 준비했습니다({prompt.Length:N0}자). 사용자 모델의 답을 붙여넣으면 이어서 적용합니다.\n";
        }

        return spec + await RunAsync(job, ct);
    }

    /// <summary>카드 지시 전체. 정해진 모양이 없으면 <see cref="AgentToolException"/>.</summary>
    public async Task<string> RunAsync(CardJob job, CancellationToken ct)
    {
        var plan = await PrepareAsync(job, ct);
        var report = new StringBuilder(plan.Report);
        // Briefs cover the cards of the split job, one per distinct document.
        var briefs = await BriefAllAsync(plan.AllCards, plan.Budgets, ct);

        Status($"카드 {plan.AllCards.Count}장 문안을 쓰는 중");
        var drafts = await WriteAsync(plan, briefs, report, ct);

        var applied = await ApplyAsync(plan, drafts, ct);

        return report.ToString() + applied;
    }

    /// <summary>외부 답변 모드용. 사용자가 붙여넣은 답만 가지고 레이아웃에 맞춰 적용한다.</summary>
    public async Task<string> ApplyExternalAsync(PendingCards pending, string answer, CancellationToken ct)
    {
        IReadOnlyList<CardDraft> drafts;
        try
        {
            drafts = CardFillPrompts.ParseDrafts(answer,
                pending.Plan.Budgets.Select(b => b.Role).ToList());
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Each of these parse failures becomes an AgentToolException asking the user to check
            // the JSON format.
            throw new AgentToolException(
                "붙여넣은 답을 읽지 못했습니다. 요청문의 출력 형식(JSON)대로인지 확인해 주세요. (" + ex.Message + ")");
        }

        // An answer with no cards is rejected so that no slides are duplicated for nothing.
        if (drafts.Count == 0)
            throw new AgentToolException("붙여넣은 답에 카드가 없습니다.");

        return await ApplyAsync(pending.Plan, drafts, ct);
    }

    /// <summary>보관해 둔 작업의 문안을 프로그램의 LLM으로 써서 적용한다.</summary>
    public async Task<string> WritePendingWithDefaultAsync(PendingCards pending, CancellationToken ct)
    {
        var report = new StringBuilder();
        var plan = pending.Plan;
        // Resumes from the stored plan without calling PrepareAsync again, so the plan's report is
        // not repeated.
        var briefs = await BriefAllAsync(plan.AllCards, plan.Budgets, ct);
        var drafts = await WriteAsync(plan, briefs, report, ct);
        var applied = await ApplyAsync(plan, drafts, ct);
        return report.ToString() + applied;
    }

    /// <summary>모델과 사양에서 작업 계획을 세운다(문안은 쓰지 않는다).</summary>
    public async Task<CardPlan> PrepareAsync(CardJob job, CancellationToken ct)
    {
        var report = new StringBuilder();

        // 1) 템플릿 카드 쪽의 구조를 읽는다
        Status("템플릿 카드 구조를 읽는 중");
        // Recorded so UnifySpacingAsync knows which slide holds the template bodies.
        _templateSlide = job.TemplateSlide;
        var shapes = await Task.Run(() => _ctx.Ppt.ListShapes(_ctx.WorkingPath, job.TemplateSlide), ct);
        var template = CardLayoutAnalyzer.Analyze(shapes);
        // At least one card is required, and the first one serves as the model for the shared
        // budgets and the sample.
        if (template.Cards.Count == 0)
            throw new AgentToolException($"{job.TemplateSlide}쪽에서 카드를 찾지 못했습니다. 카드는 텍스트 없는 세로로 긴 사각형입니다.");

        var model = template.Cards[0];
        if (model.Sections.Count == 0)
            throw new AgentToolException("템플릿 카드에서 소제목·본문 쌍을 찾지 못했습니다.");

        // 2) 각 자리의 글상자 크기(쓸 수 있는 줄 수)
        var titleShape = model.Title;
        // Without a title box, a fixed default title budget is used instead of a measured one.
        var titleBudget = titleShape == null
            ? new TextBudget("title", "제목", 2, 18, 1)
            : TextBudget.Measure("title", "제목", await Lines(job.TemplateSlide, titleShape, ct));

        var budgets = new List<TextBudget>();
        foreach (var section in model.Sections)
            budgets.Add(TextBudget.Measure(section.Role, section.Label, await Lines(job.TemplateSlide, section.Body, ct)));

        // 3) 카드 자리마다의 예산(자리마다 글상자 크기가 다를 수 있다)
        var positionBudgets = new List<(TextBudget Title, IReadOnlyList<TextBudget> Sections)>();
        // One budget pair per template card position. A card without a title box reuses the shared
        // title budget.
        foreach (var card in template.Cards)
        {
            TextBudget title = card.Title == null
                ? titleBudget
                : TextBudget.Measure("title", "제목", await Lines(job.TemplateSlide, card.Title, ct));

            var sections = new List<TextBudget>();
            foreach (var section in card.Sections)
                sections.Add(TextBudget.Measure(section.Role, section.Label,
                    await Lines(job.TemplateSlide, section.Body, ct)));

            positionBudgets.Add((title, sections));
        }

        // 4) 톤·분위기용 예시 문안
        var sample = await SampleAsync(job.TemplateSlide, model, ct);

        // 5) 템플릿 카드 수대로 쪽을 나눈다(쪽 전개는 적용할 때 한다)
        var slots = template.Cards.Count;
        // Cards are regrouped into slides of at most the template's slot count before the report
        // and plan are built.
        job = CardJobExtractor.SplitToCapacity(job, slots);
        report.Append($"템플릿 {job.TemplateSlide}쪽: 카드 {slots}개, " +
                      $"예산 {titleBudget.Describe().Replace("제목: ", "제목 ")}; " +
                      string.Join("; ", budgets.Select(b => b.Describe()))).Append('\n');

        return new CardPlan(job, template, titleBudget, budgets, positionBudgets, sample, report.ToString());
    }

    /// <summary>문안을 쓰는 외부 모델에 보낼 요청문. 카드 자리 예산, 원문 발췌, 양식과 지시를 묶는다.</summary>
    private async Task<string> ExternalPromptAsync(CardPlan plan, CancellationToken ct)
    {
        // 외부 답변 모드에서는 답변을 받기 전에 만들 카드에 원문 발췌를 붙인다(과제는 여러 장에서 되풀이될 수 있다)
        var excerpts = new List<(CardSpec, string)>();
        // Excerpts are cached per document without regard to case, so a document repeated across
        // cards is read once.
        var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var card in plan.AllCards)
        {
            string text = "";
            if (!string.IsNullOrEmpty(card.Document) && _ctx.Sources != null)
            {
                if (!cache.TryGetValue(card.Document, out text))
                {
                    Status("원문 " + card.Document + " 발췌 중");
                    try
                    {
                        text = await Task.Run(() => _ctx.Sources.Excerpts(
                                   card.Document, PptAgentTools.BriefQueries, 2,
                                   ExternalExcerptChars), ct);
                    }
                    catch (AgentToolException ex)
                    {
                        // Only AgentToolException becomes an inline note; other failures
                        // propagate.
                        text = "(원문을 찾지 못함: " + ex.Message + ")";
                    }

                    cache[card.Document] = text;
                }
            }

            // A card with no excerpt text gets only its position budget text.
            excerpts.Add((card,
                PositionBudgetText(plan, card) + "\n" +
                (text.Length == 0 ? "" : "원문 발췌(국가 R&D 기획보고서):\n" + text)));
        }

        return CardFillPrompts.ExternalPrompt(CardFillPrompts.WriterRequest(
            excerpts, plan.TitleBudget, plan.Budgets, plan.Sample));
    }

    private async Task<string> ApplyAsync(CardPlan plan, IReadOnlyList<CardDraft> drafts, CancellationToken ct)
    {
        var report = new StringBuilder();
        var ppt = _ctx.Ppt;
        var path = _ctx.WorkingPath;

        var job = plan.Job;
        var template = plan.Template;
        var budgets = plan.Budgets;
        var positionBudgets = plan.PositionBudgets;
        var allCards = plan.AllCards.ToList();

        // This path can run without PrepareAsync on this instance (WritePendingWithDefaultAsync,
        // ApplyExternalAsync), so the template slide is set here too.
        _templateSlide = job.TemplateSlide;

        // 쪽을 전개한다
        var filled = new List<(int Slide, string Address, TextBudget Budget, IReadOnlyList<string> Paragraphs)>();
        // Each new slide goes after the previous new one, so slides keep the job's order.
        var insertAfter = job.InsertAfter;

        for (var s = 0; s < job.Slides.Count; s++)
        {
            var spec = job.Slides[s];
            Status($"{s + 1}/{job.Slides.Count}번째 슬라이드를 만드는 중");

            var slide = await Task.Run(() => ppt.DuplicateSlide(path, job.TemplateSlide, insertAfter), ct);
            _ctx.Origins.RecordDuplicate(job.TemplateSlide, slide);

            // 이 앞으로 새 쪽이 들어가 템플릿 쪽이 뒤로 밀렸다면 원래의 카드 템플릿을 다시 가리킨다
            if (job.TemplateSlide > insertAfter)
                job = job with { TemplateSlide = job.TemplateSlide + 1 };
            // Example: template 36 and insertAfter 34 put the copy at 35 and push the template to
            // 37. Template 33 and insertAfter 34 leave the template at 33.
            _templateSlide = job.TemplateSlide;
            // The next copy is inserted after this one.
            insertAfter = slide;

            var shapes = await Task.Run(() => ppt.ListShapes(path, slide), ct);
            // Card slots are analyzed on the copy, whose shape addresses differ from the
            // template's.
            var layout = CardLayoutAnalyzer.Analyze(shapes);

            // 이 쪽에 쓸 카드보다 자리가 많으면 남는 카드를 지운다
            await TrimCardsAsync(slide, layout, spec.Cards.Count, ct);

            // The header is filled only when the job has one and the slide has a header box.
            if (!string.IsNullOrEmpty(job.Header) && layout.Header != null)
                await FillAsync(slide, CardLayoutAnalyzer.Addr(layout.Header), new[] { job.Header! }, ct);
            if (!string.IsNullOrEmpty(spec.Title))
                await RetitleAsync(slide, layout, spec.Title, ct);
            if (!string.IsNullOrEmpty(job.Legend))
                await AddLegendAsync(slide, template, layout, job.Legend, ct);

            for (var c = 0; c < spec.Cards.Count; c++)
            {
                // Cards fill the layout's slots by index, left to right.
                var card = layout.Cards[c];
                var cardSpec = spec.Cards[c];
                // A draft is matched by card number first, then by the card's overall index.
                // Example: if no draft has number "3" and card "3" is the third card, drafts[2] is
                // used if it exists.
                var draft = drafts.FirstOrDefault(d => d.Number == cardSpec.Number)
                            ?? drafts.ElementAtOrDefault(allCards.IndexOf(cardSpec));
                // A card with no usable draft is still filled, with blank bodies, and the report
                // says so.
                if (draft is not { Sections.Count: > 0 })
                    report.Append($"카드 {cardSpec.Number}({cardSpec.Title}): 받은 문안이 없어 본문을 비웠습니다\n");

                // Positions beyond the measured ones reuse the last position's budgets. An empty
                // section list falls back to the model card's budgets.
                var (titleBudget, sectionBudgets) = positionBudgets[Math.Min(c, positionBudgets.Count - 1)];
                // c+1 is the card position used in the C{n} shape names.
                filled.AddRange(await FillCardAsync(slide, c + 1, card, cardSpec, draft,
                    titleBudget, sectionBudgets.Count > 0 ? sectionBudgets : budgets, ct));
            }

            // 줄 간격을 템플릿 카드의 우세값으로 맞춘다
            await UnifySpacingAsync(slide, template, ct);

            // Both the change log and the report list the card numbers placed on this slide.
            _ctx.Changes.Add($"{slide}쪽 카드 {string.Join("·", spec.Cards.Select(x => x.Number))} 작성");
            report.Append($"{slide}쪽: 카드 {string.Join("·", spec.Cards.Select(x => x.Number))}\n");
        }

        // 줄 예산을 넘는 상자는 정해 둔 바퀴만큼 다시 쓰게 한다
        await FitAsync(filled, report, ct);

        // 품질 점검
        foreach (var slide in filled.Select(f => f.Slide).Distinct())
        {
            // Only slides that received filled boxes are linted, each once.
            var issues = await PptAgentTools.LintAsync(_ctx, slide, null, ct);
            report.Append($"{slide}쪽 {LayoutLint.Describe(issues)}\n");
        }

        // LLM 사용량
        var usage = _ctx.Meter;
        // Usage is reported only when a meter is attached.
        if (usage != null)
            report.Append("LLM 사용: ").Append(UsageMeter.Describe(usage.Snapshot())).Append('\n');

        return report.ToString();
    }
}
