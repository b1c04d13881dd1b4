/*
 * Immutable records describe a table: its position and width, its cell text as nested string
 * lists, and its styling, with per-cell styles in a second record.
 */
using System.Collections.Generic;

namespace ValdeVo.Models
{
    /// <summary>
    /// Colour members take hex strings such as #FFFFFF, while the optional lists, BodyFill,
    /// BandFill and Name default to null.
    /// </summary>
    public record TableRequest(
        float Left, float Top, float Width,
        IReadOnlyList<IReadOnlyList<string>> Cells,
        IReadOnlyList<float> ColumnWidths = null,
        float RowHeight = 20, float FontSize = 10, string FontName = "",
        int HeaderRows = 1,
        string HeaderFill = "#1F3864", string HeaderFontColor = "#FFFFFF",
        string FontColor = "#000000",
        string BodyFill = null, string BandFill = null,
        string BorderColor = "#BFBFBF", float BorderWidth = 0.5f,
        IReadOnlyList<TextAlign> ColumnAligns = null,
        IReadOnlyList<TableMerge> Merges = null,
        IReadOnlyList<TableCellStyle> CellStyles = null,
        IReadOnlyList<float> RowHeights = null,
        float CellPadding = 3f,
        string Name = null);

    /// <summary>
    /// Row and Column address one cell, and every styling member defaults to null.
    /// </summary>
    public record TableCellStyle(
        int Row, int Column,
        string Fill = null, string FontColor = null,
        bool? Bold = null, TextAlign? Align = null, float? FontSize = null);
}
