/*
 * Lays out a schedule document as a timeline on one slide. Unit columns sit on the left: the
 * stage, an optional subsection, and in table style the item and term columns. One column per
 * month or quarter fills the rest of the width. Draw first builds a text grid with 1-based merges
 * and cell styles, then either passes it to the PowerPoint service as a native table or turns each
 * visible cell into a rectangle; both paths end in a TableLayout of row tops and column lefts.
 * Year and period headers, banding, grid lines, bars, milestones and labels are then placed from
 * that layout and the periods from Periods, collected in one overlay list, created in one call and
 * grouped.
 */
using ValdeVo.Agent.Cards;
using ValdeVo.Models;
using ValdeVo.Services;

namespace ValdeVo.Schedule;

/// <summary>
/// 일정표를 슬라이드에 그립니다. 표형은 구분·항목·기간 열을 네이티브 표로, 나머지는 칸마다
/// 도형으로 그리고, 기간 머리·눈금·막대·마일스톤은 떠 있는 도형으로 얹습니다. 얹은 도형은 묶어
/// 다음 편집에서 슬라이드의 다른 도형을 건드리지 않게 합니다.
/// </summary>
public sealed class ScheduleRenderer
{
    private const string MilestoneLabelFill = "#5B6B85"; // 마일스톤 행 이름 칸의 채움(슬레이트)
    /// <summary>
    /// Used when the options give no palette or an empty one; group g takes palette[g % count], so
    /// a seventh group reuses the first colour.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultPalette = new[]
    { "#0A3671", "#1F4E8C", "#2F6BB3", "#4A86C8", "#5B9BD5", "#7FA7D9" };

    /// <summary>
    /// Every table, shape and grouping call goes through this service against the same presentation
    /// path.
    /// </summary>
    private readonly IPptComService _ppt;
    private readonly string _presentationPath;

    public ScheduleRenderer(IPptComService ppt, string presentationPath)
    {
        _ppt = ppt;
        _presentationPath = presentationPath;
    }

    /// <summary>
    /// Two header rows come first, so body row a is gridData index a + 2 and 1-based row a + 3 in
    /// merges and styles. The result carries the group id, the table name (empty outside table
    /// style), body row and period counts, and how many overlay shapes were made.
    /// </summary>
    public ScheduleResult Draw(int slide, ScheduleDocument doc, ScheduleOptions? options = null)
    {
        options ??= new ScheduleOptions(ScheduleStyle.Table, null, null);
        // A document with milestones but no tasks is still drawn; rejecting the case with neither
        // keeps body.Count above zero for the row height division below.
        if (!doc.AllTasks.Any() && doc.MilestoneGroups.Count == 0)
            throw new ArgumentException("일정 항목이 없습니다.");
        var area = options.Area ?? ScheduleArea.Default;
        // An empty palette counts as none.
        var palette = options.Palette is { Count: > 0 } ? options.Palette : DefaultPalette;
        var periods = Periods(doc.First, doc.Last);
        // 도형 이름이 이전 그림과 겹치지 않도록 시각을 붙인다.
        var prefix = $"일정{DateTime.Now:HHmmss}";

        // 표 본문의 행: 구분별 항목 행들 뒤에 마일스톤 행.
        var body = new List<BodyRow>();
        // Rows follow group, then section, then task order, so each group's and each section's
        // rows are contiguous; the merges and separator lines below rely on that.
        for (var g = 0; g < doc.Groups.Count; g++)
            for (var s = 0; s < doc.Groups[g].Sections.Count; s++)
                foreach (var task in doc.Groups[g].Sections[s].Tasks)
                    body.Add(new BodyRow(RowKind.Task, g, s, task, null));
        // Milestone rows carry group -1 and section 0, so they never match a group index and all
        // compare equal to each other.
        foreach (var ms in doc.MilestoneGroups)
            body.Add(new BodyRow(RowKind.Milestones, -1, 0, null, ms));

        // ── 표 칸: 단계 열(부제가 있으면 단계·부제 두 열), 표형이면 항목·기간 열을 더한다.
        var style = options.Style;
        var inBar = style == ScheduleStyle.InBar;
        var tableStyle = style == ScheduleStyle.Table;
        // If any group has subsections, every group gets the two-column stage layout, and groups
        // without subsections span both columns.
        var nested = doc.Groups.Any(g => g.HasSubsections);
        var widths = new List<float>();
        // The stage unit is 10% of the area width in table style and 12% otherwise; a nested
        // layout splits it 56/44 between stage and subsection.
        var unitW = area.Width * (tableStyle ? 0.10f : 0.12f);
        int colGroup = 0, colSub = -1, colItem = -1, colTerm = -1;
        if (nested) { widths.Add(unitW * 0.56f); widths.Add(unitW * 0.44f); colSub = 1; }
        else widths.Add(unitW);
        if (tableStyle)
        {
            colItem = widths.Count; widths.Add(area.Width * 0.245f);
            colTerm = widths.Count; widths.Add(area.Width * 0.070f);
        }
        var cols = widths.Count;
        var unitTotal = widths.Sum();
        // The remaining width is shared equally by the periods. Example: 600pt wide, table style,
        // not nested gives 60 + 147 + 42 = 249pt of unit columns, leaving 351pt, so 18 monthly
        // periods get 19.5pt each.
        var periodW = (area.Width - unitTotal) / periods.Count;
        // 머리 두 행은 18pt 이하, 본문 행이 나머지 높이를 나눈다.
        var rowH = Math.Min(18f, area.Height / (body.Count + 2));
        // Example: 300pt high with 10 body rows gives 300 / 12 = 25, capped at 18. The headers
        // take 36pt, each body row gets 26.4pt, and the text size then clamps to 10.5pt.
        var bodyRowH = (area.Height - rowH * 2) / body.Count;
        // 본문 글자는 행 높이에 맞춰 7~10.5pt.
        var textPt = Math.Clamp(bodyRowH * 0.44f, 7f, 10.5f);

        // The grid holds every row, both header rows included, as 0-based arrays, while merges and
        // styles use 1-based row and column numbers.
        var gridData = Enumerable.Range(0, body.Count + 2)
            .Select(_ => Enumerable.Repeat("", cols).ToArray()).ToList();
        var merges = new List<TableMerge>();
        var cellStyles = new List<TableCellStyle>();
        // The stage header also spans the subsection column when nested.
        var groupHeader = nested ? colSub : colGroup;
        gridData[0][colGroup] = "단계"; merges.Add(new TableMerge(1, colGroup + 1, 2, groupHeader + 1));
        if (tableStyle)
        {
            gridData[0][colItem] = "세부 추진 항목"; merges.Add(new TableMerge(1, colItem + 1, 2, colItem + 1));
            gridData[0][colTerm] = "기간"; merges.Add(new TableMerge(1, colTerm + 1, 2, colTerm + 1));
        }
        for (var a = 0; a < body.Count; a++)
        {
            var row = body[a];
            var r = a + 3;
            // Task rows only fill the item and term text here; their stage and subsection cells
            // are written per group below.
            if (row.Kind == RowKind.Task)
            {
                if (tableStyle)
                {
                    gridData[a + 2][colItem] = row.Task!.Name;
                    // The term shows month.day without the year, for example 3.5~4.20.
                    gridData[a + 2][colTerm] = $"{row.Task.Start:M.d}~{row.Task.End:M.d}";
                }
                continue;
            }
            {
                var ms = row.Milestones!;
                gridData[a + 2][colGroup] = ms.Label;
                // A milestone label also spans the subsection column, since milestone rows have no
                // sections.
                if (nested) merges.Add(new TableMerge(r, colGroup + 1, r, colSub + 1));
                cellStyles.Add(new TableCellStyle(r, colGroup + 1, MilestoneLabelFill, "#FFFFFF", true));
                // In table style the term column shows how many milestones the row holds.
                if (tableStyle) { gridData[a + 2][colItem] = ms.Name; gridData[a + 2][colTerm] = $"{ms.Milestones.Count}회"; }
            }
        }

        // 구분 칸: 구분의 항목 행들을 세로로 병합하고 구분 색으로 채운다. 부제는 한 열 더 둔다.
        for (var g = 0; g < doc.Groups.Count; g++)
        {
            // Because the group's rows are contiguous, first..last covers exactly its tasks.
            var first = body.FindIndex(x => x.Kind == RowKind.Task && x.Group == g);
            var last = body.FindLastIndex(x => x.Kind == RowKind.Task && x.Group == g);
            var group = doc.Groups[g];
            var fill = palette[g % palette.Count];
            var groupText = $"{group.Number}. {group.Name}";
            // The usable width is the stage column, plus the subsection column when this group
            // spans it, minus 8pt of padding.
            var cellW = widths[colGroup] + (!group.HasSubsections && nested ? widths[colSub] : 0) - 8f;
            // 칸에 넘치는 이름은 줄을 고르게 나눈다.
            if (Estimate(groupText, textPt) > cellW)
                groupText = CardFillPrompts.BalancedBreak(groupText) ?? groupText;
            // Text goes only into the top-left cell of the merged block.
            gridData[first + 2][colGroup] = groupText;
            // The merge spans the group's rows, and also the subsection column when the layout is
            // nested but this group has no subsections.
            merges.Add(new TableMerge(first + 3, colGroup + 1, last + 3,
                group.HasSubsections || !nested ? colGroup + 1 : colSub + 1));
            cellStyles.Add(new TableCellStyle(first + 3, colGroup + 1, fill, "#FFFFFF", true));
            if (!group.HasSubsections) continue;
            for (var s = 0; s < group.Sections.Count; s++)
            {
                var f = body.FindIndex(x => x.Kind == RowKind.Task && x.Group == g && x.Section == s);
                var l = body.FindLastIndex(x => x.Kind == RowKind.Task && x.Group == g && x.Section == s);
                gridData[f + 2][colSub] = group.Sections[s].Name;
                merges.Add(new TableMerge(f + 3, colSub + 1, l + 3, colSub + 1));
                // Subsection cells use the group colour lightened 35% toward white and text 0.5pt
                // smaller than the body text.
                cellStyles.Add(new TableCellStyle(f + 3, colSub + 1, Lighten(fill, 0.35f), "#FFFFFF",
                    true, TextAlign.Center, textPt - 0.5f));
            }
        }

        // Default alignment per column for non-header cells without a style of their own; an index
        // of -1 matches no column.
        var aligns = Enumerable.Range(0, cols).Select(c => c == colGroup ? TextAlign.Left
            : c == colSub ? TextAlign.Center
            : c == colItem ? TextAlign.Left : TextAlign.Center).ToList();

        // 표형은 네이티브 표로, 나머지는 칸마다 사각형 도형으로 그린다.
        var rowHeights = new List<float> { rowH, rowH }.Concat(Enumerable.Repeat(bodyRowH, body.Count)).ToList();
        var overlay = new List<TextShapeRequest>();
        TableLayout outerTable;
        if (tableStyle)
        {
            // The native table has one header row: the blank second header row is dropped, and
            // that row is requested at rowH * 2.
            var gridTexts = gridData.Where((_, i) => i != 1).ToList();
            // Merges below the header move up one row, while header merges collapse to row 1 and
            // are dropped if that leaves a single cell. For example, the 단계 merge (1,1)-(2,1)
            // becomes (1,1)-(1,1) when not nested.
            var tableMerges = merges.Select(m => m.Row2 > 2 ? m with { Row = m.Row - 1, Row2 = m.Row2 - 1 }
                                                            : m with { Row = 1, Row2 = 1 }).Where(m => m.Row2 > m.Row || m.Column2 > m.Column).ToList();
            // Styles on the dropped row are removed, and later rows shift up to match.
            var tableCellStyles = cellStyles.Where(x => x.Row != 2).Select(x => x.Row > 2 ? x with { Row = x.Row - 1 } : x).ToList();
            // The service returns the table's actual layout, which later shapes use instead of the
            // requested sizes.
            var made = _ppt.AddTable(_presentationPath, slide, new TableRequest(
                area.Left, area.Top, unitTotal, gridTexts,
                widths, 20f, textPt, options.FontName,
                1, options.HeaderFill, "#FFFFFF",
                options.TextColor, null, options.BandFill, null,
                0.5f, aligns, tableMerges,
                tableCellStyles, new[] { rowH * 2 }.Concat(Enumerable.Repeat(bodyRowH, body.Count)).ToArray(),
                4f, prefix + "_표"));
            // 표의 머리 한 행을 연·기간 두 행으로 나눠 본다.
            var headerRowHeight = made.RowHeights[0] / 2;
            // Splitting the first row in half restores the two-header-row indexing, so RowTops[a +
            // 2] is body row a in both styles.
            outerTable = made with
            {
                RowTops = new[] { made.RowTops[0], made.RowTops[0] + headerRowHeight }.Concat(made.RowTops.Skip(1)).ToArray(),
                RowHeights = new[] { headerRowHeight, headerRowHeight }.Concat(made.RowHeights.Skip(1)).ToArray()
            };
        }
        else
        {
            // Cumulative sums give each row's top and each column's left edge.
            var overlayRowTops = rowHeights.Select((h, i) => area.Top + rowHeights.Take(i).Sum()).ToList();
            var overlayColLefts = widths.Select((w, i) => area.Left + widths.Take(i).Sum()).ToList();
            outerTable = new TableLayout("", overlayRowTops, rowHeights, overlayColLefts, widths);
            // Every cell covered by a merge except its top-left one is collected, because the
            // top-left shape is sized over the whole block.
            var mergedCells = new HashSet<(int, int)>();
            foreach (var m in merges)
                for (var rr = m.Row; rr <= m.Row2; rr++)
                    for (var cc = m.Column; cc <= m.Column2; cc++)
                        if (rr != m.Row || cc != m.Column) mergedCells.Add((rr, cc));
            for (var r = 1; r <= gridData.Count; r++)
            {
                for (var c = 1; c <= cols; c++)
                {
                    if (mergedCells.Contains((r, c))) continue;
                    // A cell without a merge is treated as a 1×1 merge, so width and height come
                    // from the same formula.
                    var m = merges.FirstOrDefault(m => m.Row == r && m.Column == c) ?? new TableMerge(r, c, r, c);
                    // If several styles target a cell, the last one added wins.
                    var cs = cellStyles.LastOrDefault(x => x.Row == r && x.Column == c);
                    var isHeader = r <= 2;
                    var fill = cs?.Fill ?? (isHeader ? options.HeaderFill : null);
                    var text = gridData[r - 1][c - 1];
                    // Empty cells without fill get no shape; lines and banding are drawn later.
                    if (fill == null && text.Length == 0) continue;
                    var x = overlayColLefts[c - 1];
                    var y = overlayRowTops[r - 1];
                    // The width runs from this cell's left edge to the right edge of the merge's
                    // last column, and the height likewise down to its last row.
                    var w = overlayColLefts[m.Column2 - 1] + widths[m.Column2 - 1] - x;
                    var h = overlayRowTops[m.Row2 - 1] + rowHeights[m.Row2 - 1] - y;
                    overlay.Add(new TextShapeRequest(text,
                        x, y, w, h, $"{prefix}_단계{r}_{c}", TextShapeKind.Rectangle, fill,
                        options.FontName, cs?.FontSize ?? textPt,
                        cs?.Bold ?? isHeader,
                        cs?.FontColor ?? (isHeader ? "#FFFFFF" : options.TextColor), false,
                        null, 4f, cs?.Align ?? (isHeader ? TextAlign.Center : aligns[c - 1]), null,
                        0.75f));
                }
            }
        }

        // tableLeft is the left of the whole grid; gridLeft and gridRight bound the period area to
        // the right of the last unit column.
        var tableLeft = outerTable.ColumnLefts[0];
        var gridTop = outerTable.RowTops[0];
        var gridBottom = outerTable.RowTops[^1] + outerTable.RowHeights[^1];
        var gridLeft = outerTable.ColumnLefts[^1] + outerTable.ColumnWidths[^1];
        var gridRight = gridLeft + periodW * periods.Count;

        // ── 기간 머리(연·기간), 홀수 행 띠, 눈금선, 바깥 테두리.
        int n = 0;
        // Each call yields a new shape name under the prefix.
        string Key() => $"{prefix}_{++n}";
        // Lines are thin filled rectangles centred on the coordinate: Line runs horizontally over
        // x1..x2 at y, and VLine vertically at x over y1..y2, each w points thick.
        void Line(float x1, float x2, float y, string color, float w = 0.5f) =>
            overlay.Add(new TextShapeRequest("", x1, y - w / 2f, x2 - x1, w, Key(),
                TextShapeKind.Rectangle, color, "", 10f, false, "#000000", false, null, 8f, TextAlign.Left, null, 0.75f));
        void VLine(float x, float y1, float y2, string color, float w = 0.5f) =>
            overlay.Add(new TextShapeRequest("", x - w / 2f, y1, w, y2 - y1, Key(),
                TextShapeKind.Rectangle, color, "", 10f, false, "#000000", false, null, 8f, TextAlign.Left, null, 0.75f));

        // Consecutive periods of the same year share one year cell, and i advances by the run
        // length. Example: monthly Nov 2024 to Feb 2025 gives 2024 over two cells and 2025 over
        // two.
        for (var i = 0; i < periods.Count;)
        {
            var span = 0;
            while (i + span < periods.Count && periods[i + span].Year == periods[i].Year) span++;
            overlay.Add(new TextShapeRequest(periods[i].Year.ToString(),
                PeriodX(i), outerTable.RowTops[0], span * periodW, outerTable.RowHeights[0], Key(),
                TextShapeKind.Rectangle, options.HeaderFill, options.FontName, textPt,
                true, "#FFFFFF", false, null, 1f, TextAlign.Center, null, 0.75f));
            i += span;
        }
        // The second header row gets one label per period, such as 3월 or 2Q.
        for (var i = 0; i < periods.Count; i++)
            overlay.Add(new TextShapeRequest(periods[i].Label,
                PeriodX(i), outerTable.RowTops[1], periodW, outerTable.RowHeights[1], Key(),
                TextShapeKind.Rectangle, options.SubHeaderFill, options.FontName, textPt,
                true, options.TextColor, false, null, 1f, TextAlign.Center, null, 0.75f));
        // Every second body row (a = 1, 3, …) gets a band across the period area only.
        for (var a = 0; a < body.Count; a++)
            if (a % 2 == 1)
                overlay.Add(new TextShapeRequest("",
                    gridLeft, outerTable.RowTops[a + 2], gridRight - gridLeft, outerTable.RowHeights[a + 2], Key(),
                    TextShapeKind.Rectangle, options.BandFill, "", 10f,
                    false, "#000000", false, null, 8f, TextAlign.Left, null, 0.75f));

        // Lines inside a group start at the item column in table style, so they don't cross the
        // merged stage cells; otherwise they start at the period area.
        var cellLeft = tableStyle ? outerTable.ColumnLefts[colItem] : gridLeft;
        if (tableStyle)
            VLine(outerTable.ColumnLefts[colTerm], gridTop, gridBottom, options.GridColor, 0.5f);
        VLine(gridLeft, gridTop, gridBottom, options.GridColor, 0.5f);
        // 연이 바뀌는 곳은 진한 선으로 머리 위까지 올린다.
        for (var i = 1; i < periods.Count; i++)
        {
            var newYear = periods[i].Year != periods[i - 1].Year;
            // Year boundaries run from the top of the year row and are darker and thicker; other
            // boundaries start at the period row, below the merged year cells.
            VLine(PeriodX(i), newYear ? gridTop : outerTable.RowTops[1], gridBottom,
                newYear ? "#8EA3C4" : options.GridColor, newYear ? 0.75f : 0.5f);
        }
        // In groups with subsections, a white line marks the stage/subsection boundary across the
        // group's rows.
        if (nested)
            for (var g = 0; g < doc.Groups.Count; g++)
                if (doc.Groups[g].HasSubsections)
                {
                    var f = body.FindIndex(x => x.Kind == RowKind.Task && x.Group == g);
                    var l = body.FindLastIndex(x => x.Kind == RowKind.Task && x.Group == g);
                    VLine(outerTable.ColumnLefts[colSub], outerTable.RowTops[f + 2],
                        outerTable.RowTops[l + 2] + outerTable.RowHeights[l + 2], "#FFFFFF", 0.5f);
                }
        // Each line sits at the top of body row a. A group or kind change gets a full-width strong
        // line, a subsection change starts at the subsection column, and other rows start at
        // cellLeft. Consecutive milestone rows fall into the last case, since they share group,
        // kind and section.
        for (var a = 1; a < body.Count; a++)
        {
            BodyRow prev = body[a - 1], cur = body[a];
            var y = outerTable.RowTops[a + 2];
            if (prev.Group != cur.Group || prev.Kind != cur.Kind)
                Line(tableLeft, gridRight, y, "#9DB0CF", 0.75f);
            else if (nested && prev.Section != cur.Section)
                Line(outerTable.ColumnLefts[colSub], gridRight, y, options.GridColor, 0.5f);
            else
                Line(cellLeft, gridRight, y, options.GridColor, 0.5f);
        }
        // 바깥 테두리.
        overlay.Add(new TextShapeRequest("", tableLeft, gridTop,
            gridRight - tableLeft, gridBottom - gridTop, Key(),
            TextShapeKind.Rectangle, null, "", 10f, false, "#000000", false, null,
            8f, TextAlign.Left, "#9DB0CF", 0.75f));

        // ── 행 내용: 막대는 기간 비율 위치, 마일스톤은 그날짜 위치에 놓는다.
        for (var a = 0; a < body.Count; a++)
        {
            var row = body[a];
            var rowTop = outerTable.RowTops[a + 2];
            var height = outerTable.RowHeights[a + 2];
            var rowMid = rowTop + height / 2;
            if (row.Kind == RowKind.Task)
            {
                var task = row.Task!;
                var start = DateX(task.Start);
                // The end date is inclusive, so the bar runs to the following day's position, and
                // bars are at least 3pt wide. Example: a task ending 3.31 with monthly periods
                // ends at the right edge of March.
                var end = Math.Max(DateX(task.End.AddDays(1)), start + 3);
                // The bar takes its group's colour, cycling through the palette.
                var fill = palette[row.Group % palette.Count];
                if (inBar)
                {
                    // 막대 안 이름: 들어갈 때까지 0.5pt씩 줄이되 6.5pt 아래로는 줄이지 않는다.
                    var barHeight = Math.Min(height * 0.78f, 16f);
                    var barW = end - start;
                    // The width test pads the estimate by 10% plus 8pt.
                    bool Fits(float pt) => Estimate(task.Name, pt) * 1.1f + 8 <= barW;
                    var fitPt = textPt;
                    // Starts at textPt and steps down 0.5pt, stopping at 6.5pt at the latest; the
                    // check after the loop decides.
                    for (; fitPt > 6.5f && !Fits(fitPt); fitPt -= 0.5f) { }
                    if (Fits(fitPt))
                    {
                        overlay.Add(new TextShapeRequest(task.Name,
                            start, rowMid - barHeight / 2, barW, barHeight, Key(),
                            TextShapeKind.RoundedRectangle, fill, options.FontName, fitPt,
                            false, "#FFFFFF", false, null, 3f, TextAlign.Center, null, 0.75f));
                        // The name is inside the bar, so the outside label is skipped.
                        continue;
                    }
                    // 들어가지 않으면 빈 막대를 두고 이름은 밖에 쓴다.
                    overlay.Add(new TextShapeRequest("",
                        start, rowMid - barHeight / 2, barW, barHeight, Key(),
                        TextShapeKind.RoundedRectangle, fill, "", 10f,
                        false, "#000000", false, null, 8f, TextAlign.Left, null, 0.75f));
                }
                else
                {
                    // Gantt bars are at most 8pt high (9pt in table style) and never more than 45%
                    // of the row.
                    var barH = Math.Min(tableStyle ? 9f : 8f, height * 0.45f);
                    overlay.Add(new TextShapeRequest("",
                        start, rowMid - barH / 2, end - start, barH, Key(),
                        TextShapeKind.RoundedRectangle, fill, "", 10f,
                        false, "#000000", false, null, 8f, TextAlign.Left, null, 0.75f));
                }
                // Reached by Gantt bars and by in-bar bars whose names did not fit.
                if (!tableStyle)
                {
                    // 막대 밖 이름표 — 오른쪽에 자리가 없으면 왼쪽. 표형은 표에 열로 있다.
                    var nameW = Estimate(task.Name, textPt) + 4;
                    // The label goes right if it fits before gridRight, or if the left side would
                    // cross gridLeft anyway.
                    var onRight = end + 3 + nameW <= gridRight || start - 3 - nameW < gridLeft;
                    overlay.Add(new TextShapeRequest(task.Name,
                        onRight ? end + 3 : start - 3 - nameW, rowTop, nameW, height, Key(),
                        TextShapeKind.Rectangle, null, options.FontName, textPt,
                        false, options.TextColor, true, onRight ? null : start - 3,
                        0f, onRight ? TextAlign.Left : TextAlign.Right, null, 0.75f));
                }
            }
            else
            {
                // Markers are at most 10pt and never more than 60% of the row height.
                var markSize = Math.Min(10f, height * 0.6f);
                foreach (var ms in row.Milestones!.Milestones)
                {
                    var x = DateX(ms.Date);
                    // 마름모 표식 옆에 이름을 얹는다.
                    overlay.Add(new TextShapeRequest("",
                        x - markSize / 2, rowMid - markSize / 2, markSize, markSize, Key(),
                        TextShapeKind.Diamond, options.Accent, "", 10f,
                        false, "#000000", false, null, 8f, TextAlign.Left, null, 0.75f));
                    var labelW = Estimate(ms.Name, textPt) + 2;
                    // The label goes left only when the right side would pass gridRight.
                    var onRight = x + markSize / 2 + 2 + labelW <= gridRight;
                    overlay.Add(new TextShapeRequest(ms.Name,
                        onRight ? x + markSize / 2 + 2 : x - markSize / 2 - 2 - labelW, rowTop,
                        labelW, height, Key(),
                        TextShapeKind.Rectangle, null, options.FontName, textPt,
                        true, options.Accent,
                        true, onRight ? null : x - markSize / 2 - 2,
                        0f, onRight ? TextAlign.Left : TextAlign.Right, null, 0.75f));
                }
            }
        }

        // ── 얹은 도형을 한 번에 만들고 하나로 묶는다.
        var ids = _ppt.AddTextShapes(_presentationPath, slide, overlay);
        // Grouping needs at least two shapes; with one, its id serves as the group id, and with
        // none, an empty string.
        var groupId = ids.Count < 2 ? ids.FirstOrDefault() ?? ""
            : _ppt.GroupShapes(_presentationPath, slide, ids, prefix + "_막대");
        var lastPeriod = periods[^1];
        // The unit is read from the first label, since quarterly labels end in Q.
        var periodUnit = periods[0].Label.EndsWith('Q') ? "분기" : "월";
        // Period ends are exclusive, so one day earlier gives the last month covered.
        var message = $"일정표({(tableStyle ? "표형" : inBar ? "막대 안 이름형" : "간트형")}): 구분 {doc.Groups.Count}개·항목 {doc.AllTasks.Count()}개·마일스톤 {doc.MilestoneGroups.Sum(m => m.Milestones.Count)}개, {periods[0].Start:yyyy-MM}~{lastPeriod.End.AddDays(-1):yyyy-MM}({periodUnit} {periods.Count}칸). {(tableStyle ? $"표 '{outerTable.Name}', " : "")}도형 {ids.Count}개, 그룹 '{groupId}'";
        return new ScheduleResult(groupId, outerTable.Name, body.Count, periods.Count, ids.Count, message);

        // 기간 칸의 왼쪽 가장자리.
        float PeriodX(int i) => gridLeft + i * periodW;
        // 날짜가 든 기간 칸 안의 비율 위치. 마지막 칸 뒤의 날짜는 마지막 칸 끝에 붙인다.
        float DateX(DateTime date)
        {
            for (var i = 0; i < periods.Count; i++)
            {
                // Takes the first period ending after the date, or else the last period, and
                // clamps the fraction within it. Dates before the first period land at its left
                // edge, and dates after the last at its right edge. Example: Mar 16 in a 31-day
                // March is 15/31 ≈ 0.48 of the way across.
                if (date < periods[i].End || i >= periods.Count - 1)
                {
                    var frac = (date - periods[i].Start).TotalDays / (periods[i].End - periods[i].Start).TotalDays;
                    return PeriodX(i) + (float)Math.Clamp(frac, 0, 1) * periodW;
                }
            }
            // Only reached when there are no periods.
            return gridRight;
        }
    }

    /// <summary>
    /// 기간을 나눈다 — 18개월 이하이면 월별, 넘으면 분기별로 합친다.
    /// </summary>
    public static IReadOnlyList<Period> Periods(DateTime first, DateTime last)
    {
        var start = new DateTime(first.Year, first.Month, 1);
        // The count includes both end months, counted from the first day of first's month.
        // Example: 2024-01-10 to 2025-06-05 gives 12 + 5 + 1 = 18, which stays monthly; one month
        // more switches to quarters.
        var monthCount = (last.Year - start.Year) * 12 + last.Month - start.Month + 1;
        var result = new List<Period>();
        if (monthCount <= 18)
        {
            for (var i = 0; i < monthCount; i++)
            {
                var month = start.AddMonths(i);
                // Each period ends at the first day of the next month.
                result.Add(new Period($"{month.Month}월", month.Year, month, month.AddMonths(1)));
            }
            return result;
        }
        // Quarters start at the one containing first's month, so February rounds down to January
        // as 1Q, and continue while the quarter start is not after last.
        for (var quarter = new DateTime(start.Year, (start.Month - 1) / 3 * 3 + 1, 1); quarter <= last; quarter = quarter.AddMonths(3))
            result.Add(new Period($"{(quarter.Month - 1) / 3 + 1}Q", quarter.Year, quarter, quarter.AddMonths(3)));
        return result;
    }

    /// <summary>라벨 글자 폭 추정(pt) — 가장 긴 줄의 폭.</summary>
    public static float Estimate(string text, float size)
    {
        // Only the widest line counts. Example: "2Q" at 10pt estimates to 6 + 6 = 12pt.
        return text.Split('\v', '\n').Max(line => line.Sum(c =>
            c >= 0x1000 ? size * 0.95f : c == ' ' ? size * 0.3f : char.IsUpper(c) || char.IsDigit(c) ? size * 0.6f : size * 0.5f));
    }

    /// <summary>색을 흰색 쪽으로 섞는다.</summary>
    public static string Lighten(string hex, float amount)
    {
        // Each channel moves the given fraction toward 255. Example: #0A3671 at 0.35 gives
        // channels 96, 124 and 163, that is #607CA3.
        int Mix(int c) => (int)Math.Round(c + (255 - c) * amount);
        var value = Convert.ToInt32(hex.TrimStart('#'), 16);
        return $"#{Mix((value >> 16) & 0xFF):X2}{Mix((value >> 8) & 0xFF):X2}{Mix(value & 0xFF):X2}";
    }

    /// <summary>
    /// Start is inclusive and End exclusive: the first day of the following month or quarter.
    /// </summary>
    public record Period(string Label, int Year, DateTime Start, DateTime End);
    private enum RowKind { Task, Milestones }
    /// <summary>
    /// Task rows set Task with indexes into doc.Groups and its Sections; milestone rows set
    /// Milestones with group -1 and section 0.
    /// </summary>
    private sealed record BodyRow(RowKind Kind, int Group, int Section, ScheduleTask? Task, MilestoneGroup? Milestones);
}
