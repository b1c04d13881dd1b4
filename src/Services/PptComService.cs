/*
 * Runs PowerPoint automation on a dedicated STA thread and tracks which presentations it opened
 * itself, so it closes only those. RunOnSta and RunOnStaLong send each call to StaDispatcher and
 * wrap it in ExecuteLogged. ExecuteLogged tags diagnostics with an operation id, then retries
 * pending closes after every call. OpenOwned attaches to the running PowerPoint through
 * OleGetActiveObject and adds each presentation it opens to the shared Owned list. SafeClose and
 * CloseOwned take entries off that list only after PowerPoint no longer lists the file; otherwise
 * the entry stays pending and later calls retry the close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using ValdeVo.Models;

#pragma warning disable CA1416 // WindowsのCOM API専用クラス

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    /// <summary>
    /// CloseOwned compares the integer read from the Saved property against this value; any other
    /// value counts as unsaved.
    /// </summary>
    const int MsoTrue = -1;
    const int MsoFalse = 0;
    const int PpFixedFormatTypePdf = 2;
    const int PpFixedFormatIntentPrint = 2;
    const int PpPrintOutputSlides = 1;
    const int PpPrintAll = 1;
    const int PpPrintSlideRange = 4;
    const int MsoPlaceholder = 14;
    const string SourceTag = "VALDEVO_SOURCE";
    const string PlacedTag = "VALDEVO_PLACED";
    const string CreditTag = "VALDEVO_CREDIT";
    const string LicenseTag = "VALDEVO_LICENSE";

    /// <summary>
    /// Turns a ProgID into the CLSID that GetActiveObject needs; a negative HRESULT means failure.
    /// </summary>
    [DllImport("ole32.dll", EntryPoint = "CLSIDFromProgID")]
    static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string lpszProgID, out Guid pclsid);

    /// <summary>
    /// Attaches to an already running COM server registered in the running object table; it does
    /// not start one.
    /// </summary>
    [DllImport("oleaut32.dll", EntryPoint = "GetActiveObject")]
    static extern int GetActiveObject(
        ref Guid rclsid,
        IntPtr pvReserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

    /// <summary>
    /// Maps PowerPoint's main window handle to its process id so log entries can tell PowerPoint
    /// processes apart.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int processId);

    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Holds the single instance created by Activator when the configured type has no non-null
    /// static Instance property; LazyInitializer creates it at most once.
    /// </summary>
    static object? _standIn;

    /// <summary>環境変数VALDEVO_POWERPOINTが型名（アセンブリ修飾）を指していれば、COMの代わりにその型の共有インスタンスを返す。</summary>
    static dynamic? StandInPowerPoint()
    {
        var name = Environment.GetEnvironmentVariable("VALDEVO_POWERPOINT");
        if (string.IsNullOrWhiteSpace(name)) return null;
        // throwOnError is true, so a type name that cannot be resolved throws instead of falling
        // back to the COM lookup.
        var type = Type.GetType(name, throwOnError: true)!;
        return type.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null)
            ?? LazyInitializer.EnsureInitialized(ref _standIn, () => Activator.CreateInstance(type)!);
    }

    static object OleGetActiveObject(string progId)
    {
        // When VALDEVO_POWERPOINT names a type, that object is returned and no COM calls are made
        // at all.
        if (StandInPowerPoint() is object standIn) return standIn;
        var hr = CLSIDFromProgID(progId, out var clsid);
        // ThrowExceptionForHR converts the failing HRESULT into the matching .NET exception, so
        // callers see a COMException or similar rather than a null result.
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        hr = GetActiveObject(ref clsid, IntPtr.Zero, out var result);
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        return result!;
    }

    // ========== COMガードヘルパー ==========

    static void LogOwned(string kind, OwnedPresentation owned, string detail = "")
    {
        // Each event records the current operation and caller alongside those captured at open
        // time, so a close logged long after the open can be traced back to the operation that
        // opened it.
        PptDiagnosticLog.Event(kind, new
        {
            id = owned.Id,
            path = owned.Path,
            operation = CurrentOperation,
            caller = CurrentCaller,
            openOperation = owned.OpenOperation,
            openCaller = owned.OpenCaller,
            openedAt = owned.OpenedAt,
            ageMs = (long)(DateTimeOffset.Now - owned.OpenedAt).TotalMilliseconds,
            powerPointPid = owned.PowerPointPid,
            powerPointStartedAt = owned.PowerPointStartedAt,
            leases = owned.Leases,
            deferredSave = owned.DeferredSave,
            pending = owned.Pending,
            closeAttempts = owned.CloseAttempts,
            detail
        });
    }

    static object OpenOwned(dynamic app, string path, int readOnly, int untitled, int withWindow)
    {
        // A presentation that is already open is returned as is and never added to Owned, so
        // SafeClose will later skip it and leave it open.
        object existing = FindOpenPresentation(app, path);
        if (existing != null)
        {
            var reused = Owned.Find(x => ReferenceEquals(x.Presentation, existing));
            if (reused != null) LogOwned("open-reused-owned", reused);
            else PptDiagnosticLog.Event("open-reused-unowned", new { path, operation = CurrentOperation, caller = CurrentCaller });
            return existing;
        }
        var sw = Stopwatch.StartNew();
        PptDiagnosticLog.Event("open-start", new { path, readOnly, withWindow, operation = CurrentOperation, caller = CurrentCaller });
        object presentation;
        try
        {
            presentation = app.Presentations.Open(path, readOnly, untitled, withWindow);
        }
        catch (Exception ex)
        {
            PptDiagnosticLog.Event("open-failed", new { path, operation = CurrentOperation, caller = CurrentCaller, elapsedMs = sw.ElapsedMilliseconds, exception = ex.ToString() });
            throw;
        }
        // The full path is stored because CloseOwned later looks the file up by this path and
        // VerifyFileReleased opens it.
        var owned = new OwnedPresentation(presentation, Path.GetFullPath(path));
        // The entry is registered before the process lookup, so a failure there cannot leave an
        // opened presentation untracked.
        Owned.Add(owned);
        try
        {
            // Failures in this block are only logged; the pid and start time stay unset and the
            // open still succeeds.
            GetWindowThreadProcessId(new IntPtr((int)app.HWND), out owned.PowerPointPid);
            if (owned.PowerPointPid > 0)
                using (var process = Process.GetProcessById(owned.PowerPointPid))
                    owned.PowerPointStartedAt = process.StartTime.ToUniversalTime().ToString("O");
        }
        catch (Exception ex) { LogOwned("powerpoint-identity-unavailable", owned, ex.GetBaseException().Message); }
        LogOwned("opened-owned", owned, $"readOnly={readOnly} withWindow={withWindow} elapsedMs={sw.ElapsedMilliseconds}");
        return presentation;
    }

    /// <summary>プレゼンテーションを保存確認後に安全に終了する。既に終了済みならスキップ。</summary>
    static void SafeClose(object? prs)
    {
        // Presentations not in Owned are left open, including ones OpenOwned reused rather than
        // opened.
        if (prs == null) return;
        var owned = Owned.Find(x => ReferenceEquals(x.Presentation, prs));
        if (owned == null)
        {
            PptDiagnosticLog.Event("close-skipped-unowned", new { operation = CurrentOperation, caller = CurrentCaller });
            return;
        }
        // A leased presentation is skipped without setting Pending, so RetryPendingCloses will not
        // pick it up either.
        if (owned.Leases > 0)
        {
            LogOwned("close-skipped-leased", owned);
            return;
        }
        // Pending is set first so that, if CloseOwned does not finish, RetryPendingCloses tries
        // again at the end of each later operation.
        owned.Pending = true;
        CloseOwned(owned);
    }

    /// <summary>
    /// Returns true only after PowerPoint no longer lists the file and the entry has been removed
    /// from Owned; false means the document was kept open or the close is still pending.
    /// </summary>
    static bool CloseOwned(OwnedPresentation owned)
    {
        dynamic prs = owned.Presentation;
        var sw = Stopwatch.StartNew();
        var stage = "inspect";
        // Up to three attempts; after a failure it waits 100 ms and then 200 ms before retrying,
        // with no wait after the third.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            owned.CloseAttempts++;
            stage = "inspect";
            LogOwned("close-attempt", owned, $"attempt={attempt}/3");
            try
            {
                var windows = (int)prs.Windows.Count;
                // A presentation with a window is taken off Owned for good, so neither SafeClose
                // nor RetryPendingCloses will touch it again.
                if (windows > 0)
                {
                    LogOwned("close-preserved-visible", owned, $"windows={windows}");
                    Owned.Remove(owned); // Deliberate user-owned layout; never close it later.
                    return false;
                }
                // Only presentations flagged DeferredSave are saved here; for others an unsaved
                // state keeps the file open.
                if (owned.DeferredSave && (int)prs.Saved != MsoTrue)
                {
                    stage = "save";
                    LogOwned("deferred-save-start", owned);
                    prs.Save();
                    LogOwned("deferred-save-complete", owned);
                }
                stage = "check-saved";
                var isSaved = (int)prs.Saved == MsoTrue;
                LogOwned("close-inspected", owned, $"windows={windows} saved={isSaved}");
                // This return is not a failure: the entry stays in Owned with Pending still true,
                // so the close is retried after later operations without a lock probe.
                if (!isSaved)
                {
                    LogOwned("close-preserved-unsaved", owned);
                    return false;
                }
                // The Application reference is taken before Close because the presentation object
                // cannot be used once it is closed.
                dynamic app = prs.Application;
                stage = "close";
                prs.Close();
                stage = "verify-collection";
                // The exception is caught below and treated as a failed attempt, so the loop tries
                // to close again.
                if ((object)FindOpenPresentation(app, owned.Path) != null)
                    throw new IOException("Presentation remains in the owning PowerPoint instance after Close.");
                Owned.Remove(owned);
                try
                {
                    // Releasing the runtime callable wrapper is best effort; a failure is logged
                    // and the close still counts as complete.
                    if (Marshal.IsComObject(owned.Presentation))
                        Marshal.ReleaseComObject(owned.Presentation);
                }
                catch (Exception ex) { LogOwned("release-failed", owned, ex.ToString()); }
                LogOwned("close-complete", owned, $"elapsedMs={sw.ElapsedMilliseconds} collectionAbsent=true");
                VerifyFileReleased(owned);
                return true;
            }
            catch (Exception ex)
            {
                LogOwned("close-failed", owned, $"stage={stage} attempt={attempt}/3 elapsedMs={sw.ElapsedMilliseconds} hr=0x{ex.HResult:X8} {ex}");
                if (attempt < 3) Thread.Sleep(100 * attempt);
            }
        }
        LogOwned("close-pending-retry", owned, $"stage={stage} elapsedMs={sw.ElapsedMilliseconds}");
        // The lock-owner probe runs at most once per tracked presentation, however many retry
        // rounds fail.
        if (!owned.LockProbeRequested)
        {
            owned.LockProbeRequested = true;
            PptFileLockDiagnostics.LogOwners(owned.Path, owned.Id);
        }
        return false;
    }

    /// <summary>
    /// Opening with FileShare.None succeeds only when no other handle is open on the file, which
    /// shows PowerPoint has let go of it. The method only logs and never throws.
    /// </summary>
    static void VerifyFileReleased(OwnedPresentation owned)
    {
        var path = owned.Path;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                using var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                LogOwned("file-release-verified", owned, $"attempt={attempt}/3");
                return;
            }
            catch (IOException ex)
            {
                if (attempt == 3)
                {
                    LogOwned("file-release-unverified", owned, $"attempt={attempt}/3 hr=0x{ex.HResult:X8} {ex}");
                    PptFileLockDiagnostics.LogOwners(path, owned.Id);
                }
                else Thread.Sleep(100 * attempt);
            }
            catch (Exception ex)
            {
                LogOwned("file-release-unverified", owned, ex.ToString());
                return;
            }
        }
    }

    static void RetryPendingCloses()
    {
        // ToArray takes a snapshot because CloseOwned removes entries from Owned while the loop
        // runs.
        foreach (var owned in Owned.Where(x => x.Pending && x.Leases == 0).ToArray())
        {
            LogOwned("close-retry-pending", owned);
            CloseOwned(owned);
        }
    }

    /// <summary>
    /// Each call gets a fresh operation id, and ExecuteLogged runs it on the STA thread. Busy
    /// rejections are rethrown as PptUserInterventionException; ReportIfSlow runs even when the
    /// call fails.
    /// </summary>
    static T RunOnSta<T>(Func<T> func, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        var sw = Stopwatch.StartNew();
        var operation = Guid.NewGuid().ToString("N");
        PptDiagnosticLog.Event("com-dispatch", new { operation, caller, healthy = StaDispatcher.Instance.IsHealthy });
        try
        {
            return StaDispatcher.Instance.Invoke(() => ExecuteLogged(func, operation, caller));
        }
        catch (Exception ex)
        {
            PptDiagnosticLog.Event("com-wait-failed", new { operation, caller, elapsedMs = sw.ElapsedMilliseconds, exception = ex.ToString() });
            if (ex is COMException comEx && IsBusyRejection(comEx))
                throw new PptUserInterventionException();
            throw;
        }
        finally { ReportIfSlow(caller, sw.Elapsed); }
    }

    /// <summary>
    /// Unlike RunOnSta, this passes a timeout to the dispatcher and rethrows busy rejections
    /// unchanged.
    /// </summary>
    static T RunOnStaLong<T>(Func<T> func, TimeSpan timeout, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        var sw = Stopwatch.StartNew();
        var operation = Guid.NewGuid().ToString("N");
        PptDiagnosticLog.Event("com-dispatch", new { operation, caller, healthy = StaDispatcher.Instance.IsHealthy, timeoutSeconds = timeout.TotalSeconds });
        try { return StaDispatcher.Instance.Invoke(() => ExecuteLogged(func, operation, caller), timeout); }
        catch (Exception ex)
        {
            PptDiagnosticLog.Event("com-wait-failed", new { operation, caller, elapsedMs = sw.ElapsedMilliseconds, exception = ex.ToString() });
            throw;
        }
        finally { ReportIfSlow(caller, sw.Elapsed); }
    }

    static void RunOnSta(Action action, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        => RunOnSta(() => { action(); return true; }, caller);

    /// <summary>
    /// These are per thread, so only code running on the STA thread inside ExecuteLogged sees the
    /// ids that LogOwned writes.
    /// </summary>
    [ThreadStatic] static string? CurrentOperation;
    [ThreadStatic] static string? CurrentCaller;
    static T ExecuteLogged<T>(Func<T> func, string operation, string caller)
    {
        // The outer values are saved so a nested ExecuteLogged call restores its parent's ids when
        // it ends.
        var parentOperation = CurrentOperation;
        var parentCaller = CurrentCaller;
        CurrentOperation = operation;
        CurrentCaller = caller;
        var sw = Stopwatch.StartNew();
        var outcome = "completed";
        PptDiagnosticLog.Event("com-start", new { operation, caller });
        try
        {
            return func();
        }
        catch (Exception ex)
        {
            // OperationCanceledException is logged as cancelled and anything else as failed; the
            // exception is always rethrown.
            outcome = ex is OperationCanceledException ? "cancelled" : "failed";
            PptDiagnosticLog.Event("com-operation-failed", new { operation, caller, outcome, exception = ex.ToString() });
            throw;
        }
        finally
        {
            try
            {
                // Pending closes are retried after every operation, whether it succeeded or
                // failed. The inner finally restores the ids even if this cleanup throws.
                RetryPendingCloses();
                foreach (var pending in Owned.Where(x => x.Pending))
                    LogOwned("com-pending-document", pending);
                PptDiagnosticLog.Event("com-end", new { operation, caller, outcome, elapsedMs = sw.ElapsedMilliseconds, ownedDocuments = Owned.Count, pending = Owned.Count(x => x.Pending) });
            }
            finally { CurrentOperation = parentOperation; CurrentCaller = parentCaller; }
        }
    }

    /// <summary>COMExceptionが操作拒否（サーバービジー/メッセージフィルタ拒否）かを判定する。</summary>
    static bool IsBusyRejection(COMException ex)
    {
        // With nothing in Watched, rejections are never reported as busy, so RunOnSta rethrows the
        // original COMException.
        lock (Watched)
        {
            if (Watched.Count == 0) return false;
        }
        uint code = (uint)ex.HResult;
        return code == 0x80010001u   // RPC_E_CALL_REJECTED
            || code == 0x8001010Au;  // RPC_E_SERVERCALL_RETRYLATER
    }

    /// <summary>所要時間がしきい値を超えたPowerPoint COM呼び出しが発生したら通知する（計測用）。</summary>
    public static event Action<string, TimeSpan>? SlowCall;

    static void ReportIfSlow(string caller, TimeSpan elapsed)
    {
        // Calls shorter than SlowCallThreshold raise no event.
        if (elapsed < SlowCallThreshold) return;
        try { SlowCall?.Invoke(caller, elapsed); } catch { /* 計測は本処理に影響させない */ }
    }

    /// <summary>プレーンテキスト（\r改行）から最大行の半角幅を算出する（メモセグメント分含む）。</summary>
    static int CalcMaxLineHw(string fullText)
    {
        // Null or empty text gives 0. For "abc\x0B\rde" the split gives "abc\x0B" and "de"; the
        // trailing \x0B is trimmed, and the result is the larger of CalcHalfWidth("abc") and
        // CalcHalfWidth("de").
        if (string.IsNullOrEmpty(fullText)) return 0;
        int max = 0;
        foreach (var line in fullText.Split('\r'))
        {
            int hw = PptSlideInfo.CalcHalfWidth(line.TrimEnd('\n', '\x0B'));
            if (hw > max) max = hw;
        }
        return max;
    }
}
