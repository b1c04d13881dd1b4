using ValdeVo.Models;
using ValdeVo.ViewModels;

namespace ValdeVo.Services;

/// <summary>
/// 디버그 API의 SPDX(슬라이드 텍스트 TSV) 추출·패치·되돌리기.
/// 추출: 한 줄에 항목 하나, "ID 부모 유형 최대반각 글꼴크기 역할 텍스트"를 탭으로 구분한다.
///   도형 줄은 유형 "shape:text", 텍스트 칸에 도형 이름. 문단 줄은 유형 "line", 부모는 도형 줄 ID.
///   텍스트 안의 세로 탭(문단 내 줄바꿈)은 \n, 탭은 \t, 역슬래시는 \\ 로 적는다. '#'로 시작하는 줄은 설명.
/// 패치: "ID\t새 텍스트" 줄들. 문단(line) ID만 받고, 원문과 같은 줄은 건너뛴다.
///   새 텍스트가 최대반각(도형의 가장 긴 문단)을 넘으면 위반으로 알리고, smartTrim이면 그 안으로 자른다.
///   반영 뒤 도형이 넘치면(GetShapeInfo) 그 도형에서 바꾼 줄을 OverflowEntries로 돌려준다.
/// 되돌리기: 패치 전 바꾼 도형들의 전체 텍스트를 슬라이드별 스냅샷으로 쌓아 두고, 마지막 것부터 되돌린다.
/// </summary>
public class SpdxService
{
    private readonly ValdeVoViewModel _vm;
    private readonly PptComService _com;
    /// <summary>
    /// One undo stack per file path, ignoring case. Each stack mixes slides, and SlideIndex filters
    /// them.
    /// </summary>
    private readonly Dictionary<string, List<SlideSnapshot>> _undo = new(StringComparer.OrdinalIgnoreCase);

    public SpdxService(ValdeVoViewModel vm, PptComService com)
    {
        _vm = vm;
        _com = com;
    }

    /// <summary>슬라이드(1부터)의 텍스트 도형과 문단을 SPDX 항목과 TSV 텍스트로 읽는다.</summary>
    public (string Text, List<SpdxEntry> Entries) ExtractSpdx(string path, int slideIndex)
    {
        var entries = new List<SpdxEntry>();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# 슬라이드 {slideIndex} — 고칠 줄만 \"ID<탭>새 텍스트\"로 보내세요.");
        sb.AppendLine("# ID\t부모\t유형\t최대반각\t글꼴크기\t역할\t텍스트");

        foreach (var shape in _com.ListShapes(path, slideIndex).Where(s => s.HasText))
        {
            var info = _com.GetShapeInfo(path, slideIndex, shape.Name);
            // Patch and undo address shapes by name, so a second shape with an already-seen name
            // is skipped.
            if (info is null || info.IsEmpty || entries.Any(e => e.ShapeName == info.ShapeName)) continue;

            var role = _vm.FindNode($"{slideIndex}:{info.ShapeName}")?.Shape.Role ?? ShapeRole.None;
            var roleHint = role is ShapeRole.None or ShapeRole.Unknown ? "" : role.ToDisplayName();

            // IDs are entries.Count + 1: 1-based and sequential across shape and line rows.
            // ParentId -1 marks a shape row. The slide is stored 0-based, and LineIndex is null
            // for a shape row.
            var shapeEntry = new SpdxEntry(entries.Count + 1, -1, "shape:text", info.MaxLineHw, info.FontSize,
                roleHint, info.ShapeName, slideIndex - 1, info.ShapeName, null);
            entries.Add(shapeEntry);
            AppendRow(sb, shapeEntry);

            var paragraphs = ValdeVoViewModel.SplitParagraphs(info.FullText);
            for (int i = 0; i < paragraphs.Count; i++)
            {
                // LineIndex is the 0-based paragraph position; ApplyPatch adds 1 when writing.
                var line = new SpdxEntry(entries.Count + 1, shapeEntry.Id, "line", info.MaxLineHw, info.FontSize,
                    roleHint, paragraphs[i], slideIndex - 1, info.ShapeName, i);
                entries.Add(line);
                AppendRow(sb, line);
            }
        }
        return (sb.ToString(), entries);
    }

    /// <summary>패치 TSV를 문단 단위로 반영한다. 반영 전 도형 텍스트는 되돌리기용으로 보관한다.</summary>
    public SpdxApplyResult ApplyPatch(string path, int slideIndex, string tsv, List<SpdxEntry> entries, bool smartTrim)
    {
        var changes = new List<SpdxChange>();
        var violations = new List<string>();
        var applied = new List<(SpdxEntry Entry, string Text)>();

        // CRLF is normalised first so no stray \r ends up in the new text.
        foreach (var raw in tsv.Replace("\r\n", "\n").Split('\n'))
        {
            // Only a '#' in the first column marks a comment. A '#' after leading spaces fails the
            // ID parse and is reported.
            if (raw.Trim().Length == 0 || raw.StartsWith('#')) continue;
            var tab = raw.IndexOf('\t');
            if (tab < 0 || !int.TryParse(raw[..tab].Trim(), out var id))
            {
                violations.Add($"형식 오류(\"ID<탭>텍스트\" 아님): {raw}");
                continue;
            }
            // Only line rows are accepted; a shape row's ID is reported as a violation.
            var entry = entries.FirstOrDefault(e => e.Id == id && e.Type == "line");
            if (entry is null)
            {
                violations.Add($"ID {id}: 문단 줄이 아님");
                continue;
            }

            var text = Unescape(raw[(tab + 1)..]);
            var hw = PptSlideInfo.CalcHalfWidth(text);
            // A MaxHW of 0 or less disables the width check. With smartTrim, the cut text is
            // applied and the violation is still reported.
            if (entry.MaxHW > 0 && hw > entry.MaxHW)
            {
                if (smartTrim)
                {
                    text = TrimToHalfWidth(text, entry.MaxHW);
                    violations.Add($"ID {id}: 반각 {hw} > 최대 {entry.MaxHW} — 잘라서 반영");
                }
                else
                {
                    violations.Add($"ID {id}: 반각 {hw} > 최대 {entry.MaxHW}");
                }
            }
            // A repeated ID replaces an earlier entry only when its text differs from the
            // original.
            if (text == entry.Text) continue;

            // For a repeated ID, the last differing line wins.
            applied.RemoveAll(a => a.Entry.Id == id);
            applied.Add((entry, text));
        }

        // Nothing changed, so no snapshot is pushed and the undo count stays the same.
        if (applied.Count == 0)
            return new SpdxApplyResult(true, "변경 없음", changes, violations, []);

        // 되돌리기용: 바꿀 도형의 반영 전 전체 텍스트
        var shapeTexts = new Dictionary<string, string>();
        foreach (var name in applied.Select(a => a.Entry.ShapeName).Distinct())
            shapeTexts[name] = string.Join("\r", entries.Where(e => e.Type == "line" && e.ShapeName == name).Select(e => e.Text));
        lock (_undo)
        {
            if (!_undo.TryGetValue(path, out var list)) _undo[path] = list = [];
            // The snapshot is pushed before writing, so an undo entry exists even when some writes
            // fail.
            list.Add(new SlideSnapshot(slideIndex, shapeTexts, DateTime.Now));
        }

        // PowerPoint paragraphs are 1-based, hence LineIndex + 1.
        var edits = applied.Select(a => new ParagraphEdit(slideIndex, a.Entry.ShapeName, a.Entry.LineIndex!.Value + 1, a.Text)).ToList();
        var result = _com.SetParagraphTexts(path, edits, false);
        changes.AddRange(applied.Select(a => new SpdxChange(a.Entry.ShapeName, a.Entry.Text, a.Text)));

        var overflows = new List<OverflowEntry>();
        // Overflow is checked after all writes, once per shape. Every changed line of an
        // overflowing shape is reported.
        foreach (var group in applied.GroupBy(a => a.Entry.ShapeName))
        {
            if (_com.GetShapeInfo(path, slideIndex, group.Key)?.IsOverflow != true) continue;
            overflows.AddRange(group.Select(a => new OverflowEntry(a.Entry.Id, group.Key, a.Entry.MaxHW,
                PptSlideInfo.CalcHalfWidth(a.Text), a.Text)));
        }

        var message = $"{changes.Count}줄 반영" +
                      (overflows.Count > 0 ? $" · 넘침 도형 {overflows.Select(o => o.ShapeName).Distinct().Count()}개" : "") +
                      (result.Failures.Count > 0 ? " · 실패: " + string.Join("; ", result.Failures) : "");
        // Success reflects only write failures; violations and overflows do not make it false.
        return new SpdxApplyResult(result.Failures.Count == 0, message, changes, violations, overflows);
    }

    public int GetUndoCount(string path, int slideIndex)
    {
        lock (_undo)
            return _undo.TryGetValue(path, out var list) ? list.Count(s => s.SlideIndex == slideIndex) : 0;
    }

    /// <summary>이 슬라이드의 마지막 패치 전 도형 텍스트로 되돌린다.</summary>
    public SpdxUndoResult Undo(string path, int slideIndex)
    {
        SlideSnapshot? snapshot;
        lock (_undo)
        {
            snapshot = _undo.TryGetValue(path, out var list) ? list.LastOrDefault(s => s.SlideIndex == slideIndex) : null;
            // The snapshot is removed inside the lock, so two concurrent Undo calls cannot restore
            // the same snapshot.
            if (snapshot is not null) list!.Remove(snapshot);
        }
        if (snapshot is null)
            return new SpdxUndoResult(false, "되돌릴 내역이 없습니다.", 0);

        // The whole shape text is rewritten, which reverts every paragraph of that shape, not only
        // the patched ones.
        foreach (var (shapeName, text) in snapshot.ShapeTexts)
            _com.SetShapeText(path, slideIndex, shapeName, text);
        return new SpdxUndoResult(true, $"도형 {snapshot.ShapeTexts.Count}개 되돌림 ({snapshot.CreatedAt:HH:mm:ss} 이전)",
            GetUndoCount(path, slideIndex));
    }

    private static void AppendRow(System.Text.StringBuilder sb, SpdxEntry e)
        => sb.AppendLine($"{e.Id}\t{e.ParentId}\t{e.Type}\t{e.MaxHW}\t{e.FontSize}\t{e.RoleHint}\t{Escape(e.Text)}");

    /// <summary>
    /// Backslashes are escaped first so the escapes added afterwards are not doubled. \v,
    /// PowerPoint's line break inside a paragraph, is written as \n.
    /// </summary>
    private static string Escape(string s) => s.Replace(@"\", @"\\").Replace("\t", @"\t").Replace("\v", @"\n");

    /// <summary>
    /// A single regex pass makes "\\n" come back as a backslash followed by n, not as a line break.
    /// Unknown escapes stay as they are.
    /// </summary>
    private static string Unescape(string s) => System.Text.RegularExpressions.Regex.Replace(s, @"\\([\\nt])",
        m => m.Groups[1].Value switch { "n" => "\v", "t" => "\t", _ => @"\" });

    /// <summary>반각 환산 maxHw 안으로 자른다. 잘린 자리 앞에 공백이 있으면 그 단어 앞에서 끊는다.</summary>
    private static string TrimToHalfWidth(string s, int maxHw)
    {
        int i = 0;
        // Stops at the first character that would exceed maxHw. For example, with maxHw 5 and one
        // unit per character, "ab cdef" gives the cut "ab cd", and the word rule below returns
        // "ab".
        for (int hw = 0; i < s.Length; i++)
        {
            hw += PptSlideInfo.CalcHalfWidth(s[i].ToString());
            if (hw > maxHw) break;
        }
        var cut = s[..i];
        var space = cut.LastIndexOf(' ');
        // The word cut applies only when something was actually cut and the space is not at index
        // 0.
        return (i < s.Length && space > 0 ? cut[..space] : cut).TrimEnd();
    }
}
