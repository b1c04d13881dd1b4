/*
 * Turns Markdown text into a ScheduleDocument by walking it line by line. Headings switch the
 * parser between a current task group and a current milestone group, and later table rows are
 * added to whichever one is active. Row cells are turned into dates by TryParseDate, which expands
 * month-level tokens to concrete days. Groups that end up with no rows are dropped before the
 * document is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValdeVo.Schedule;

/// <summary>
/// Parses the Markdown <see cref="ScheduleDocument"/> format: <c>#</c> title,
/// <c>## N. Group</c> task sections, an optional <c>### Section</c> subheading,
/// and <c>## Label: Name</c> milestone sections. Pure — no UI, no rendering.
/// </summary>
public static class ScheduleMarkdown
{
    /// <summary>Parses Markdown source into a <see cref="ScheduleDocument"/>.</summary>
    public static ScheduleDocument Parse(string markdown)
    {
        // A later "# " line overwrites an earlier title; with no title line the title stays empty.
        string title = "";
        var allGroups = new List<(
            string Label,
            string Name,
            List<(string Name, List<ScheduleTask> Tasks)> Sections)>();
        var allMilestones =
            new List<(string Label, string Name, List<ScheduleMilestone> Milestones)>();
        (string Label, string Name, List<(string Name, List<ScheduleTask> Tasks)> Sections)?
            cur = null;
        (string Label, string Name, List<ScheduleMilestone> Milestones)? curMil = null;
        string section = "";

        // Trimming each line removes a trailing '\r' from CRLF input along with indentation.
        foreach (string raw in markdown.Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith("# "))
                title = line[2..].Trim();
            else if (Regex.Match(line, @"^##\s+(\d+)[.)]\s*(.+)$") is { Success: true } nm)
            {
                // The tuple is a copy, but its section list is shared with the entry in allGroups,
                // so rows added through cur still reach the result.
                cur = (nm.Groups[1].Value, nm.Groups[2].Value.Trim(),
                       new List<(string, List<ScheduleTask>)>());
                allGroups.Add(cur.Value);
                curMil = null;
                // A new task group starts in the unnamed section "" until a ### heading appears.
                section = "";
            }
            else if (line.StartsWith("## "))
            {
                // "## Milestones: Phase 1" gives label "Milestones" and name "Phase 1"; without a
                // colon, both are the whole heading text.
                string rest = line[3..].Trim();
                string[] parts = rest.Split(':', 2);
                curMil = parts.Length == 2
                    ? (parts[0].Trim(), parts[1].Trim(), new List<ScheduleMilestone>())
                    : (rest, rest, new List<ScheduleMilestone>());
                allMilestones.Add(curMil.Value);
                cur = null;
            }
            else if (Regex.Match(line, @"^###\s+(?:[\d-]+[.)]\s*)?(.+)$") is { Success: true } sm)
            {
                // An optional numbering prefix such as "2-1." or "3)" is removed, so "### 2-1.
                // Design" becomes section "Design".
                section = sm.Groups[1].Value.Trim();
            }
            else if (line.StartsWith('|'))
            {
                // Alignment rows such as "|---|:--:|" carry no data.
                if (Regex.IsMatch(line, @"^\|[\s:|-]+\|?$"))
                    continue;
                var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                // Header rows fail the date checks and fall through silently, as does any row
                // whose dates do not parse.
                if (cur is (_, _, var sections) &&
                    cells.Length >= 3 &&
                    TryParseDate(cells[1], false, out DateTime start) &&
                    TryParseDate(cells[2], true, out DateTime end))
                {
                    // If no section matches, FirstOrDefault returns a default tuple whose Tasks is
                    // null, which signals that a new section must be created.
                    var existing = sections.FirstOrDefault(x => x.Name == section);
                    if (existing.Tasks is null)
                    {
                        existing = (section, new List<ScheduleTask>());
                        sections.Add(existing);
                    }
                    existing.Tasks.Add(new ScheduleTask(cells[0], start, end, cells[1], cells[2]));
                }
                else if (curMil is (_, _, var milestones) &&
                         cells.Length >= 2 &&
                         TryParseDate(cells[1], false, out DateTime milestone, true))
                {
                    milestones.Add(new ScheduleMilestone(cells[0], milestone, cells[1]));
                }
            }
        }

        // Task groups with no sections are left out, so a heading with no valid rows disappears
        // from the document.
        var groups = allGroups
            .Where(x => x.Sections.Count > 0)
            .Select(x => new ScheduleGroup(
                x.Label,
                x.Name,
                x.Sections.Select(s => new ScheduleSection(s.Name, s.Tasks)).ToList()))
            .ToList();
        var milestoneGroups = allMilestones
            .Where(x => x.Milestones.Count > 0)
            .Select(x => new MilestoneGroup(x.Label, x.Name, x.Milestones))
            .ToList();
        return new ScheduleDocument(title, groups, milestoneGroups);
    }

    /// <summary>
    /// Parses a date token: a full <c>yyyy-MM-dd</c> date, or a year and month with an
    /// optional Korean month-part label (<c>상순</c>/<c>초</c>, <c>중순</c>/<c>중</c>,
    /// <c>하순</c>/<c>말</c>). Starts, ends and milestones map to different days.
    /// </summary>
    public static bool TryParseDate(string text, bool end, out DateTime date, bool milestone = false)
    {
        // The exact form is tried first; the month form is the fallback.
        date = default;
        text = text.Trim();
        Match exact = Regex.Match(text, @"^(\d{4})[-./](\d{1,2})[-./](\d{1,2})\.?$");
        if (exact is { Success: true })
            return TryDay(exact, int.Parse(exact.Groups[3].Value), out date);
        Match m = Regex.Match(text, @"^(\d{4})[-./](\d{1,2})\.?\s*(상순|초|중순|중|하순|말)?$");
        if (!m.Success) return false;
        int y = int.Parse(m.Groups[1].Value), mo = int.Parse(m.Groups[2].Value);
        if (mo < 1 || mo > 12) return false;
        // The month is checked first because DaysInMonth needs it to be in range.
        int last = DateTime.DaysInMonth(y, mo);
        // For "2024-02 말", a start resolves to the 21st, an end to the 29th (the leap-year last
        // day), and a milestone to the 25th. With no label, the result is the 1st, the last day,
        // or the 15th.
        int day = m.Groups[3].Value switch
        {
            "상순" or "초" => milestone ? 5 : (end ? 10 : 1),
            "중순" or "중" => milestone ? 15 : (end ? 20 : 11),
            "하순" or "말" => milestone ? 25 : (end ? last : 21),
            _ => milestone ? 15 : (end ? last : 1),
        };
        date = new DateTime(y, mo, day);
        return true;
    }

    /// <summary>
    /// Rebuilds the date with zero padding, so "2024.3.5" becomes "2024-03-05", then parses it with
    /// the invariant culture.
    /// </summary>
    internal static bool TryDay(
        Match match,
        int day,
        out DateTime value) =>
        DateTime.TryParseExact(
            $"{match.Groups[1].Value}-{int.Parse(match.Groups[2].Value):00}-{day:00}",
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out value);
}
