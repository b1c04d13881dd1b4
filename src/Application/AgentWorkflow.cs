/*
 * Drives one agent editing session over a presentation. RunAsync opens or reuses a session for the
 * given file, auto-attaches source paths mentioned in the request, runs the agent loop and returns
 * before/after slide renders. ContinuePendingAsync resumes a turn that stopped on cards awaiting
 * pasted text. Attached sources are indexed into the shared library and kept as full paths that
 * scope retrieval in later turns. Each new session gets a fresh usage meter, and each turn holds
 * the session's tool documents until its finally block releases them; Approve and Discard both end
 * the session, so the next RunAsync starts a new one.
 */
using System.IO;
using ValdeVo.Agent;
using ValdeVo.Agent.Cards;
using ValdeVo.Agent.Tools;
using ValdeVo.Infrastructure;
using ValdeVo.Llm;
using ValdeVo.PowerPoint;
using ValdeVo.Rag;
using ValdeVo.Services;

namespace ValdeVo.Application;

/// <summary>
/// 에이전트 세션의 실행·첨부·승인·폐기를 맡는 진입점.
/// </summary>
public sealed class AgentWorkflow : IDisposable
{
    /// <summary>
    /// Raw client; RunAsync wraps it in a metering client each time a new session starts.
    /// </summary>
    private ILlmClient _llm;
    private PeldatiaLlmOptions? _options;
    /// <summary>
    /// Full paths, unique ignoring case; they are not cleared when a session ends, so a new session
    /// on another file still retrieves from them until DetachAll.
    /// </summary>
    private readonly List<string> _attached = new();
    /// <summary>
    /// _meter and _metered are assigned only in RunAsync when a session is created, so they are set
    /// whenever Session is non-null, which ContinuePendingAsync relies on.
    /// </summary>
    private UsageMeter _meter;
    private MeteredLlmClient _metered;
    private IPptComService _ppt;
    private RenderValidator _renderer;
    private SourceLibrary _library;

    public AgentWorkflow(ILlmClient llm, PeldatiaLlmOptions? options, IPptComService ppt, RenderValidator renderer, SourceLibrary library)
    {
        _llm = llm;
        _options = options;
        _ppt = ppt;
        _renderer = renderer;
        _library = library;
    }

    public AgentSession? Session { get; private set; }
    public AgentLoopOptions LoopOptions { get; set; } = new();

    /// <summary>외부 CLI 에이전트가 작성 연필을 잡고 있는 중인가.</summary>
    public bool ExternalWriting { get; set; }

    /// <summary>연 문서에 붙을 수 있으면 진행 중인 보기 문서에 붙인다.</summary>
    public bool PreferInPlace { get; set; } = true;

    /// <summary>LLM 폴백을 켠다.</summary>
    public bool LlmFit { get; set; } = true;

    /// <summary>지금 첨부된 보완 원문(전체 경로).</summary>
    public IReadOnlyList<string> AttachedSources => _attached;

    /// <summary>
    /// 사용자가 고른 파일·폴더를 원문 저장소에 색인하고 첨부 목록에 올린다.
    /// 폴더를 고르면 그 안의 지원 형식 파일을 모두 찾되, 같은 문서의 텍스트 버전을 우선한다.
    /// </summary>
    /// <returns>새로 첨부한 파일 수와 색인한 쪽 수.</returns>
    public async Task<(int Files, int Pages)> AttachAsync(IEnumerable<string> paths, CancellationToken ct = default)
    {
        // files counts every file sent to indexing, including ones already in the attached list;
        // pages sums the counts the library returns per file.
        int files = 0, pages = 0;
        foreach (string path in paths)
        {
            ct.ThrowIfCancellationRequested();
            // Anything that is not an existing directory is treated as a file path and passed
            // straight to the library.
            if (Directory.Exists(path))
            {
                // The recursive scan keeps supported extensions, drops names starting with "~$",
                // then collapses copies of one document through PreferTextVersions.
                var found = PreferTextVersions(
                    Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                        .Where(f => SourceLibrary.SupportedExtensions.Contains(Path.GetExtension(f)))
                        .Where(f => !Path.GetFileName(f).StartsWith("~$", StringComparison.Ordinal)));
                foreach (string file in found)
                    pages += await AttachFileAsync(file, ct);
                files += found.Count;
            }
            else
            {
                pages += await AttachFileAsync(path, ct);
                files++;
            }
        }
        return (files, pages);
    }

    private async Task<int> AttachFileAsync(string path, CancellationToken ct)
    {
        string full = Path.GetFullPath(path);
        // Indexing runs on the thread pool; the token cancels only if the work has not started
        // yet.
        int count = await Task.Run(() => _library.AddFile(full), ct);
        // A path already attached still goes through AddFile but is not listed twice.
        if (!_attached.Contains(full, StringComparer.OrdinalIgnoreCase))
            _attached.Add(full);
        return count;
    }

    /// <summary>
    /// 첨부를 해제해 다음 대화가 첨부 원문을 보지 않게 한다.
    /// </summary>
    public void DetachAll() => _attached.Clear();

    /// <summary>붙여넣으려고 멈춘 카드(미작성).</summary>
    public PendingCards? PendingCards => Session?.Context.PendingCards;

    /// <summary>에이전트가 붙여넣기로 넘겨 멈춘 카드를 받은 대답으로 이어 쓴다.</summary>
    public Task<AgentTurnResult> ApplyPendingCardsAsync(string answer, IProgress<AgentEvent>? progress, CancellationToken ct)
        => ContinuePendingAsync((pipeline, pending) => pipeline.ApplyExternalAsync(pending, answer, ct), progress, ct);

    /// <summary>멈춰 있는 카드를 기본값으로 대신 만들어 넣는다.</summary>
    public Task<AgentTurnResult> WritePendingWithDefaultAsync(IProgress<AgentEvent>? progress, CancellationToken ct)
        => ContinuePendingAsync((pipeline, pending) => pipeline.WritePendingWithDefaultAsync(pending, ct), progress, ct);

    private async Task<AgentTurnResult> ContinuePendingAsync(
        Func<CardPipeline, PendingCards, Task<string>> step,
        IProgress<AgentEvent>? progress,
        CancellationToken ct)
    {
        // Both checks run before the try, so a missing session or pending card throws without a
        // turn-end log entry.
        AgentSession session = Session ?? throw new InvalidOperationException("이어갈 작업이 없습니다.");
        PendingCards pending = session.Context.PendingCards ?? throw new InvalidOperationException("붙여넣기를 기다리는 카드 작업이 없습니다.");
        string outcome = "completed";
        try
        {
            // Held documents are released in finally whatever the outcome.
            session.HoldToolDocuments(_ppt);
            // Snapshot taken before the step so the usage delta covers only this continuation.
            var meterBefore = _meter.Snapshot();
            if (session.InPlace)
                _ppt.ClearSelection(session.WorkingPath);
            // Marks where this turn's changes start in the cumulative change list.
            int changesBefore = session.Context.Changes.Count;
            session.Context.Status = progress is null ? null
                : new Progress<string>(text => progress.Report(new AgentEvent(AgentEventKind.Message, text)));
            session.Context.LlmFit = LlmFit;
            string report = await step(new CardPipeline(session.Context), pending);
            // Cleared only after the step completes; if it throws, the pending cards stay and a
            // later call can retry them.
            session.Context.PendingCards = null;
            session.Log.Write("cards_applied", new { report = AgentSessionLog.Clip(report) });

            var issues = new List<LintIssue>();
            // Every touched slide is linted and all issues are gathered into the run result.
            foreach (int slide in session.Context.Origins.Touched)
                issues.AddRange(await PptAgentTools.LintAsync(session.Context, slide, null, ct));

            // Total usage is the sum of the per-entry deltas, starting from LlmUsage.Zero.
            var usage = UsageMeter.Delta(meterBefore, _meter.Snapshot());
            var run = new AgentRunResult(AgentStopReason.Finished, report, 0,
                usage.Values.Aggregate(LlmUsage.Zero, (a, v) => a + v.Usage), issues);
            var (before, after, afterSlides) = await RenderAsync(session, ct);
            var changes = session.Context.Changes.Skip(changesBefore).ToList();
            return new AgentTurnResult(run, before, after, changes, usage)
            {
                AfterSlides = afterSlides,
            };
        }
        catch (Exception ex)
        {
            // Cancellation is logged as cancelled, anything else as failed; the exception is
            // rethrown unchanged.
            outcome = ex is OperationCanceledException ? "cancelled" : "failed";
            PptDiagnosticLog.Event("session-turn-failed", new { session.Id, outcome, error = ex.ToString() });
            throw;
        }
        finally
        {
            PptDiagnosticLog.Event("session-turn-end", new
            {
                session.Id,
                outcome,
                source = session.SourcePath,
                working = session.WorkingPath,
            });
            session.ReleaseToolDocuments();
        }
    }

    private async Task<(IReadOnlyList<string> Before, IReadOnlyList<string> After, IReadOnlyList<int> AfterSlides)> RenderAsync(
        AgentSession session, CancellationToken ct)
    {
        // After renders come from the working copy; before renders map each touched index through
        // OriginalIndexOf and read the baseline, or the source when no baseline is set.
        var touchedSlides = session.Context.Origins.Touched.ToHashSet();
        IReadOnlyList<string> after = touchedSlides.Count == 0 ? Array.Empty<string>()
            : await _renderer.RenderSlidesAsync(session.WorkingPath, touchedSlides, ct);
        // Touched slides that map to the same original are rendered once, since the originals form
        // a set.
        var originals = touchedSlides.Select(session.Context.Origins.OriginalIndexOf).ToHashSet();
        IReadOnlyList<string> before = originals.Count == 0 ? Array.Empty<string>()
            : await _renderer.RenderSlidesAsync(session.Context.BaselinePath ?? session.SourcePath, originals, ct);
        var ordered = touchedSlides.Order().ToList();
        // AfterSlides pairs each after render with a slide number in ascending order, but only
        // when the counts match; e.g. touched {5, 2} with two renders gives [2, 5], with one
        // render gives an empty list.
        return (before, after, after.Count == ordered.Count ? ordered : new List<int>());
    }

    /// <summary>
    /// 같은 문서의 텍스트 버전(.md·.txt)이 이미 있으면 바이너리(.pdf)는 접는다.
    /// 같은 문서가 두 번 첨부되어 근거가 겹치지 않게 한다.
    /// </summary>
    public static List<string> PreferTextVersions(IEnumerable<string> files)
    {
        // Lower value wins within a group: Markdown, then plain text, then PDF, then anything
        // else.
        static int Priority(string f) => Path.GetExtension(f).ToLowerInvariant() switch
        {
            ".md" or ".markdown" => 0,
            ".txt" => 1,
            ".pdf" => 2,
            _ => 3,
        };
        // Strips a trailing bracketed tag containing OCR, so "spec (OCR scan)" becomes "spec";
        // e.g. spec.pdf, spec.md and "spec (OCR).md" in one folder form one group, untagged files
        // sort first and then by Priority, so spec.md is kept, and the survivors are sorted by
        // path ignoring case.
        static string BaseName(string f) => System.Text.RegularExpressions.Regex.Replace(Path.GetFileNameWithoutExtension(f),
            @"\s*[\(\[][^\)\]]*OCR[^\)\]]*[\)\]]\s*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // OCR 표시가 붙은 사본은 원본과 같은 문서로 묶고, 묶음 안에서는 표시 없는 파일을 먼저 고른다.
        return files
            .GroupBy(f => Path.Combine(Path.GetDirectoryName(f) ?? "", BaseName(f)),
                StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(f => BaseName(f).Length != Path.GetFileNameWithoutExtension(f).Length).ThenBy(Priority).First())
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// 채팅창이 자동으로 붙여 넣은 인용 기호를 코드가 벗기고, 줄바꿈과 따옴표를 바로잡는다.
    /// </summary>
    public static string NormalizePasted(string text)
    {
        // Removes one leading quote marker (▎, >, │ or |) per line, along with any indentation
        // before it and at most one space or tab after it.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?m)^[ \t]*[▎>│|][ \t]?", "");
        // Inside each quoted span, line breaks and the whitespace around them become one space and
        // curly quotes become straight ones; e.g. “D:\a⏎  b.pdf” becomes "D:\a b.pdf".
        return System.Text.RegularExpressions.Regex.Replace(text, "[\"“”](?<q>[^\"“”]*)[\"“”]",
            m => "\"" + System.Text.RegularExpressions.Regex.Replace(m.Groups["q"].Value, @"\s*\r?\n\s*", " ") + "\"");
    }

    /// <summary>
    /// 경로가 따옴표에 담긴 채 적혔으면 그 존재를 먼저 확인하고 그때만 쓴다.
    /// 따옴표 없는 본문의 "(경로: ...)" 설명까지 경로로 잡아내는 오탐을 막기 위함.
    /// </summary>
    public static string? MentionedPresentationPath(string text)
    {
        text = NormalizePasted(text);
        // Only quoted drive-letter paths ending in .ppt or .pptx qualify; the first that exists on
        // disk is returned, otherwise null.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text,
            "[\"“”'](?<p>[A-Za-z]:\\\\[^\"“”'\\r\\n]+\\.pptx?)[\"“”']",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            if (File.Exists(m.Groups["p"].Value))
                return m.Groups["p"].Value;
        }
        return null;
    }

    /// <summary>
    /// 요청에 적힌 보완 자료 경로를 경로 그대로 뽑는다. 따옴표로 감싼 경로가 우선이고,
    /// 따옴표 없이 적힌 경로는 공백이 든 폴더 이름을 다 담을 수 있게 매칭을 넓힌 뒤 실제로
    /// 있는 경로로 줄여 간다 — "D:\a b\c"는 "D:\a"로 멈추고 "D:\a b\c\spec 1.pdf"는
    /// 파일까지 간다.
    /// 연 문서의 .pptx는 사본 없이 쓰는 대상이지 첨부할 보완 자료가 아니다.
    /// </summary>
    public static IReadOnlyList<string> MentionedSourcePaths(string text)
    {
        text = NormalizePasted(text);
        var collected = new List<string>();
        // Quoted drive-letter paths are collected as written; whether they exist is checked in the
        // final filter.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text,
            "[\"“”'](?<p>[A-Za-z]:\\\\[^\"“”'\\r\\n]+)[\"“”']"))
            collected.Add(m.Groups["p"].Value.Trim());
        // The lookbehind skips paths right after a quote or word character, so quoted paths are
        // not matched again; the match runs to the line end or next quote and is cut back word by
        // word, e.g. "use D:\docs\plan.pdf for section 2" tries the whole tail, then
        // "D:\docs\plan.pdf for section", "D:\docs\plan.pdf for", and keeps "D:\docs\plan.pdf".
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text,
            "(?<![\"“”'\\w])(?<p>[A-Za-z]:\\\\[^\"“”'\\r\\n]+)"))
        {
            string path = m.Groups["p"].Value.TrimEnd();
            // Gives up, adding nothing, at a bare drive root or when no space remains past the
            // drive prefix.
            while (path.Length > 3)
            {
                if (Directory.Exists(path) || File.Exists(path))
                {
                    collected.Add(path);
                    break;
                }
                int cut = path.LastIndexOf(' ');
                if (cut <= 2)
                    break;
                path = path[..cut].TrimEnd();
            }
        }
        // By operator precedence any existing directory passes, while a file must exist, have a
        // supported extension and not end in .pptx; duplicates are removed ignoring case.
        return collected
            .Where(p => Directory.Exists(p) || File.Exists(p)
                        && SourceLibrary.SupportedExtensions.Contains(Path.GetExtension(p))
                        && !p.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// 요청 한 턴을 실행한다. 다른 문서를 가리키면 세션을 새로 열고, 요청에 적힌 보완 자료
    /// 경로는 첨부 버튼을 누르지 않아도 자동으로 첨부한다. 결과에는 바뀐 슬라이드의 전후 렌더링을 담는다.
    /// </summary>
    public async Task<AgentTurnResult> RunAsync(string sourcePath, string instruction, IProgress<AgentEvent>? progress, CancellationToken ct)
    {
        // Normalized so the session comparison and the in-window check both see the full path.
        sourcePath = Path.GetFullPath(sourcePath);
        // Switching to another file discards the current session before a new one opens.
        if (Session is not null && !string.Equals(Session.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase))
            Discard();
        if (Session is null)
        {
            _meter = new UsageMeter();
            _metered = new MeteredLlmClient(_llm, _meter, _options?.Model ?? "auto");
            // Edits the open document in place only when in-place mode is on and the file is open
            // in a window.
            bool openInWindow = PreferInPlace && _ppt.IsOpenInWindow(sourcePath);
            Session = AgentFactory.StartSession(_metered, _options, _ppt, sourcePath, null, openInWindow);
            Session.Context.Meter = _meter;
        }

        string outcome = "completed";
        try
        {
            Session.HoldToolDocuments(_ppt);
            var meterBefore = _meter.Snapshot();
            if (Session.InPlace)
                _ppt.ClearSelection(Session.WorkingPath);
            Session.Context.Status = progress is null ? null
                : new Progress<string>(text => progress.Report(new AgentEvent(AgentEventKind.Message, text)));
            Session.Context.ExternalWriter = ExternalWriting;
            Session.Context.LlmFit = LlmFit;
            // 새 요청은 붙여넣기를 기다리던 카드 작업을 버린다.
            Session.Context.PendingCards = null;
            // Compared as full paths because _attached stores them that way; paths already
            // attached are not reindexed.
            var mentioned = MentionedSourcePaths(instruction).Where(p => !_attached.Contains(Path.GetFullPath(p), StringComparer.OrdinalIgnoreCase)).ToList();
            if (mentioned.Count > 0)
            {
                Session.Context.Status?.Report("요청에 적힌 경로의 원문을 첨부하는 중: " + string.Join(", ", mentioned.Select(Path.GetFileName)));
                var (attachedFiles, attachedPages) = await AttachAsync(mentioned, ct);
                Session.Context.Status?.Report($"원문 {attachedFiles}개 · {attachedPages}쪽 첨부");
            }
            // Retrieval and the scoped library view exist only while something is attached,
            // including sources from earlier turns.
            bool retrieval = _attached.Count > 0;
            SourceLibrary? view = retrieval ? _library.WithScope(_attached) : null;
            Session.Context.Sources = view;
            // 첨부가 있을 때만 요청 끝에 첨부 원문의 별칭과 이름을 알린다.
            string instructionWithSources = view is null ? instruction
                : $"{instruction}\n\n(첨부 원문: {string.Join(", ", view.Documents().Select(d => $"{d.Alias}={d.Name}"))})";

            int changesBefore = Session.Context.Changes.Count;
            // A new loop is built each turn from the current options and retrieval flag and runs
            // against the shared session.
            var run = await AgentFactory.CreateLoop(_metered, _options, retrieval, LoopOptions).RunAsync(Session, instructionWithSources, progress, ct);
            var (before, after, afterSlides) = await RenderAsync(Session, ct);
            var changes = Session.Context.Changes.Skip(changesBefore).ToList();
            return new AgentTurnResult(run, before, after, changes, UsageMeter.Delta(meterBefore, _meter.Snapshot()))
            {
                AfterSlides = afterSlides,
            };
        }
        catch (Exception ex)
        {
            outcome = ex is OperationCanceledException ? "cancelled" : "failed";
            PptDiagnosticLog.Event("session-turn-failed", new { Session.Id, outcome, error = ex.ToString() });
            throw;
        }
        finally
        {
            PptDiagnosticLog.Event("session-turn-end", new
            {
                Session.Id,
                outcome,
                source = Session.SourcePath,
                working = Session.WorkingPath,
            });
            Session.ReleaseToolDocuments();
        }
    }

    /// <summary>
    /// Session.Approve runs first, and its path is returned after the session is discarded; if
    /// Approve throws, the session stays open.
    /// </summary>
    public string Approve()
    {
        AgentSession session = Session ?? throw new InvalidOperationException("승인할 작업이 없습니다.");
        string path = session.Approve();
        Discard();
        return path;
    }

    /// <summary>
    /// Does nothing when no session is open; otherwise the session's Discard runs before its
    /// Dispose and the property is cleared.
    /// </summary>
    public void Discard()
    {
        Session?.Discard();
        Session?.Dispose();
        Session = null;
    }

    /// <summary>
    /// Disposing only ends the session; attachments and the source library are left as they are.
    /// </summary>
    public void Dispose() => Discard();
}
