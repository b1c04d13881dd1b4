namespace ValdeVo.Infrastructure;

/// <summary>실행 폴더부터 위로 올라가며 처음 찾은 .env의 "이름=값" 줄들.</summary>
public static class DotEnv
{
    public static Dictionary<string, string> Load(string baseDirectory)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var dir = new DirectoryInfo(baseDirectory); dir is not null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, ".env");
            if (!File.Exists(path)) continue;
            foreach (var line in File.ReadLines(path))
                if (line.Split('=', 2) is [var name, var value] && !line.TrimStart().StartsWith('#'))
                    values.TryAdd(name.Trim(), value.Trim());
            break;
        }
        return values;
    }
}
