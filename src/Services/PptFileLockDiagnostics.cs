/*
 * Finds which processes hold a file open by asking the Windows Restart Manager, and logs the
 * result as diagnostic events. LogOwners lets only one probe run at a time: it takes the semaphore
 * without waiting, runs ReadOwners on the thread pool and releases the semaphore when the probe
 * ends. ReadOwners opens a session, registers the one path, queries the owner list with a resized
 * buffer and ends the session before returning.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ValdeVo.Services;

static class PptFileLockDiagnostics
{
    private const int MoreData = 234; // ERROR_MORE_DATA

    /// <summary>
    /// Stage is "complete" on success. Otherwise it names the step that failed, Error holds the
    /// returned code and Owners is empty.
    /// </summary>
    internal sealed record Snapshot(string Stage, int Error, Owner[] Owners);
    internal sealed record Owner(int Pid, string StartedAt, string AppName, string ServiceName, int ApplicationType, uint AppStatus, uint SessionId);

    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static void LogOwners(string path, string document)
    {
        // Wait(0) returns at once, so a call made while a probe is running is logged and dropped
        // rather than queued.
        if (!Gate.Wait(0))
        {
            PptDiagnosticLog.Event("file-lock-owners-skipped", new { path, document, reason = "probe-already-running" });
            return;
        }

        // The caller returns before any owner is known. Gate is released only in this task's
        // finally, so a thrown probe still frees the next one.
        _ = Task.Run(() =>
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                PptDiagnosticLog.Event("file-lock-owners-start", new { path, document });
                var snapshot = ReadOwners(path);
                PptDiagnosticLog.Event("file-lock-owners", new
                {
                    path,
                    document,
                    elapsedMs = stopwatch.ElapsedMilliseconds,
                    snapshot,
                });
            }
            catch (Exception ex)
            {
                PptDiagnosticLog.Event("file-lock-owners-failed", new
                {
                    path,
                    document,
                    elapsedMs = stopwatch.ElapsedMilliseconds,
                    detail = ex.ToString(),
                });
            }
            finally { Gate.Release(); }
        });
    }

    internal static Snapshot ReadOwners(string path)
    {
        // A nonzero result means no session was opened, so this returns before the try and
        // RmEndSession is not called.
        var error = RmStartSession(out var session, 0, new StringBuilder(33));
        if (error != 0) return new Snapshot("start", error, []);

        try
        {
            error = RmRegisterResources(session, 1, [path], 0, IntPtr.Zero, 0, IntPtr.Zero);
            if (error != 0) return new Snapshot("register", error, []);

            uint neededCount = 0;
            // The first call passes no buffer and only asks for the count in needed. If there are
            // no owners it returns 0, the loop is skipped and the result is "complete" with an
            // empty list.
            error = RmGetList(session, out var needed, ref neededCount, null, out _);
            // The owner list can grow between calls, so each MoreData result resizes the buffer to
            // the newly reported count, for up to three attempts.
            for (int attempt = 0; error == MoreData && attempt < 3; attempt++)
            {
                // The buffer is capped at 4096 entries before it is allocated.
                if (needed > 4096) return new Snapshot("list-limit", MoreData, []);
                var infos = new ProcessInfo[(int)needed];
                neededCount = (uint)infos.Length;
                error = RmGetList(session, out needed, ref neededCount, infos, out _);
                if (error == 0)
                {
                    // Only the first neededCount entries were filled. The start time joins the two
                    // FILETIME halves as unsigned values to avoid sign extension: for example,
                    // high 1 and low 0 gives 2^32 ticks of 100 ns after 1601 UTC.
                    return new Snapshot("complete", 0, infos.Take((int)neededCount).Select(app =>
                        new Owner(
                            app.Process.Pid,
                            DateTime.FromFileTimeUtc(((long)(uint)app.Process.Started.dwHighDateTime << 32) | (uint)app.Process.Started.dwLowDateTime).ToString("O"),
                            app.AppName, app.ServiceName, app.ApplicationType, app.AppStatus, app.SessionId)).ToArray());
                }
            }

            // Reached when retries run out while still getting MoreData, or when any other error
            // code comes back.
            return new Snapshot(error == 0 ? "complete" : "list", error, []);
        }
        finally
        {
            // A failure to end the session is logged but does not replace the snapshot being
            // returned.
            var endError = RmEndSession(session);
            if (endError != 0) PptDiagnosticLog.Event("file-lock-session-end-failed", new { path, error = endError });
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct UniqueProcess { public int Pid; public System.Runtime.InteropServices.ComTypes.FILETIME Started; }

    /// <summary>
    /// The field order and the fixed string sizes must match the native structure that RmGetList
    /// fills, or the array is marshalled wrongly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessInfo
    {
        public UniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceName;
        public int ApplicationType;
        public uint AppStatus;
        public uint SessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint session, uint flags, StringBuilder key);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint session, uint files, string[] paths, uint applications, IntPtr processes, uint services, IntPtr serviceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] ProcessInfo[]? apps, out uint rebootReasons);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint session);
}
