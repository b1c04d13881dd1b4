/*
 * Runs a PowerPoint task plan through three stages: planning, preview and apply. The source file
 * is never edited. Create or PlanExternalAsync records the source path and its last write time.
 * PreparePreviewAsync checks the commands and renders before-thumbnails. ApplyAsync runs the
 * commands on a new copy. Each later stage needs the state left by the previous stage and an
 * unchanged source file, and a failed apply deletes its partial copy.
 */
using System.Text.Json;
using ValdeVo.Agent;
using ValdeVo.Agent.Cards;
using ValdeVo.Llm;
using ValdeVo.PowerPoint;
using ValdeVo.Rag;
using ValdeVo.Services;
using ValdeVo.Models;

namespace ValdeVo.Application;

public sealed class ApprovalWorkflow
{
    private readonly IPptComService _ppt;
    private readonly RenderValidator _renderValidator;
    private readonly LayoutDecisionRouter _layoutRouter;
    public ApprovalWorkflow(IPptComService pptService, RenderValidator renderValidator, LayoutDecisionRouter layoutRouter) { _ppt = pptService; _renderValidator = renderValidator; _layoutRouter = layoutRouter; }

    /// <summary>
    /// Throws when the session has no presentation or its file is missing. The last write time
    /// captured here is what EnsureSourceUnchanged compares against, so any save to the source
    /// after this point blocks preview and apply.
    /// </summary>
    public PptJob Create(string instruction, PptTaskPlan plan, DocumentSession session)
    {
        var path = session.Presentation?.Path ?? throw new InvalidOperationException("먼저 대상 PPT를 선택해 주세요.");
        if (!File.Exists(path)) throw new FileNotFoundException("대상 PPT 파일을 찾을 수 없습니다.", path);
        return new PptJob { Id = Guid.NewGuid(), SourcePath = Path.GetFullPath(path), SourceLastWriteUtc = File.GetLastWriteTimeUtc(path), Instruction = instruction, Plan = plan };
    }

    /// <summary>외부 요청을 작업계획으로 받아 승인 대기 작업을 만든다: PptPromptBuilder → LLM → PptTaskPlan JSON.
    /// 요청이 파일을 적었으면 열려 있든 아니든 그 파일이 대상이다.</summary>
    public async Task<PptJob> PlanExternalAsync(ILlmClient llm, ExternalRequest request, DocumentSession session, CancellationToken cancellationToken = default)
    {
        // A non-empty file in the request replaces the session's presentation before the prompt is
        // built, so both the plan and the job target that file. A missing file throws before any
        // LLM call.
        if (request.File is { Length: > 0 } file)
            session.Presentation = File.Exists(file)
                ? new PptPresentation(Path.GetFileName(file), Path.GetFullPath(file), _ppt.ListSlides(file).Count)
                : throw new FileNotFoundException("요청한 파일을 찾을 수 없습니다: " + file, file);
        var completion = await llm.CompleteAsync(PptPromptBuilder.BuildPlanRequest(request.Text, session), cancellationToken);
        // The JSON is first cut out of the completion text, and web defaults match camelCase names
        // case-insensitively. A null result throws.
        var plan = JsonSerializer.Deserialize<PptTaskPlan>(CardFillPrompts.ExtractJson(completion.Content ?? ""), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidDataException("작업계획이 비어 있습니다.");
        var job = Create(request.Text, plan, session); job.ExternalRequestId = request.Id;
        return job;
    }

    public async Task<string> PreparePreviewAsync(PptJob job, CancellationToken cancellationToken = default)
    {
        // Only a Planned job can be previewed, and only while the source still has the write time
        // captured in Create.
        EnsureState(job, PptJobState.Planned); EnsureSourceUnchanged(job);
        var lines = new List<string> { "원본은 변경하지 않습니다: " + Path.GetFileName(job.SourcePath), "적용 시 사본을 생성합니다." };
        foreach (var command in job.Plan.Commands)
        {
            ValidateCommand(command);
            lines.Add(Describe(command));
            // ExpectedText acts as a precondition: the shape's current text must match it exactly
            // (ordinal comparison), and a missing shape also fails.
            if (command.Name == "replace_shape_text" && command.ExpectedText is not null)
            {
                var actual = _ppt.GetShapeInfo(job.SourcePath, command.SlideIndex!.Value, command.ShapeName!);
                if (actual is null || !string.Equals(actual.FullText, command.ExpectedText, StringComparison.Ordinal))
                    throw new InvalidOperationException($"{command.SlideIndex}쪽 '{command.ShapeName}'의 현재 텍스트가 계획의 사전상태와 다릅니다.");
            }
        }
        // The router runs only when the plan asks for a template search. Its decision is kept on
        // the job and later decides what insert_slide copies.
        if (job.Plan.Commands.Any(command => command.Name == "search_template_library"))
        {
            var decision = await _layoutRouter.DecideAsync(job.Instruction, job.SourcePath, cancellationToken);
            job.LayoutDecision = decision; lines.Add(DescribeDecision(decision));
        }
        // Renders only the source slides the plan names. For example, editing slide 3 and
        // duplicating slide 5 renders slides 3 and 5.
        job.BeforeThumbnails = await _renderValidator.RenderSlidesAsync(job.SourcePath, GetSourceSlides(job.Plan), cancellationToken);
        job.Preview = string.Join(Environment.NewLine, lines); job.State = PptJobState.PreviewReady;
        return job.Preview;
    }

    public async Task<string> ApplyAsync(PptJob job, CancellationToken cancellationToken = default)
    {
        EnsureState(job, PptJobState.PreviewReady); EnsureSourceUnchanged(job);
        job.State = PptJobState.Applying;
        var resultPath = CreateCopyPath(job.SourcePath);
        try
        {
            // overwrite: false makes File.Copy throw rather than replace a file that appeared
            // after the name was chosen, and that exception goes to the general catch.
            File.Copy(job.SourcePath, resultPath, overwrite: false);
            foreach (var command in job.Plan.Commands)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Commands without a case here, such as save_copy, analyze_presentation and
                // search_template_library, change nothing at apply time.
                switch (command.Name)
                {
                    case "duplicate_slide":
                        await Task.Run(() => _ppt.DuplicateSlide(resultPath, command.SourceSlideIndex!.Value, command.InsertAfterSlideIndex!.Value), cancellationToken); break;
                    case "insert_slide":
                        var candidate = job.LayoutDecision?.Candidate;
                        if (candidate is not null)
                        {
                            // A TemplateLibrary decision imports the candidate slide from the
                            // candidate's own file. Any other kind duplicates the candidate's
                            // slide index inside the copy. Without a candidate, the command's own
                            // SourceSlideIndex is duplicated.
                            if (job.LayoutDecision!.Kind == LayoutDecisionKind.TemplateLibrary)
                                await Task.Run(() => _ppt.ImportSlide(candidate.FilePath, candidate.SlideIndex, resultPath, command.InsertAfterSlideIndex!.Value), cancellationToken);
                            else
                                await Task.Run(() => _ppt.DuplicateSlide(resultPath, candidate.SlideIndex, command.InsertAfterSlideIndex!.Value), cancellationToken);
                        }
                        else if (command.SourceSlideIndex is not null)
                            await Task.Run(() => _ppt.DuplicateSlide(resultPath, command.SourceSlideIndex.Value, command.InsertAfterSlideIndex!.Value), cancellationToken);
                        break;
                    case "replace_shape_text":
                        await Task.Run(() => _ppt.SetShapeText(resultPath, command.SlideIndex!.Value, command.ShapeName!, command.NewText!), cancellationToken); break;
                    case "validate_layout":
                        // The analysis result is not kept, so this step affects the job only if it
                        // throws.
                        await Task.Run(() => _ppt.AnalyzePresentation(resultPath, null, cancellationToken), cancellationToken); break;
                }
            }
            // Validation runs before the after-thumbnails, so the thumbnails show the file as
            // ValidateAndCorrectAsync left it.
            job.Validation = await _renderValidator.ValidateAndCorrectAsync(resultPath, GetResultSlides(job.Plan), cancellationToken);
            job.AfterThumbnails = await _renderValidator.RenderSlidesAsync(resultPath, GetResultSlides(job.Plan), cancellationToken);
            job.ResultPath = resultPath; job.State = PptJobState.Completed; return resultPath;
        }
        catch (OperationCanceledException) { job.State = PptJobState.Cancelled; TryDeleteIncompleteCopy(resultPath); throw; }
        catch (Exception ex) { job.State = PptJobState.Failed; job.Error = ex.Message; TryDeleteIncompleteCopy(resultPath); throw; }
    }

    public void Cancel(PptJob job)
    {
        // Only the state changes here. Because a Cancelled job fails EnsureState,
        // PreparePreviewAsync and ApplyAsync both reject it afterwards.
        if (job.State is PptJobState.Completed or PptJobState.Failed) return;
        job.State = PptJobState.Cancelled;
    }

    private static void ValidateCommand(PptPlanCommand command)
    {
        // Slide numbers must be at least 1, but the insert-after position may be 0. insert_slide
        // must pass this check even when a layout candidate later supplies the slide.
        if (command.Name is "duplicate_slide" or "insert_slide" && (command.SourceSlideIndex is null or <= 0 || command.InsertAfterSlideIndex is null or < 0))
            throw new InvalidOperationException(command.Name + "에 복제 원본/삽입 위치가 없습니다.");
        if (command.Name == "replace_shape_text" && (command.SlideIndex is null or <= 0 || string.IsNullOrWhiteSpace(command.ShapeName) || command.NewText is null))
            throw new InvalidOperationException("replace_shape_text에 슬라이드, Shape 또는 새 텍스트가 없습니다.");
    }

    private static string Describe(PptPlanCommand command) => command.Name switch
    {
        "duplicate_slide" => $"• {command.SourceSlideIndex}쪽을 복제해 {command.InsertAfterSlideIndex}쪽 뒤에 삽입",
        "insert_slide" => $"• {command.SourceSlideIndex}쪽을 복제해 {command.InsertAfterSlideIndex}쪽 뒤에 삽입",
        "replace_shape_text" => $"• {command.SlideIndex}쪽 '{command.ShapeName}' 텍스트 교체",
        "validate_layout" => "• 적용 결과 레이아웃 검사", "save_copy" => "• 결과를 사본으로 저장",
        "analyze_presentation" => "• " + (command.SlideIndex is null ? "문서" : $"{command.SlideIndex}쪽") + " 구조 분석",
        "search_template_library" => "• 템플릿 후보 검색(현재 단계에서는 기록만 수행)", _ => "• " + command.Name
    };
    private static void EnsureState(PptJob job, PptJobState expected) { if (job.State != expected) throw new InvalidOperationException($"작업 상태가 올바르지 않습니다: {job.State}"); }
    private static void EnsureSourceUnchanged(PptJob job)
    { if (!File.Exists(job.SourcePath) || File.GetLastWriteTimeUtc(job.SourcePath) != job.SourceLastWriteUtc) throw new IOException("계획 수립 후 원본 파일이 변경되었습니다. 다시 분석해 주세요."); }
    /// <summary>
    /// For deck.pptx the copy is deck_ValdeVo_&lt;local timestamp&gt;.pptx in the same folder. If
    /// that name exists, _2, then _3, and so on are added before the extension.
    /// </summary>
    private static string CreateCopyPath(string source)
    { var folder = Path.GetDirectoryName(source)!; var name = Path.GetFileNameWithoutExtension(source); var ext = Path.GetExtension(source); var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss"); var path = Path.Combine(folder, $"{name}_ValdeVo_{stamp}"); var candidate = path + ext; var index = 2; while (File.Exists(candidate)) candidate = $"{path}_{index++}{ext}"; return candidate; }
    /// <summary>
    /// Delete errors are swallowed so that the exception ApplyAsync rethrows is the original one.
    /// </summary>
    private static void TryDeleteIncompleteCopy(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    /// <summary>
    /// Confidence is formatted with P0, so 0.85 shows as a whole 85 percent.
    /// </summary>
    private static string DescribeDecision(LayoutDecision decision) => decision.Candidate is null
        ? $"• 레이아웃 결정: 신규 생성 · 신뢰도 {decision.Confidence:P0} · {decision.Reason}"
        : $"• 레이아웃 결정: {decision.Kind} · {Path.GetFileName(decision.Candidate.FilePath)} {decision.Candidate.SlideIndex}쪽 · 신뢰도 {decision.Confidence:P0} · {decision.Candidate.Reason}";
    /// <summary>
    /// With no slide numbers in the plan, slide 1 is rendered.
    /// </summary>
    private static IReadOnlySet<int> GetSourceSlides(PptTaskPlan plan) { var slides = new HashSet<int>(); foreach (var command in plan.Commands) { if (command.SlideIndex is > 0) slides.Add(command.SlideIndex.Value); if (command.SourceSlideIndex is > 0) slides.Add(command.SourceSlideIndex.Value); } if (slides.Count == 0) slides.Add(1); return slides; }
    /// <summary>
    /// Inserted slides are checked at InsertAfterSlideIndex + 1; inserting after slide 3 checks
    /// slide 4. With nothing found, slide 1 is used.
    /// </summary>
    private static IReadOnlySet<int> GetResultSlides(PptTaskPlan plan) { var slides = new HashSet<int>(); foreach (var command in plan.Commands) { if (command.SlideIndex is > 0) slides.Add(command.SlideIndex.Value); if (command.InsertAfterSlideIndex is >= 0) slides.Add(command.InsertAfterSlideIndex.Value + 1); } if (slides.Count == 0) slides.Add(1); return slides; }
}
