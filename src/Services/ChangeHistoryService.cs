using System.IO;
using System.Text.Json;
using ValdeVo.Models;

namespace ValdeVo.Services;

/// <summary>
/// JSON-Lines based history log. One entry per line so thousands of entries
/// can be appended and streamed without rewriting the whole file. File lives
/// in %LOCALAPPDATA%\ZalreRel\ValdeVo\history.jsonl.
/// </summary>
public static class ChangeHistoryService
{
    public static readonly string HistoryPath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalreRel", "ValdeVo", "history.jsonl");

    /// <summary>
    /// WriteIndented must stay false: each entry has to fit on one line for the line-per-entry
    /// format.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new() { WriteIndented = false };

    public static void Append(ChangeHistoryEntry entry)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so it can run before
            // every append.
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            var line = JsonSerializer.Serialize(entry, _opts) + Environment.NewLine;
            File.AppendAllText(HistoryPath, line);
        }
        catch { /* history is best-effort; never block the main app */ }
    }

    /// <summary>
    /// This follows the same best-effort rule as Append: any failure is swallowed. AppendAllLines
    /// ends every entry with a newline.
    /// </summary>
    public static void AppendMany(IEnumerable<ChangeHistoryEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            var lines = entries.Select(e => JsonSerializer.Serialize(e, _opts));
            File.AppendAllLines(HistoryPath, lines);
        }
        catch { }
    }

    /// <summary>Return up to <paramref name="count"/> most-recent entries (newest first).</summary>
    public static IReadOnlyList<ChangeHistoryEntry> LoadRecent(int count = 500)
    {
        try
        {
            if (!File.Exists(HistoryPath)) return Array.Empty<ChangeHistoryEntry>();
            var lines = File.ReadAllLines(HistoryPath);
            // TakeLast runs before parsing, so unreadable lines still use up the count. With 500
            // lines of which 3 fail, 497 entries come back. Reverse gives newest first because
            // appends add to the end.
            return lines.TakeLast(count)
                        .Select(line =>
                        {
                            // A line that fails to parse, such as a partly written one, becomes
                            // null and is dropped, so one bad line never hides the others.
                            try { return JsonSerializer.Deserialize<ChangeHistoryEntry>(line, _opts); }
                            catch { return null; }
                        })
                        .Where(e => e is not null)
#pragma warning disable CS8619
                        .Select(e => e!)
#pragma warning restore CS8619
                        .Reverse()
                        .ToList();
        }
        catch { return Array.Empty<ChangeHistoryEntry>(); }
    }

    public static string GetHistoryDirectory() =>
        Path.GetDirectoryName(HistoryPath)!;
}
