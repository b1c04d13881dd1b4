/*
 * Appends one-line diagnostic records to a per-day log file under the local application data
 * folder, and swallows every failure so logging cannot break the caller. Event serializes any
 * object to JSON and passes it to Write. Write takes a process-wide lock, makes sure the folder
 * exists and appends a line built by FormatLine.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ValdeVo.Services;

public static class PptDiagnosticLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// Generated once per process, so every line from the same run shares this id.
    /// </summary>
    private static readonly string RunId = Guid.NewGuid().ToString("N");
    private static readonly string Version = typeof(PptDiagnosticLog).Assembly.GetName().Version?.ToString() ?? "unknown";
    private static long _sequence;
    private static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
    };

    public static string Directory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalreRel", "ValdeVo", "logs");

    public static void Event(string kind, object data)
    {
        try
        {
            Write(kind, JsonSerializer.Serialize(data, Json));
        }
        catch
        {
            // Diagnostics must never fail the caller.
        }
    }

    /// <summary>
    /// Line endings in the message are replaced by a visible marker so each record stays on one
    /// physical line. Write calls this inside the lock, so the atomically incremented seq values
    /// appear in file order.
    /// </summary>
    private static string FormatLine(string kind, string message, DateTimeOffset now) =>
        $"{now:yyyy-MM-ddTHH:mm:ss.fffzzz} [{kind}] run={RunId} host={Environment.ProcessId} thread={Environment.CurrentManagedThreadId} seq={Interlocked.Increment(ref _sequence)} version={Version} {message.ReplaceLineEndings(" ⏎ ")}{Environment.NewLine}";

    public static void Write(string kind, string message)
    {
        try
        {
            var now = DateTimeOffset.Now;
            // The lock only orders appends within this process. The file name uses the local date,
            // so records move to a new file at local midnight.
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(Path.Combine(
                    Directory,
                    $"com-{now:yyyyMMdd}.log"), FormatLine(kind, message, now));
            }
        }
        catch
        {
            // Diagnostics must never become a failure source for COM work.
        }
    }
}
