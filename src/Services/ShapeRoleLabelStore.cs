/*
 * Stores user-assigned shape role labels as JSON Lines in a per-user local application data file
 * and reads them back into a dictionary keyed by presentation name, slide index and shape name.
 * Save and SaveMany only append, so labels for one key pile up in the file. LoadAll reads lines in
 * order, so the last written label for a key wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ValdeVo.Models;

namespace ValdeVo.Services;

/// <summary>
/// 사용자가 태깅한 Shape Role 라벨을 로컬 JSON Lines 파일에 저장/로드.
///
/// 저장 경로: %LocalAppData%\ZalreRel\ValdeVo\labels.jsonl
/// 형식: JSON Lines (한 줄 = 라벨 1개)
/// </summary>
public static class ShapeRoleLabelStore
{
    public static readonly string LabelPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalreRel", "ValdeVo", "labels.jsonl");

    /// <summary>
    /// Unindented output keeps each label on one line, which LoadAll's line-by-line parsing needs.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = false,
    };

    /// <summary>라벨 저장 (추가)</summary>
    public static void Save(ShapeRoleLabel label)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LabelPath)!);
            string line = JsonSerializer.Serialize(label, _opts) + Environment.NewLine;
            File.AppendAllText(LabelPath, line);
        }
        catch
        {
            // 저장 실패해도 UI는 계속 동작
        }
    }

    /// <summary>배치 저장</summary>
    public static void SaveMany(IEnumerable<ShapeRoleLabel> labels)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LabelPath)!);
            var lines = labels.Select(l => JsonSerializer.Serialize(l, _opts));
            // AppendAllLines ends every line with a newline, the same format Save writes.
            File.AppendAllLines(LabelPath, lines);
        }
        catch { }
    }

    /// <summary>전체 라벨 로드</summary>
    public static Dictionary<(string PresentationName, int SlideIndex, string ShapeName), ShapeRoleLabel>
        LoadAll()
    {
        var result = new Dictionary<(string, int, string), ShapeRoleLabel>();
        try
        {
            if (!File.Exists(LabelPath)) return result;
            foreach (var line in File.ReadAllLines(LabelPath))
            {
                // A per-line catch means one malformed or blank line is skipped without losing the
                // others.
                try
                {
                    var label = JsonSerializer.Deserialize<ShapeRoleLabel>(line, _opts);
                    if (label is null) continue;
                    result[(label.PresentationName, label.SlideIndex, label.ShapeName)] = label;
                }
                catch { /* 잘못된 라인 무시 */ }
            }
        }
        catch { }
        // An empty dictionary comes back when the file is missing or cannot be read.
        return result;
    }
}
