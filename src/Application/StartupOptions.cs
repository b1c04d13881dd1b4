/*
 * Reads an optional sync folder from the command-line arguments and resolves it to the absolute
 * path of an existing directory.
 */
namespace ValdeVo.Application;

public sealed record StartupOptions(string? SyncFolder)
{
    public static StartupOptions Empty { get; } = new((string?)null);

    private const string SyncFolderFlag = "--sync-folder";

    public static StartupOptions Parse(IReadOnlyList<string> args)
    {
        if (args is null) return Empty;
        for (var index = 0; index < args.Count; index++)
        {
            var arg = args[index];
            if (arg is null) continue;

            // Both the "--sync-folder=path" and "--sync-folder path" forms are accepted. The flag
            // is matched case-insensitively, and the first match wins.
            if (arg.StartsWith(SyncFolderFlag + "=", StringComparison.OrdinalIgnoreCase))
            {
                return FromRaw(arg[(SyncFolderFlag.Length + 1)..]);
            }

            // A bare flag given as the last argument has no value, so it is skipped.
            if (arg.Equals(SyncFolderFlag, StringComparison.OrdinalIgnoreCase)
                && index + 1 < args.Count)
            {
                return FromRaw(args[index + 1]);
            }
        }

        return Empty;
    }

    private static StartupOptions FromRaw(string? raw)
    {
        // Surrounding whitespace and double quotes are removed. An empty value is treated as no
        // option.
        var trimmed = raw?.Trim().Trim('"');
        return string.IsNullOrWhiteSpace(trimmed) ? Empty : new StartupOptions(trimmed);
    }

    /// <summary>
    /// 시작 인자로 받은 폴더 경로를 절대 경로로 정리합니다.
    /// 폴더가 없거나 경로를 다룰 수 없으면 null을 돌려줍니다.
    /// </summary>
    public string? ResolveInitialDirectory()
    {
        if (string.IsNullOrWhiteSpace(SyncFolder)) return null;

        try
        {
            // A folder that does not exist, or a path that throws, gives null.
            return Directory.Exists(SyncFolder) ? Path.GetFullPath(SyncFolder) : null;
        }
        catch
        {
            return null;
        }
    }
}
