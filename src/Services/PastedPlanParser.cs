using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ValdeVo.Models;

namespace ValdeVo.Services;

public record ParsedChange(string Id, string NewText, bool Insert);
public record ParseResult(IReadOnlyList<ParsedChange> Changes, IReadOnlyList<string> Warnings,
    IReadOnlyList<string> UnmatchedLines);

public static class PastedPlanParser
{
    /// <summary>
    /// \b stops the ID from matching inside a longer word. Group 4 is the trailing + that marks an
    /// insertion. Only the first ID on a line is used.
    /// </summary>
    static readonly Regex IdRegex = new(
        @"\bS(\d+)-(\d+)-(\d+)(\+)?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // ID와 새 값을 가르는 구분 기호 — 모델은 한 응답에서 이 형식을 섞어 쓴다:
    //   표준               :   · =   · ->   · -->   · →   · 탭   · 공백 2개 이상
    //   표 모서리 깨짐      콜론 오른쪽 정렬로 ' : '→' :' 가 된다
    //   드문 타이포         전각 콜론 ：
    static readonly Regex SeparatorRegex = new(
        @"^(?:\s*[:：=]|\s*-{1,2}>|\s*→|\t|\x20{2,})\s*",
        RegexOptions.Compiled);

    static readonly string[] EmptyMarkers = { "(빈 문단)", "(빈문단)", "(삭제)", "(비움)", "(empty)", "\"\"", "''" };

    public static ParseResult Parse(string pasted, IReadOnlyList<ParagraphEntry> known)
    {
        var byId = known.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
        var picked = new Dictionary<string, ParsedChange>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        var warnings = new List<string>();
        var unmatched = new List<string>();

        if (string.IsNullOrWhiteSpace(pasted))
        {
            return new ParseResult(Array.Empty<ParsedChange>(),
                                   Array.Empty<string>(), Array.Empty<string>());
        }

        // CRLF and a lone CR both become \n before splitting, so no line keeps a stray \r.
        foreach (var raw in pasted.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                continue;
            }
            if (line.Length == 0)
            {
                continue;
            }
            var idMatch = IdRegex.Match(line);
            if (!idMatch.Success)
            {
                continue;
            }

            var insert = idMatch.Groups[4].Success;
            // The ID is rebuilt with an uppercase S, so a lowercase ID gives the same key. Digits
            // stay as written, so S01-2-3 and S1-2-3 differ.
            var id = $"S{idMatch.Groups[1].Value}-{idMatch.Groups[2].Value}-{idMatch.Groups[3].Value}";
            var newValue = IsTableRow(line)
                ? ExtractFromTableRow(line, idMatch, warnings, id)
                : ExtractFromPlainLine(line, idMatch);
            if (newValue is null)
            {
                unmatched.Add(line.Trim());
                continue;
            }
            newValue = Normalize(newValue);

            // This check comes after extraction, so a line without a separator is reported as
            // unmatched even when its ID is unknown.
            if (!byId.ContainsKey(id))
            {
                warnings.Add($"{id} — 목록에 없는 ID (무시함)");
                continue;
            }
            // An insertion and a replacement for one ID use separate keys, so both can be kept.
            var key = insert ? id + "+" : id;
            // A repeated key keeps its first place in order, and only its value is replaced.
            if (picked.ContainsKey(key))
            {
                warnings.Add($"{key} — 여러 번 나와 마지막 값을 사용함");
            }
            else
            {
                order.Add(key);
            }
            picked[key] = new ParsedChange(id, newValue, insert);
        }

        var changes = order.Select(id => picked[id]).ToList();
        return new ParseResult(changes, warnings, unmatched);
    }

    static bool IsTableRow(string line) => line.TrimStart().StartsWith('|');

    // ── 표 한 행 ───────────────────────────────────────────
    // 모델이 응답 형식을 지키는 쪽으로 좁혀진다. ID 칸은 ID가 든 첫 셀이고,
    // 새 텍스트는 나머지 비어 있지 않은 셀로 정해진다.
    //   ID 뒤 셀이 정확히 하나     → 그 값
    //   셀이 두 개 이상            → 마지막 셀(완성된 줄. 가운데에 원문을 다시 옮겨 적은 칸이 끼어도 된다),
    //                                그 안에 → 가 있으면 마지막 → 뒤의 값
    // 셀 내용은 구분 기호에 의존하지 않는다 — 모델이 구분 기호를 어떻게 섞어 쓰든
    // 값은 셀 안에 온전하기 때문이다.
    static string? ExtractFromTableRow(string line, Match idMatch, List<string> warnings, string id)
    {
        var cells = line.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToList();
        // The 16-character limit tells a cell holding only a decorated ID apart from a text cell
        // that just mentions one.
        var idCell = cells.FindIndex(c => IdRegex.IsMatch(c) && StripDecoration(c).Length <= 16);
        if (idCell < 0)
        {
            return null;
        }
        var rest = cells.Where((_, i) => i != idCell).Where(c => c.Length > 0).ToList();
        if (rest.Count == 0)
        {
            return null;
        }
        if (rest.Count == 1)
        {
            return rest[0];
        }
        warnings.Add($"{id} — 표에 칸이 여러 개라 마지막 칸을 새 텍스트로 해석함");
        var last = rest[^1];
        var arrow = last.LastIndexOf('→');
        return arrow >= 0 ? last[(arrow + 1)..] : last;
    }

    // ── 평문 한 줄 ─────────────────────────────────────────
    // ID 앞의 기호가 무엇이든(`#`, `>`, `-`, `|`, 숫자 나열 등) 무시하고
    // ID 바로 뒤(백틱 하나는 건너뜀)에 오는 구분 기호를 찾는다. 값은 그 뒤의 글자이며,
    // → 가 있으면 마지막 → 뒤만 쓴다.
    static string? ExtractFromPlainLine(string line, Match idMatch)
    {
        var after = line[(idMatch.Index + idMatch.Length)..];
        if (after.StartsWith('`'))
        {
            after = after[1..];
        }
        var sep = SeparatorRegex.Match(after);
        if (!sep.Success)
        {
            return null;
        }
        var rest = after[sep.Length..];
        var arrow = rest.LastIndexOf('→');
        if (arrow >= 0)
        {
            rest = rest[(arrow + 1)..];
        }
        return rest;
    }

    static string Normalize(string value)
    {
        value = StripDecoration(value);

        // 모델이 값으로 적어 오는 빈 문단 표기는 빈 문자열로 받아들인다.
        if (EmptyMarkers.Any(m => value.Equals(m, StringComparison.OrdinalIgnoreCase)))
        {
            return "";
        }

        // This runs after the empty-marker check. A literal \n becomes the vertical tab that
        // EstimateLines splits on.
        return value
            .Replace("\\n", "\u000b")
            .Replace('\r', ' ');
    }

    static string StripDecoration(string s)
    {
        s = s.Trim();
        // 앞 장식 기호 — 모델이 인용(`>`)·제목(`#`)·목록(`-`, `*`) 속에 적어 오기도 하고,
        // 빈 문단을 `-` 하나로 나타내기도 한다. 감싸는 `…`·**…** 는 아래에서 벗긴다.
        s = Regex.Replace(s, @"^(?:[->#]+|\*(?!\*))+\s*", "").Trim();
        // The loop repeats because wrappers can nest. For example, **`x`** needs two passes.
        while (true)
        {
            if (s.Length >= 2 && s[0] == '`' && s[^1] == '`')
            {
                s = s[1..^1].Trim();
                continue;
            }
            if (s.Length >= 4 && s.StartsWith("**", StringComparison.Ordinal) && s.EndsWith("**", StringComparison.Ordinal))
            {
                s = s[2..^2].Trim();
                continue;
            }
            break;
        }
        return s;
    }
}
