using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Drawing = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    // A COM interop call that takes longer than this is worth naming in the log.
    public static TimeSpan SlowCallThreshold { get; set; } = TimeSpan.FromSeconds(3);

    // A PDF export renders every slide at full size, so its budget must be long enough.
    public static TimeSpan DefaultPdfTimeout { get; set; } = TimeSpan.FromMinutes(10);

    // presentations this service opened
    private static readonly List<OwnedPresentation> Owned = new();

    // Paths that a WatchHandle has been issued for.
    private static readonly HashSet<string> Watched = new(StringComparer.OrdinalIgnoreCase);
    // paths a caller is holding open for its whole lifetime — an editor's write handle.
    private static readonly HashSet<string> HeldOpen = new(StringComparer.OrdinalIgnoreCase);
    // paths a caller ASKED to remain open after its last lease, keyed by path.
    private static readonly HashSet<string> KeptOpen = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One presentation this service opened, shared by every OpenHandle leasing it. It is closed
    /// only when Leases drops to zero.
    /// </summary>
    private sealed class OwnedPresentation
    {
        public readonly string Id = Guid.NewGuid().ToString("N");
        public readonly DateTimeOffset OpenedAt = DateTimeOffset.Now;
        /// <summary>
        /// The operation and caller current at open time are captured for diagnostics.
        /// </summary>
        public readonly string OpenOperation = CurrentOperation;
        public readonly string OpenCaller = CurrentCaller;
        public int PowerPointPid;
        public string? PowerPointStartedAt;
        public int CloseAttempts;
        public bool LockProbeRequested;
        public object Presentation;
        public string Path;
        public int Leases;          // outstanding handles; close only at zero
        public bool DeferredSave;
        public bool Pending;
        public OwnedPresentation(object presentation, string path)
        {
            Presentation = presentation;
            Path = path;
        }
    }

    /// <summary>
    /// This runs on the STA, the thread where DisposeCore changes Leases and Pending.
    /// </summary>
    public string DescribeState() =>
        RunOnSta(() => string.Join(", ", Owned.Select(o =>
        {
            return $"{o.Path}[leases={o.Leases},deferred={o.DeferredSave},pending={o.Pending}]";
        })), "DescribeState");

    private sealed class WatchHandle : IDisposable
    {
        private string? _path;
        public WatchHandle(string path) { _path = path; }
        public void Dispose()
        {
            // The exchange makes Dispose idempotent: only the first call removes the path from
            // Watched.
            var p = Interlocked.Exchange(ref _path, null);
            if (p != null) lock (Watched) Watched.Remove(p);
        }
    }

    private sealed class OpenHandle : IDisposable
    {
        public readonly string Id = Guid.NewGuid().ToString("N");
        public OwnedPresentation? Owned;
        private int _disposed;

        public void Dispose()
        {
            // Only the first Dispose proceeds, whichever thread calls it.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // When the STA thread is not healthy, queue the release instead of waiting on it.
            if (!StaDispatcher.Instance.IsHealthy)
            {
                PptDiagnosticLog.Event("close-queued", new { reason = "sta-unhealthy", Id, Owner = Owned?.Id });
                StaDispatcher.Instance.Post(() => ExecuteLogged(() => { DisposeCore(); return true; }, Guid.NewGuid().ToString("N"), "OpenHandle.QueuedDispose"));
                return;
            }
            // Otherwise release on the STA; if that fails, queue the release.
            try { RunOnSta(DisposeCore, "Dispose"); }
            catch (Exception ex)
            {
                PptDiagnosticLog.Event("close-queued", new { reason = "dispose-failed", Id, Owner = Owned?.Id, Error = ex.ToString() });
                StaDispatcher.Instance.Post(() => ExecuteLogged(() => { DisposeCore(); return true; }, Guid.NewGuid().ToString("N"), "OpenHandle.QueuedDispose"));
            }
        }

        /// <summary>
        /// Owned is cleared before Leases is decremented. A release queued after a partly failed
        /// RunOnSta then finds null and cannot decrement twice.
        /// </summary>
        private void DisposeCore()
        {
            var owned = Owned;
            if (owned == null) return;
            Owned = null;
            owned.Leases--;
            LogOwned("lease-released", owned, $"handle={Id}");
            // Other handles still hold the presentation, so it stays open.
            if (owned.Leases > 0) return;
            // On the last lease, the keep-open and hold-open requests for this path end too. The
            // presentation is marked pending before CloseOwned.
            lock (KeptOpen)
                KeptOpen.Remove(owned.Path);
            lock (HeldOpen) HeldOpen.Remove(owned.Path);
            owned.Pending = true;
            CloseOwned(owned);
        }
    }

    public PptComService()
    {
        // Do NOT warm up PowerPoint here.
    }

    /// <summary>
    /// Matches the full path case-insensitively and returns null when nothing matches. A
    /// presentation whose FullName throws is skipped.
    /// </summary>
    private static dynamic FindOpenPresentation(dynamic pptApp, string path)
    {
        foreach (var p in pptApp.Presentations)
        {
            try { if (string.Equals((string)p.FullName, path, StringComparison.OrdinalIgnoreCase)) return p; } catch { }
        }
        return null!;
    }

    private static dynamic? TryGetActiveInstance()
    {
        // This only attaches; unlike GetOrCreateInstance it never starts PowerPoint.
        try { return OleGetActiveObject("PowerPoint.Application"); }
        catch (COMException) { return null; }
    }

    private static object GetOrCreateInstance()
    {
        try { return OleGetActiveObject("PowerPoint.Application"); }
        catch (COMException)
        {
            // The app was not running before THIS call. Record what launches it, so a
            // PowerPoint that appears unprompted can be traced to a caller.
            var app = Activator.CreateInstance(Type.GetTypeFromProgID("PowerPoint.Application")
                ?? throw new InvalidOperationException("PowerPoint가 설치되어 있지 않습니다."))!;
            ((dynamic)app).Visible = MsoTrue;
            // Skip(2) drops the StackTrace getter and this method, so the four frames logged start
            // at the caller, joined as "caller ← its caller ← …".
            PptDiagnosticLog.Write("started-powerpoint",
                Environment.StackTrace.Split('\n').Skip(2).Take(4).Select(l => l.Trim()).Aggregate((a, b) => a + " ← " + b));
            return app;
        }
    }

    private static string? GetTag(dynamic shape, string name)
    {
        try
        {
            var value = (string)shape.Tags.Item(name);
            // An empty value is reported as null, the same as a missing tag or a failed read.
            return value != null && value.Length > 0 ? value : null;
        }
        catch { return null; }
    }

    public record ImageShapeInfo(string Name, int ZOrder, float Width, float Height, float Left, float Top);

    private sealed record MarkdownParagraph(string Text, int Indent, bool HasBullet);

    private sealed record MarkdownPart(
        string Name,
        float Top,
        float Left,
        IReadOnlyList<MarkdownParagraph>? Paragraphs = null,
        IReadOnlyList<IReadOnlyList<string>>? Table = null);
}
