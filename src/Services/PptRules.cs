/*
 * Holds layout, generation and chat-window settings that are read from and written to a JSON file
 * under local application data. Current loads the settings on first access and caches the
 * instance. Save and Load both replace the cache, and Reload clears it so the next access reads
 * the file again. A missing or unreadable file causes the defaults to be written back to disk.
 */
using ValdeVo.Models;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdeVo.Services;

public class PptRules
{
    public static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalreRel", "ValdeVo", "settings.json");

    private static PptRules? _current;
    public static PptRules Current => _current ??= Load();

    // ── 版面規則（無 LLM、確定性；反映 ppt-writer-agent 的護城河規則）──
    public float MinFontSize { get; set; } = 8;         // 最小字級，譯文縮放下限
    public float OverflowTolerance { get; set; } = 1.02f;  // 溢出容忍 (1.02)：< 此比例視為可接受
    public float SpacingMinimum { get; set; } = 1.0f;      // C-4 minimum line spacing (100%)
    public float SpaceAfterMinimum { get; set; }
    public float SpacingStep { get; set; }           // Line spacing adjustment step
    public float SpaceAfterStep { get; set; }
    public int OrphanMaxChars { get; set; } = 4;         // 短孤字行最大長度
    public float TitleSecondLineMinRatio { get; set; } = 0.55f;// 標題第二行最小比 (0.55)

    public List<string> TitleRoles { get; set; } = ["title", "h1"];

    // ── 生成品質 ──
    public bool ExternalCardWriting { get; set; }  // bu-card-writer 外部卡片書寫
    public bool LlmLengthFit { get; set; } = true;        // 用 LLM 優先達到最大字數
    public bool WorkInOpenWindow { get; set; } = true;    // 所有文件預設 unsaved 工作與 grid 模式 on/off

    // ── Chat window display snapshot（關閉時寫入，開啟時還原）──
    public string? ChatWindowBounds { get; set; }    // "left,top,width,height"
    public bool ChatTopmost { get; set; }
    public List<string> AllowedFonts { get; set; } = [];
    public Dictionary<string, string> FontFallbackMap { get; set; } = new();
    public string DefaultFontFallback { get; set; } = null!;

    // ── 寫入層黑名單（ppt-applier）───────────────────────────────
    public List<ReplaceRule> ReplaceRules { get; set; } = [];

    /// <summary>
    /// This builds a new case-insensitive set on every access, so a caller doing many lookups
    /// should keep the result.
    /// </summary>
    [JsonIgnore]
    public HashSet<string> AllowedFontsSet => new(AllowedFonts, StringComparer.OrdinalIgnoreCase);

    [JsonIgnore]
    public Dictionary<string, string> FallbackMapCI => new(FontFallbackMap, StringComparer.OrdinalIgnoreCase);

    public static PptRules Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                // Property names match regardless of case, so keys that were edited by hand in a
                // different casing still bind.
                var r = JsonSerializer.Deserialize<PptRules>(File.ReadAllText(ConfigPath),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
                if (r is not null) return _current = r;
            }
        }
        catch
        {
            // 讀不了的設定檔在寫入預設值之前留一份副本，不讓使用者的設定消失
            try { File.Copy(ConfigPath, ConfigPath + ".bak", overwrite: true); } catch { }
        }
        // Reached when the file is missing, deserializes to null or fails to read. The backup copy
        // is made only in the failure case, and the defaults then overwrite the file.
        var rules = new PptRules(); // defaults
        rules.Save();
        _current = rules;
        return rules;
    }

    public void Save()
    {
        try
        {
            // Any error is swallowed. After a failed save, Current keeps its previous value and no
            // exception reaches the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigPath, json);
            // The instance becomes Current only after the write succeeds.
            _current = this;
        }
        catch { }
    }

    /// <summary>
    /// This does not read the file; the next access to Current calls Load.
    /// </summary>
    public static void Reload() => _current = null;
}
