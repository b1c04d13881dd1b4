using System.Text.RegularExpressions;

namespace ValdeVo.Models;

public sealed record ShapeAddress(
    string Raw,
    IReadOnlyList<string> GroupPath,
    string Name,
    int Occurrence,
    int? Row = null, int? Col = null, int? Id = null)
{
    /// <summary>
    /// Lazy name with required whitespace before the bracket: "Table 1 [R2C3]" gives name "Table
    /// 1", row 2, column 3.
    /// </summary>
    private static readonly Regex CellSuffix = new(@"^(.+?)\s+\[R(\d+)C(\d+)\]$");
    /// <summary>
    /// Greedy name takes the last '#': "a#b#2" gives name "a#b", occurrence 2.
    /// </summary>
    private static readonly Regex OccurrenceSuffix = new(@"^(.+)#(\d+)$");
    private static readonly Regex IdForm = new(@"^@(\d+)$");

    public static ShapeAddress Parse(string address)
    {
        var raw = address.Trim();
        int? row = null, col = null;
        var cell = CellSuffix.Match(raw);
        if (cell.Success)
        {
            raw = cell.Groups[1].Value;
            row = int.Parse(cell.Groups[2].Value);
            col = int.Parse(cell.Groups[3].Value);
        }

        // Stable-id address: "@1234" carries the shape id instead of a path and name.
        var idM = IdForm.Match(raw.Trim());
        if (idM.Success)
            return new ShapeAddress(address, Array.Empty<string>(), "", 1, row, col, int.Parse(idM.Groups[1].Value));

        var parts = raw.Split('/');
        var last = parts[^1];
        var occ = 1;
        var m = OccurrenceSuffix.Match(last);
        // "#0" is not an occurrence, so "Box#0" stays a literal name with occurrence 1.
        if (m.Success && int.Parse(m.Groups[2].Value) >= 1)
        {
            last = m.Groups[1].Value;
            occ = int.Parse(m.Groups[2].Value);
        }

        // Example: "G1/G2/Box#2" gives path [G1, G2], name Box, occurrence 2.
        return new ShapeAddress(address, parts[..^1], last, occ, row, col, null);
    }

    public bool IsTableCell => Row != null && Col != null;

    /// <summary>Pick the candidate this address denotes: first a candidate whose name equals the raw
    /// address (without the [RrCc] suffix for a table cell); else by group path + name + occurrence #.</summary>
    public int Select(IReadOnlyList<(IReadOnlyList<string> Path, string Name)> candidates)
    {
        var bare = IsTableCell ? CellSuffix.Match(Raw.Trim()).Groups[1].Value : Raw.Trim();
        // An exact whole-address match wins first, so a shape literally named "a/b" or "Box#2" is
        // found before the parsed form is used.
        for (var k = 0; k < candidates.Count; k++)
            if (candidates[k].Name == bare) return k;
        var seen = 0;
        for (var k = 0; k < candidates.Count; k++)
        {
            var c = candidates[k];
            if (c.Name != Name || !EndsWith(c.Path, GroupPath)) continue;
            // Occurrence is 1-based and counts only candidates matching both name and path suffix.
            if (++seen == Occurrence) return k;
        }
        return -1;
    }

    /// <summary>Stable form: the bare name when it's unique, else "@id"; the bare name when no id is known.</summary>
    public static string FormatStable(string name, int sameNameCount, int id) =>
        sameNameCount <= 1 ? name
        : id > 0 ? $"@{id}"
        : name;

    /// <summary>List echo's path string: the bare name when it's unique at the shape's path level,
    /// else "Name#occ".</summary>
    public static string Format(string name, int occurrence, int sameNameCount) =>
        sameNameCount <= 1 ? name : $"{name}#{occurrence}";

    /// <summary>
    /// True when suffix equals the trailing segments of path. An empty suffix matches any path.
    /// </summary>
    private static bool EndsWith(IReadOnlyList<string> path, IReadOnlyList<string> suffix)
    {
        if (suffix.Count > path.Count) return false;
        for (var k = 1; k <= suffix.Count; k++)
            if (path[^k] != suffix[^k]) return false;
        return true;
    }
}
