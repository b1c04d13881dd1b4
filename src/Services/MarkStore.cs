/*
 * Keeps paragraph color snapshots per presentation path in one JSON file in the user's local app
 * data. Each public call loads the whole map, changes it and writes it all back, so no state lives
 * between calls. When the read fails, Add and Clear skip saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ValdeVo.Models;

namespace ValdeVo.Services;

// 표시를 한 파일이 아니라 사용자별·파일별로 보관한다. 저장소(SSD 폴더)에 둬도
// 사람들끼리 섞이지 않는다 — 검수 상태가 양쪽 PC에 따로 남는 구조.
public static class MarkStore
{
    static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalreRel", "ValdeVo", "marks.json");

    // 읽지 못하면 null: 빈 표를 저장해 다른 파일들의 표시까지 지우는 일이 없게 한다.
    static Dictionary<string, List<ParagraphColorSnapshot>>? Load()
    {
        try
        {
            if (!File.Exists(StorePath))
            {
                return new Dictionary<string, List<ParagraphColorSnapshot>>();
            }
            var text = File.ReadAllText(StorePath);
            // A file holding only the JSON literal null deserializes to null and is treated as an
            // empty map.
            return JsonSerializer.Deserialize<Dictionary<string, List<ParagraphColorSnapshot>>>(text)
                   ?? new Dictionary<string, List<ParagraphColorSnapshot>>();
        }
        catch
        {
            return null;
        }
    }

    static void Save(Dictionary<string, List<ParagraphColorSnapshot>> map)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(map));
        }
        catch
        {
            // 쓰기 실패는 조용히 넘어간다 — 표시가 기록에 못 남는 것일 뿐 작업은 유지된다.
        }
    }

    public static void Add(string presentationPath, IReadOnlyList<ParagraphColorSnapshot> snapshots)
    {
        // An empty batch returns before any file access.
        if (snapshots.Count == 0) return;
        var map = Load();
        if (map is null) return;
        var existing = map.TryGetValue(presentationPath, out var list)
            ? list
            : new List<ParagraphColorSnapshot>();
        // Snapshots whose key is already stored are skipped, so earlier entries win. The set is
        // not updated while adding, so duplicates inside one batch are all kept.
        var seen = existing.Select(Key).ToHashSet();
        existing.AddRange(snapshots.Where(s => !seen.Contains(Key(s))));
        map[presentationPath] = existing;
        Save(map);
    }

    public static IReadOnlyList<ParagraphColorSnapshot> Get(string presentationPath)
    {
        var map = Load();
        // An unreadable store gives the same empty list as an unknown path.
        return map is not null && map.TryGetValue(presentationPath, out var list)
            ? list
            : new List<ParagraphColorSnapshot>();
    }

    public static void Clear(string presentationPath)
    {
        var map = Load();
        // The file is rewritten only when an entry was actually removed.
        if (map is not null && map.Remove(presentationPath))
        {
            Save(map);
        }
    }

    /// <summary>
    /// For example, slide 3, shape "Title" and paragraph 0 give "3|Title|0".
    /// </summary>
    static string Key(ParagraphColorSnapshot s)
        => $"{s.SlideIndex}|{s.ShapeName}|{s.ParagraphIndex}";
}
