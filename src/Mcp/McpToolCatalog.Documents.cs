/*
 * Runs MCP tool calls by name and turns failures into error results. Each call is logged with its
 * name, target file, elapsed time and outcome, followed by a line describing PowerPoint's state.
 * Most handlers first find their target presentation through ResolveFile, which accepts an empty
 * value (the presentation being viewed), an absolute path, or part of the file name of a saved
 * open document. When that lookup fails, ResolveFile retries briefly after a recent open or adds
 * hints about Protected View or windowless documents. Opening a presentation or showing a window
 * stamps _lastOpen, which the retry reads. Handlers that edit a presentation wrap their PowerPoint
 * work in WriteAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using ValdeVo.Agent.Tools;
using ValdeVo.Llm;
using ValdeVo.Models;
using ValdeVo.Services;

namespace ValdeVo.Mcp;

public sealed partial class McpToolCatalog
{
    /// <summary>
    /// PowerPoint service used by every handler to list, open, read and edit presentations, and
    /// queried for state after each call.
    /// </summary>
    private readonly IPptComService _ppt;

    /// <summary>
    /// Registry that CallAgentTool uses to run agent tools by name, passing the raw JSON arguments
    /// through.
    /// </summary>
    private readonly ToolRegistry _agentTools;

    public IReadOnlyCollection<McpTool> Tools => _tools.Values;

    /// <summary>
    /// Logging wrapper around CallCoreAsync. The file label is "(보고 있는 문서)" when an object argument
    /// has no file, and empty when the arguments are not an object.
    /// </summary>
    public async Task<McpToolResult> CallAsync(
        string name, JsonElement arguments, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        var file = arguments.ValueKind == JsonValueKind.Object
            ? ToolArgs.OptionalString(arguments, "file") ?? "(보고 있는 문서)"
            : "";
        // Stays null only if CallCoreAsync throws, which in practice means cancellation, so the
        // finally block logs the call as "취소".
        McpToolResult? result = null;
        try
        {
            return result = await CallCoreAsync(name, arguments, cancellationToken);
        }
        finally
        {
            // An error outcome shows the first content text with line breaks turned into spaces,
            // clipped by Shorten to 200 characters.
            var outcome = result is null ? "취소" : result.IsError ? $"오류: {Shorten(result.Content.FirstOrDefault()?.Text)}" : "ok";
            PptDiagnosticLog.Write("mcp", $"{name} file={file} {watch.ElapsedMilliseconds}ms {outcome}");

            // 도구가 PowerPoint를 어떤 문서로 보고 끝냈는지 한 줄.
            string state;
            // DescribeState runs on the thread pool. A failure to read state is logged instead of
            // thrown, so it cannot replace the call's result or exception while the finally block
            // runs.
            try { state = await Task.Run(_ppt.DescribeState); }
            catch (Exception ex) { state = "상태 읽기 실패: " + ex.GetBaseException().Message; }
            PptDiagnosticLog.Write("state", state);
        }
    }

    /// <summary>로그 한 줄에 넣을 만큼 줄인다.</summary>
    private static string Shorten(string? text) =>
        Application.ConsoleFormatting.Clip((text ?? "").ReplaceLineEndings(" "), 200);

    /// <summary>
    /// An unknown tool name or non-object arguments return an error result before any tool runs.
    /// </summary>
    private async Task<McpToolResult> CallCoreAsync(
        string name, JsonElement arguments, CancellationToken cancellationToken)
    {
        if (!_tools.TryGetValue(name, out var tool))
            return McpToolResult.Error($"'{name}' 도구는 없습니다.");

        if (arguments.ValueKind != JsonValueKind.Object)
            return McpToolResult.Error("인자는 JSON 객체여야 합니다.");

        // The order of the catch clauses matters. The intervention check uses GetBaseException, so
        // it also matches when the exception is wrapped. Any other exception falls through to the
        // generic message prefixed with the tool name.
        try
        {
            return await tool.Call(arguments, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that the caller sees the cancellation, rather than receiving an error
            // result.
            throw;
        }
        catch (Exception ex) when (ex.GetBaseException() is PptUserInterventionException)
        {
            return McpToolResult.Error($"사용자가 PowerPoint에서 도형이나 글을 선택해 작업을 멈췄습니다. 사용자에게 확인한 뒤 다시 부르세요.");
        }
        catch (AgentToolException ex)
        {
            return McpToolResult.Error(ex.Message);
        }
        catch (Exception ex)
        {
            return McpToolResult.Error($"{name} 실행 실패: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// show_window counts only when it is explicitly true; a missing value or false both mean no
    /// window.
    /// </summary>
    public string ResolveFile(JsonElement args) =>
        ResolveFile(ToolArgs.OptionalString(args, "file"), ToolArgs.OptionalBool(args, "show_window") == true);

    /// <summary>
    /// The loop ends only by returning or throwing. Catch filters are tried in order: first a 500
    /// ms retry while a recent open (within RecentOpenWindow) is settling and the total time is
    /// under RetryAfterOpen, then the Protected View hint, then windowless documents. If no filter
    /// matches, the original exception propagates.
    /// </summary>
    public string ResolveFile(string? file, bool showWindow = false)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        try
        {
            // After a successful lookup, a document with no window is shown only when exactly one
            // windowless document matches the path, so the target is unambiguous.
            var resolved = ResolveFileOnce(file);
            // 창 없이 떠 있는 문서를 골랐으면 화면에 띄운다.
            if (showWindow && !_ppt.IsOpenInWindow(resolved) && Windowless(resolved).Count == 1)
                ShowWindow(resolved);
            return resolved;
        }
        catch (AgentToolException) when (DateTime.UtcNow - _lastOpen < RecentOpenWindow && watch.Elapsed < RetryAfterOpen)
        {
            // Blocks the calling thread between attempts rather than awaiting.
            Thread.Sleep(500);
        }
        catch (AgentToolException ex) when (ProtectedViewHint(file) is { } hint)
        {
            // Keeps the original lookup message and appends the Protected View guidance after it.
            throw new AgentToolException($"{ex.Message} {hint}");
        }
        catch (AgentToolException ex) when (Windowless(file) is { Count: > 0 } hidden)
        {
            // 창을 닫았는데 문서가 PowerPoint 안에 그대로 남는 일이 있다.
            if (showWindow && hidden.Count == 1)
            {
                // A single hidden match is given a window and returned as if it had resolved
                // normally.
                ShowWindow(hidden[0].Path);
                return hidden[0].Path;
            }
            throw new AgentToolException(
                $"{ex.Message} 창 없이 PowerPoint에 남아 있는 문서가 있습니다: {string.Join(", ", hidden.Select(h => h.Path))}. "
                + "창을 닫았는데 문서가 메모리에 남은 것입니다(저장 안 된 고침이 있을 수 있음). open_presentation(path)로 창을 다시 띄우거나 이 도구에 show_window=true를 주세요.");
        }
    }

    /// <summary>창 없이 떠 있는 문서 — 창을 닫았는데 문서가 남은 경우.</summary>
    private IReadOnlyList<OpenPresentationInfo> Windowless(string? file)
    {
        // Any failure to list windowless documents yields an empty list, so callers treat it as
        // none.
        IReadOnlyList<OpenPresentationInfo> all;
        try { all = _ppt.ListWindowlessPresentations(); }
        catch { return Array.Empty<OpenPresentationInfo>(); }
        // An absolute path must equal the document path, ignoring case. A bare name matches as a
        // fragment of the file name, so "report" matches "C:\d\Q3 report.pptx". An empty value
        // returns every windowless document.
        file = file?.Trim().Trim('"');
        if (string.IsNullOrEmpty(file))
            return all;
        return all.Where(o => string.Equals(o.Path, file, StringComparison.OrdinalIgnoreCase)
            || (!Path.IsPathFullyQualified(file)
                && Path.GetFileName(o.Path).Contains(file, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>창 없이 도는 문서에 창을 띄운다.</summary>
    private void ShowWindow(string path)
    {
        PptDiagnosticLog.Event("show-window", new { path });
        // Stamped before opening so that lookups right after this call fall inside the retry
        // window.
        _lastOpen = DateTime.UtcNow;
        var opened = _ppt.OpenAndWait(path, unblock: false, timeout: TimeSpan.FromSeconds(30));
        // Only Normal or ReadOnly count as shown; any other state throws.
        if (opened.State is OpenedState.Normal or OpenedState.ReadOnly)
            return;
        throw new AgentToolException($"창 없이 남은 문서 {Path.GetFileName(path)}에 창을 띄우지 못했습니다. open_presentation으로 다시 해 보세요.");
    }

    /// <summary>
    /// 「제한된 보기」로 열린 창의 문서는 도구가 읽지 못한다 — 그런 창이 있으면 안내문을 돌려준다.
    /// </summary>
    private string? ProtectedViewHint(string? file)
    {
        IReadOnlyList<ProtectedViewInfo> views;
        // Returns null if listing fails, letting the caller's catch filter move on to the next
        // clause.
        try { views = _ppt.ListProtectedViews(); }
        catch { return null; }
        file = file?.Trim().Trim('"');
        // An empty file matches every Protected View window. Otherwise a window matches if its
        // name contains the file-name part of the argument, or if its path equals the argument,
        // ignoring case.
        var matched = views.Where(v => string.IsNullOrEmpty(file)
            || v.Name.Contains(Path.GetFileName(file), StringComparison.OrdinalIgnoreCase)
            || string.Equals(v.Path, file, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matched.Count == 0)
            return null;
        return $"「제한된 보기」로 열린 창이 있습니다({string.Join(", ", matched.Select(v => v.Name))}). 이 창의 문서는 도구가 읽지 못합니다. " +
               "사용자에게 확인받고 open_presentation(path, unblock=true)로 편집 모드로 다시 여세요.";
    }

    /// <summary>한 번의 찾기 — 문서가 없으면 예외를 던지고, 다시 부를지는 <see cref="ResolveFile(string, bool)"/>가 정한다.</summary>
    private string ResolveFileOnce(string? file)
    {
        // Surrounding quotes and spaces are removed first, so a pasted "C:\x.pptx" still resolves.
        file = file?.Trim().Trim('"');

        if (string.IsNullOrEmpty(file))
        {
            // With no file given, the result is the path of the presentation being viewed. A
            // missing or empty path is an error.
            var activeFile = _ppt.GetActivePresentation()?.Path;
            if (string.IsNullOrEmpty(activeFile))
                throw new AgentToolException("PowerPoint에서 보고 있는 문서가 없습니다. file에 PPT 경로를 주거나 open_presentation으로 여세요.");
            return activeFile;
        }

        if (Path.IsPathFullyQualified(file))
        {
            // An absolute path is normalized, then checked for a presentation extension (ignoring
            // case) and for existence on disk. It does not need to be open.
            var full = Path.GetFullPath(file);
            if (!PresentationExtensions.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase))
                throw new AgentToolException("PPT 파일(.pptx·.pptm·.ppt)이 아닙니다.");
            if (!File.Exists(full))
                throw new AgentToolException($"파일이 없습니다: {full}");
            return full;
        }

        // 파일명만 주면 열린(저장된) 문서에서 찾는다.
        var names = _ppt.ListOpenWindows().Where(o => o.IsSaved).ToList();
        var named = names.Where(o => Path.GetFileName(o.Path).Contains(file, StringComparison.OrdinalIgnoreCase)).ToList();
        // An exact base-name match wins over fragment matches. With "deck.pptx" and
        // "deck-old.pptx" open, "deck" returns deck.pptx, while "dec" matches both and is
        // ambiguous.
        var exact = named.Where(o => string.Equals(Path.GetFileNameWithoutExtension(o.Path), file, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 1)
            return exact[0].Path; // 정확한 이름

        if (named.Count == 0)
            throw new AgentToolException($"'{file}' 이름이 든 열린 문서가 없습니다. 열린 문서: {(names.Count == 0 ? "없음" : string.Join(", ", names.Select(o => o.Name)))}");
        if (named.Count > 1)
            throw new AgentToolException($"'{file}' 이름이 든 문서가 여럿입니다: {string.Join(", ", named.Select(o => o.Name))}. 더 구체적으로 주세요.");
        return named[0].Path;
    }

    /// <summary>
    /// Each call gets a new GUID as its call id ("N" format, 32 hex digits). Read-only tools run
    /// directly; writing tools run inside WriteAsync against the resolved file.
    /// </summary>
    private async Task<McpToolResult> CallAgentTool(string name, bool writes, JsonElement args, CancellationToken ct)
    {
        var file = ResolveFile(args);
        if (!writes)
        {
            var outcome = await _agentTools.ExecuteAsync(new AgentToolContext(_ppt, file), new LlmToolCall(Guid.NewGuid().ToString("N"), name, args.GetRawText()), ct);
            return new McpToolResult(new[] { McpContent.FromText(outcome.Content) }, outcome.IsError);
        }

        return await WriteAsync(file, async () =>
        {
            var result = await _agentTools.ExecuteAsync(new AgentToolContext(_ppt, file), new LlmToolCall(Guid.NewGuid().ToString("N"), name, args.GetRawText()), ct);
            return new McpToolResult(new[] { McpContent.FromText(result.Content) }, result.IsError);
        });
    }

    /// <summary>
    /// True when some read-only window shows this path, compared ignoring case.
    /// </summary>
    private bool IsReadOnlyWindow(string path) =>
        _ppt.ListOpenWindows().Any(o => o.IsReadOnly
            && string.Equals(o.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The header counts only windowed presentations. Windowless and Protected View entries are
    /// listed above them, and the active presentation is marked with ▶.
    /// </summary>
    private McpToolResult ListPresentations()
    {
        var presentations = _ppt.ListOpenWindows();
        var protectedViews = _ppt.ListProtectedViews();
        var windowless = Windowless(null);
        // The early return applies only when all three lists are empty; a lone Protected View
        // window still produces the full listing.
        if (presentations.Count == 0 && protectedViews.Count == 0 && windowless.Count == 0)
            return McpToolResult.Ok("PowerPoint에 열린 문서가 없습니다.");

        var text = new StringBuilder($"열린 문서 {presentations.Count}개\n");
        // 창 없이 떠 있는 문서도 보인다 — 창을 닫았는데 문서가 메모리에 남는 경우.
        foreach (var o in windowless)
            text.AppendLine($"  {o.Name} · {o.SlideCount}쪽 · 창 없음(창을 닫았는데 메모리에 남음) — open_presentation(path)로 창 띄우기 · {o.Path}");
        foreach (var v in protectedViews)
            text.AppendLine($"  {v.Name} · 「제한된 보기」 — 도구가 읽지 못함. open_presentation(path, unblock=true)로 편집 모드로 다시 연다" + (v.Path.Length > 0 ? " · " + v.Path : ""));
        foreach (var o in presentations)
            text.AppendLine($"{(o.IsActive ? "▶" : " ")} {o.Name} · {o.SlideCount}쪽 · {(o.IsSaved ? o.Path : "저장 안 된 새 문서")}{(o.IsReadOnly ? " · 읽기 전용(고쳐도 같은 이름으로 저장 안 됨)" : "")}");
        var active = _ppt.GetActivePresentation();
        // The slide line appears only when there is an active presentation that reports a current
        // slide.
        if (active?.CurrentSlide is { } slide)
            text.AppendLine($"보고 있는 쪽: {active.Name} {slide}쪽");
        return McpToolResult.Ok(text.ToString().TrimEnd());
    }

    private async Task<McpToolResult> OpenPresentation(JsonElement args, CancellationToken ct)
    {
        var file = ToolArgs.OptionalString(args, "path")?.Trim().Trim('"')
            ?? throw new AgentToolException("인자 'path'가 필요합니다.");
        // Only absolute paths are accepted. ResolveFileOnce then checks the extension and that the
        // file exists, without needing the presentation to be open.
        if (!Path.IsPathFullyQualified(file))
            throw new AgentToolException("path는 PPT 절대 경로여야 합니다.");
        var path = ResolveFileOnce(file);

        bool unblock = ToolArgs.OptionalBool(args, "unblock") == true;
        // wait_seconds defaults to 60 and is clamped to 1–300, so 500 becomes 300 and 0 becomes 1.
        var timeout = TimeSpan.FromSeconds(Math.Clamp(ToolArgs.OptionalInt(args, "wait_seconds") ?? 60, 1, 300));
        _lastOpen = DateTime.UtcNow; // 뒤이은 도구 호출의 짧은 다시 찾기 창

        var opened = await Task.Run(() => _ppt.OpenAndWait(path, unblock, timeout, ct), ct);
        // Stamped again after the wait, so the retry window also counts from when the open
        // finished.
        _lastOpen = DateTime.UtcNow;

        var unblocked = opened.Unblocked ? " 인터넷에서 받은 파일 표시를 지웠습니다." : "";
        // Any state other than the three named ones is reported as still opening, with the time
        // that was waited.
        return opened.State switch
        {
            OpenedState.Normal => McpToolResult.Ok($"열었습니다: {path} · {opened.SlideCount}쪽 · 편집 가능 ({opened.Waited.TotalSeconds:0.#}초).{unblocked}"),
            OpenedState.ReadOnly => McpToolResult.Ok($"열었습니다: {path} · {opened.SlideCount}쪽 · 읽기 전용 ({opened.Waited.TotalSeconds:0.#}초).{unblocked} 고친 내용을 같은 이름으로 저장할 수 없으니, 고칠 일이 있으면 사용자에게 다른 곳에서 열었는지 확인하세요."),
            OpenedState.ProtectedView => McpToolResult.Ok($"「제한된 보기」로 열렸습니다: {path}{(opened.HadDownloadMark ? " (메일·인터넷에서 받은 파일 표시가 있음)" : "")}. 이 상태에서는 다른 도구가 이 문서를 찾지 못합니다. 사용자에게 확인받은 뒤 unblock=true로 다시 부르면 표시를 지우고 편집 모드로 다시 엽니다."),
            _ => McpToolResult.Ok($"여는 중입니다: {path} — {opened.Waited.TotalSeconds:0}초 안에 문서가 올라오지 않았습니다. 잠시 뒤 list_presentations로 확인하세요(PowerPoint에 대화상자가 떠 있을 수도 있습니다)."),
        };
    }

    /// <summary>
    /// Runs synchronously on the calling thread and wraps the message in a completed task.
    /// </summary>
    private Task<McpToolResult> GoToSlide(JsonElement args, CancellationToken ct)
    {
        var file = ResolveFile(args);
        var slide = ToolArgs.Int(args, "slide");
        _ppt.NavigateToSlide(file, slide);
        return Task.FromResult(McpToolResult.Ok($"{Path.GetFileName(file)} {slide}쪽으로 옮겼습니다."));
    }

    private async Task<McpToolResult> ListFonts(JsonElement args, CancellationToken ct)
    {
        var path = ResolveFile(args);
        var fontName = ToolArgs.OptionalString(args, "font_name")?.Trim();

        var fonts = await Task.Run(() =>
        {
            // The document is kept open only when it is not already in a window; using disposes
            // the handle after the scan.
            using var keepOpen = _ppt.IsOpenInWindow(path) ? null : _ppt.KeepOpen(path, true);
            var all = new List<PptFontInfo>();
            var count = _ppt.ListSlides(path).Count;
            // Slides are numbered from 1, and cancellation is checked before each slide is read.
            for (var i = 1; i <= count; i++)
            {
                ct.ThrowIfCancellationRequested();
                all.AddRange(_ppt.ListSlideFonts(path, i));
            }
            return all;
        }, ct);

        var text = new StringBuilder();
        if (string.IsNullOrEmpty(fontName))
        {
            // Fonts are ordered by number of uses, most first. Each line lists up to 30 distinct
            // slide numbers, then "…", and is flagged if any use falls outside the allowed list.
            var byFont = fonts.GroupBy(f => f.FontName).OrderByDescending(g => g.Count()).ToList();
            text.AppendLine($"글꼴 {byFont.Count}종");
            foreach (var g in byFont)
            {
                var slides = g.Select(f => f.SlideIndex).Distinct().Order().ToList();
                text.AppendLine($"- {g.Key}: {g.Count()}곳 · {slides.Count}쪽 ({string.Join(",", slides.Take(30))}{(slides.Count > 30 ? ",…" : "")}){(g.Any(f => !f.IsAllowed) ? " · 허용 목록 밖" : "")}");
            }
            return McpToolResult.Ok(text.ToString().TrimEnd());
        }

        // With font_name, only exact matches (ignoring case) are listed by slide. When there are
        // none, the distinct font names that are in use are listed instead.
        var hits = fonts.Where(f => string.Equals(f.FontName, fontName, StringComparison.OrdinalIgnoreCase)).ToList();
        if (hits.Count == 0)
            return McpToolResult.Ok($"'{fontName}' 글꼴을 쓰는 곳이 없습니다. 쓰인 글꼴: {string.Join(", ", fonts.Select(f => f.FontName).Distinct())}");
        text.AppendLine($"'{fontName}' {hits.Count}곳");
        foreach (var f in hits.OrderBy(f => f.SlideIndex))
            text.AppendLine($"- {f.SlideIndex}쪽 [{f.ShapeName}] {f.FontSize}pt{(f.IsBold ? " 굵게" : "")} · {f.TextPreview}");
        return McpToolResult.Ok(text.ToString().TrimEnd());
    }

    // ── 내보내기 ──────────────────────────────────────────────

    private async Task<McpToolResult> ExportMarkdown(JsonElement args, CancellationToken ct)
    {
        var path = ResolveFile(args);
        var output = ToolArgs.OptionalString(args, "output_path");
        // Without output_path, the target is the presentation path with its extension replaced, so
        // C:\d\a.pptx becomes C:\d\a.md. A relative output_path is rejected.
        var target = output is { Length: > 0 } ? output : Path.ChangeExtension(path, ".md");
        if (!Path.IsPathFullyQualified(target))
            throw new AgentToolException("output_path는 절대 경로여야 합니다.");

        var result = await Task.Run(() => _ppt.ExportMarkdown(path, target, ct), ct);
        return McpToolResult.Ok($"{result.SlideCount}쪽을 내보냈습니다: {result.OutputPath}"
            + (result.WarningCount > 0 ? $" (경고 {result.WarningCount}건)" : ""));
    }

    // ── 쪽 가져오기·지우기·옮기기 ──────────────────────────────

    private async Task<McpToolResult> ImportSlides(JsonElement args, CancellationToken ct)
    {
        var path = ResolveFile(args);
        // The source is resolved like the destination, so it can be a name fragment of an open
        // document. Leaving out to imports the single slide given by from.
        var source = ResolveFile(ToolArgs.String(args, "source"));
        var from = ToolArgs.Int(args, "from");
        var to = ToolArgs.OptionalInt(args, "to") ?? from;
        var after = ToolArgs.Int(args, "after");
        return await WriteAsync(path, async () =>
        {
            var (count, first) = await Task.Run(() => _ppt.ImportSlides(source, from, to, path, after), ct);
            // The reported range is first to first+count−1; with first 5 and count 3 it reads
            // "5~7쪽".
            return McpToolResult.Ok($"{Path.GetFileName(source)} {from}~{to}쪽을 {Path.GetFileName(path)}에 붙였습니다: {first}~{first + count - 1}쪽({count}쪽).");
        });
    }

    private async Task<McpToolResult> DeleteSlides(JsonElement args, CancellationToken ct)
    {
        var path = ResolveFile(args);
        // A missing slide list is an error, not an empty deletion.
        var slides = ParseSlideList(args, "slides") ?? throw new AgentToolException("인자 'slides'(지울 쪽 번호들)가 필요합니다.");
        // 창에 열리지 않은 파일은 지우고 바로 저장되니 사용자 확인(confirm)이 있어야 한다.
        if (!_ppt.IsOpenInWindow(path) && ToolArgs.OptionalBool(args, "confirm") != true)
            throw new AgentToolException($"{Path.GetFileName(path)}는 창에 열려 있지 않아 지우면 바로 저장됩니다. "
                + $"사용자에게 {FormatSlideList(slides)}쪽을 지울지 확인받은 뒤 confirm=true로 다시 부르세요.");
        // The confirm check above runs before WriteAsync, so an unconfirmed delete on a file with
        // no window never touches the file.
        return await WriteAsync(path, async () =>
        {
            var deleted = await Task.Run(() => _ppt.DeleteSlides(path, slides), ct);
            return McpToolResult.Ok($"{Path.GetFileName(path)}에서 {deleted.Count}쪽을 지웠습니다.\n"
                + string.Join("\n", deleted.Select(d => $"- {d.OldIndex}쪽 {d.Name}")));
        });
    }

    /// <summary>
    /// Resolves the target, then moves the slide inside WriteAsync. The message repeats the
    /// requested slide numbers rather than values read back from PowerPoint.
    /// </summary>
    private async Task<McpToolResult> MoveSlide(JsonElement args, CancellationToken ct)
    {
        var path = ResolveFile(args);
        var slide = ToolArgs.Int(args, "slide");
        var to = ToolArgs.Int(args, "to");
        return await WriteAsync(path, async () =>
        {
            await Task.Run(() => _ppt.MoveSlide(path, slide, to), ct);
            return McpToolResult.Ok($"{Path.GetFileName(path)} {slide}쪽을 {to}쪽으로 옮겼습니다.");
        });
    }
}
