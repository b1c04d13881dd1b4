using ValdeVo.Application;
using ValdeVo.Agent.Tools;
using ValdeVo.Llm;
using ValdeVo.PowerPoint;
using ValdeVo.Services;

namespace ValdeVo.Agent;

/// <summary>에이전트 한 세션. 작업 경로를 만들어 열고, 승인 시 사본으로 저장·폐기 시 정리한다.</summary>
public sealed class AgentSession : IDisposable
{
    /// <summary>
    /// Used only to tag diagnostic log events.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public string SourcePath { get; }
    public string WorkingPath { get; }
    public AgentToolContext Context { get; }
    public AgentSessionLog Log { get; }
    /// <summary>대화 모델로 보낸 토큰을 합산한다.</summary>
    public LlmUsage Usage { get; private set; } = LlmUsage.Zero;

    private AgentSession(string sourcePath, string workingPath, AgentToolContext context, AgentSessionLog log)
    {
        SourcePath = sourcePath;
        WorkingPath = workingPath;
        Context = context;
        Log = log;
    }

    /// <summary>
    /// 목표 토큰 수에 맞는 송신 글자 수를 추정한다.
    /// 첫 관측과 마지막 관측의 차이가 충분하면 토큰당 글자 수(k)와 비(非)문서 토큰(b)을 구해 (목표 - b)·k로 푼다.
    /// 그렇지 않으면 마지막 관측의 글자/토큰 비율을 그대로 쓴다. 관측이 없으면 null.
    /// </summary>
    public int? EstimateCharBudget(int targetTokens)
    {
        // Example: first (30,000 chars, 12,000 tokens), last (90,000, 32,000). k = 60,000/20,000 =
        // 3 and non-document = 32,000 − 30,000 = 2,000, so a target of 122,000 gives 360,000
        // chars. The result can be negative, and CharBudget clamps it.
        if (_lastObservation is not { } last) return null;
        // The 1,000-token gap keeps noise in a few tokens from dominating k.
        if (_firstObservation is { } first && last.Tokens - first.Tokens >= 1000 && last.Chars > first.Chars)
        {
            var k = (double)(last.Chars - first.Chars) / (last.Tokens - first.Tokens);
            var nonDoc = Math.Max(0.0, last.Tokens - last.Chars / k);
            return (int)((targetTokens - nonDoc) * k);
        }
        return (int)(targetTokens * ((double)last.Chars / last.Tokens));
    }

    private (int Chars, int Tokens)? _firstObservation;
    private (int Chars, int Tokens)? _lastObservation;

    /// <summary>송신한 글자 수와 그때 받은 prompt_tokens를 남긴다. 첫 관측과 마지막 관측을 함께 두어 비율을 재산정한다.</summary>
    public void ObserveContext(int sentChars, int promptTokens)
    {
        // Rejecting zero keeps the ratio fallback from dividing by zero.
        if (promptTokens <= 0) return;
        // The first observation is kept for the session's lifetime. Only the last one moves.
        _firstObservation ??= (sentChars, promptTokens);
        _lastObservation = (sentChars, promptTokens);
    }

    /// <summary>세션 동안 누적된 대화.</summary>
    public List<LlmMessage> Messages { get; } = new();
    /// <summary>최종본 경로. 승인 후에만 채워진다.</summary>
    public string? ResultPath { get; private set; }
    /// <summary>원본 파일 자체를 작업 대상으로 쓰는지 여부.</summary>
    public bool InPlace { get; private init; }
    /// <summary>작업 사본에서 제거한 제한 글꼴.</summary>
    public IReadOnlyList<RestrictedFontRemover.RemovedFont> RemovedFonts { get; private init; } = Array.Empty<RestrictedFontRemover.RemovedFont>();

    /// <summary>작업 사본·기준본을 두는 디렉터리. %LocalAppData%\ZalreRel\ValdeVo\work.</summary>
    public static string DefaultWorkDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "ValdeVo", "work");

    /// <summary>세션 로그 디렉터리(JSONL). sessions\yyyyMMdd_HHmmss_작업파일명.jsonl.</summary>
    public static string DefaultLogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "ValdeVo", "sessions");

    /// <summary>세션을 시작한다. 기존 작업 사본 보존을 위해 항상 새 파일명으로 복사한다.</summary>
    public static AgentSession Start(IPptComService ppt, string sourcePath,
        string systemPrompt,
        string? workDirectory = null, string? logDirectory = null,
        Func<string, string, CancellationToken, Task<string>>? describeImage = null,
        Func<string, string, CancellationToken, Task<string>>? summarize = null,
        Func<string, string, CancellationToken, Task<string>>? write = null,
        ISourceLibrary? sources = null,
        bool inPlace = false)
    {
        // The full path makes the orphan exclusion and DeleteBaseline's equality check compare
        // like with like.
        sourcePath = Path.GetFullPath(sourcePath);
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("대상 PPT 파일을 찾을 수 없습니다.", sourcePath);

        workDirectory ??= DefaultWorkDirectory;
        Directory.CreateDirectory(workDirectory);

        // 작업 디렉터리에 남아 파일을 잡고 있는 고아 프레젠테이션을 정리한다. 이 세션이 다룰 원본은 제외한다.
        IReadOnlyList<string> closedOrphans = Array.Empty<string>();
        // A failure here does not stop the session. Orphans simply stay open.
        try { closedOrphans = ppt.CloseOrphanedPresentations(workDirectory, [sourcePath]); }
        catch { }

        // Local time, to the second. It is shared by the file names and the log name.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // 복사본 경로를 시각으로만 만들지 않는다 — 같은 초에 두 세션이 출발하면 같은 경로를 얻어 서로의 사본을 덮어쓸 수 있다.
        var unique = Guid.NewGuid().ToString("N")[..6];
        string workingPath;
        string baselinePath;
        IReadOnlyList<RestrictedFontRemover.RemovedFont> removed = Array.Empty<RestrictedFontRemover.RemovedFont>();
        if (inPlace)
        {
            // 원본 자체를 다룬다. 전후 비교와 되돌리기를 위해 기준본을 작업 폴더에 복사해 둔다.
            workingPath = sourcePath;
            baselinePath = Path.Combine(workDirectory, Path.GetFileNameWithoutExtension(sourcePath) + "_기준_" + stamp + "_" + unique + Path.GetExtension(sourcePath));
            // The copy throws if the name already exists, so an earlier baseline is never
            // overwritten.
            File.Copy(sourcePath, baselinePath);
        }
        else
        {
            // 사본 기본값: 원본은 건드리지 않고 작업 폴더에 사본을 만든다.
            workingPath = Path.Combine(workDirectory, Path.GetFileNameWithoutExtension(sourcePath) + "_작업_" + stamp + "_" + unique + Path.GetExtension(sourcePath));
            File.Copy(sourcePath, workingPath, overwrite: false);
            baselinePath = sourcePath;

            // Fonts are stripped only from the copy, never from the user's file in place. On
            // failure the removed list stays empty.
            try { removed = RestrictedFontRemover.Remove(workingPath); } catch { }
        }

        // In copy mode BaselinePath equals sourcePath. DeleteBaseline relies on that to never
        // delete the source.
        var context = new AgentToolContext(ppt, workingPath)
        {
            DescribeImage = describeImage,
            Summarize = summarize,
            Write = write,
            Sources = sources,
            BaselinePath = baselinePath,
            InPlace = inPlace,
        };
        // In place this uses the source file's name, since the working path is the source.
        var log = new AgentSessionLog(Path.Combine(logDirectory ?? DefaultLogDirectory, stamp + "_" + Path.GetFileNameWithoutExtension(workingPath) + ".jsonl"));

        var session = new AgentSession(sourcePath, workingPath, context, log) { RemovedFonts = removed, InPlace = inPlace };
        if (removed.Count > 0)
        {
            // 제거한 글꼴 목록을 로그에 남긴다.
            log.Write("restricted_fonts_removed", removed.Select(f => $"{f.Typeface} ({f.Style}, fsType 0x{f.FsType:X4})"));
        }

        // Opening failures are only logged. The session is still returned, holding whatever
        // handles were added before the throw.
        try
        {
            if (inPlace)
            {
                // 사용자가 보는 이 파일의 활동을 따라간다.
                session._watchHandle = ppt.WatchUserActivity(workingPath);
                // 기준본을 보이게 열어 둔다.
                session._openHandles.Add(ppt.KeepOpen(baselinePath, readOnly: true));
            }
            else
            {
                // 작업 사본은 숨겨서 열어 둔다.
                session._openHandles.Add(ppt.KeepOpen(workingPath, readOnly: false));
                // 원본은 전후 비교를 위해 보이게 열어 둔다. 원본은 이 앱의 쓰기 대상이 아니다.
                session._openHandles.Add(ppt.KeepOpen(sourcePath, readOnly: true));
            }
        }
        catch (Exception ex)
        {
            log.Write("keep_open_failed", new { error = ex.Message });
        }
        if (closedOrphans.Count > 0) log.Write("closed_orphans", closedOrphans);

        // COM 호출이 오래 걸리면 로그에 남긴다.
        var handler = (string caller, TimeSpan elapsed) =>
            log.Write("slow_com", new { caller, seconds = Math.Round(elapsed.TotalSeconds, 1) });
        session._slowCallHandler = handler;
        // The event is static. Dispose unsubscribes, or the handler keeps this session's log
        // referenced.
        PptComService.SlowCall += handler;

        log.Write("start", new { source = sourcePath, working = workingPath, inPlace, baseline = baselinePath });
        // The system prompt stays first. Compaction shortens only tool messages, so it is never
        // cut.
        session.Append(LlmMessage.System(systemPrompt));
        return session;
    }

    public void Append(LlmMessage message)
    {
        Messages.Add(message);
        // The log copy is clipped to 2,000 characters, while Messages keeps the full content.
        Log.Write("message", new
        {
            message.Role,
            content = AgentSessionLog.Clip(message.Content),
            toolCalls = message.ToolCalls?.Select(c => new { c.Id, c.Name, c.ArgumentsJson }),
            message.ToolCallId,
        });
    }

    public void AddUsage(LlmUsage usage) => Usage += usage;

    /// <summary>승인한다. 원본과 같은 폴더에 이름을 바꿔 새 파일로 저장한다. 원본은 건드리지 않는다. 두 번 호출하면 같은 결과를 돌려준다.</summary>
    public string Approve()
    {
        if (ResultPath is not null) return ResultPath;

        if (InPlace)
        {
            // 같은 경로에 이미 저장된다. 새 파일을 만들지 않고 기준본만 지운다.
            ReleaseOpenDocuments();
            DeleteBaseline();
            ResultPath = SourcePath;
            Log.Write("approve", new { result = SourcePath, inPlace = true });
            return SourcePath;
        }

        ReleaseOpenDocuments();

        var directory = Path.GetDirectoryName(SourcePath)!;
        // The stamp has one-second resolution. Same-second collisions get _2, _3, … appended.
        var baseName = Path.GetFileNameWithoutExtension(SourcePath) + "_ValdeVo_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var extension = Path.GetExtension(SourcePath);
        var target = Path.Combine(directory, baseName + extension);
        var n = 2;
        while (File.Exists(target)) { target = Path.Combine(directory, $"{baseName}_{n}{extension}"); n++; }

        // The working copy stays in the work directory after approval. Only Discard deletes it.
        File.Copy(WorkingPath, target, overwrite: false);
        ResultPath = target;
        Log.Write("approve", new { result = target });
        return target;
    }

    /// <summary>폐기한다. 사본은 지우고 원본은 건드리지 않는다.</summary>
    public void Discard()
    {
        Log.Write("discard", new { inPlace = InPlace });
        ReleaseOpenDocuments();
        // 원본을 직접 다루는 방식이면 기준본만 지운다.
        if (InPlace) { DeleteBaseline(); return; }
        try { if (File.Exists(WorkingPath)) File.Delete(WorkingPath); } catch { }
    }

    private void DeleteBaseline()
    {
        var path = Context.BaselinePath;
        // Compared case-insensitively so a differently cased source path is still never deleted.
        if (path is null || string.Equals(path, SourcePath, StringComparison.OrdinalIgnoreCase)) return;
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>COM 문서 핸들만 놓아 준다. Discard·Dispose와 달리 파일과 로그는 남긴다.</summary>
    public void ReleaseToolDocuments()
    {
        ReleaseOpenDocuments();
    }

    /// <summary>놓아 준 COM 문서 핸들을 다시 잡는다. 이미 잡고 있으면 아무것도 하지 않는다.</summary>
    public void HoldToolDocuments(IPptComService ppt)
    {
        // Any held handle counts as holding all of them.
        if (_openHandles.Count > 0) return;
        if (InPlace) _openHandles.Add(ppt.KeepOpen(Context.BaselinePath!, readOnly: true));
        else
        {
            _openHandles.Add(ppt.KeepOpen(WorkingPath, readOnly: false));
            _openHandles.Add(ppt.KeepOpen(SourcePath, readOnly: true));
        }
    }

    private void ReleaseOpenDocuments()
    {
        if (_openHandles.Count > 0)
            PptDiagnosticLog.Event("session-release-documents", new { session = Id, source = SourcePath, working = WorkingPath, handles = _openHandles.Count, inPlace = InPlace });
        // Handles are closed in reverse order of opening.
        foreach (var handle in _openHandles.AsEnumerable().Reverse())
        {
            try { handle.Dispose(); }
            catch (Exception ex)
            {
                Log.Write("close_handle_failed", new { error = ex.Message });
                PptDiagnosticLog.Event("session-release-failed", new { session = Id, source = SourcePath, working = WorkingPath, error = ex.ToString() });
            }
        }
        // Cleared even after failures, so a handle that failed to close is never disposed again.
        _openHandles.Clear();
    }

    /// <summary>
    /// Files are left on disk. Only the event handler, handles, watcher and log are released.
    /// </summary>
    public void Dispose()
    {
        if (_slowCallHandler is not null) PptComService.SlowCall -= _slowCallHandler;
        ReleaseOpenDocuments();
        _watchHandle?.Dispose();
        _watchHandle = null;
        Log.Dispose();
    }

    private Action<string, TimeSpan>? _slowCallHandler;
    private IDisposable? _watchHandle;
    private readonly List<IDisposable> _openHandles = new();
}

/// <summary>세션 로그. JSONL로 한곳에 모아 어느 도구가 왜 실패했는지 나중에 추적할 수 있게 한다.</summary>
public sealed class AgentSessionLog : IDisposable
{
    private readonly StreamWriter? _writer;
    private const int MaxLoggedChars = 2000;

    public AgentSessionLog(string? path)
    {
        // With a null path or a failed open, every Write is a no-op.
        if (path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // AutoFlush keeps lines that were written before a crash.
            _writer = new StreamWriter(path, append: true) { AutoFlush = true };
            FilePath = path;
        }
        catch { _writer = null; }
    }

    public string? FilePath { get; }

    /// <summary>
    /// For example, 2,500 characters become the first 2,000 plus "…(+500자)".
    /// </summary>
    public static string Clip(string text) => text.Length <= MaxLoggedChars
        ? text
        : string.Concat(text.AsSpan(0, MaxLoggedChars), $"…(+{text.Length - MaxLoggedChars}자)");

    public void Write(string kind, object data)
    {
        if (_writer is null) return;
        try
        {
            var line = System.Text.Json.JsonSerializer.Serialize(
                new { ts = DateTimeOffset.Now, kind, data }, ToolArgs.Json);
            // The lock serializes writers, such as slow_com events raised from other threads.
            lock (_writer) _writer.WriteLine(line);
        }
        catch { }
    }

    public void Dispose() => _writer?.Dispose();
}
