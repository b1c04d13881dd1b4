/*
 * Builds a table on a slide from a TableRequest and returns where its rows and columns ended up.
 * The work runs in three kinds of OnSlide calls. The first creates, sizes and merges the table and
 * returns an "@id" address. Then one call per block of six rows finds the table again by that
 * address and styles its cells. A last call sets row heights and measures the layout. Merged-away
 * cells are worked out up front so the styling pass can skip them.
 */
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
	public TableLayout AddTable(string presentationPath, int slideIndex, TableRequest request)
	{
		var rows = request.Cells.Count;
		// Ragged rows are allowed: the widest row sets the column count, and missing cells become
		// empty text later on.
		var cols = request.Cells.Count == 0 ? 0 : request.Cells.Max(r => r.Count);
		if (rows == 0 || cols == 0) throw new ArgumentException("표에 칸이 없습니다.");
		// Maps each cell hidden by a merge to its top-left anchor. The anchor itself is left out.
		// For a merge from (1,1) to (2,2), it marks (1,2), (2,1) and (2,2).
		var anchorOf = new Dictionary<(int, int), (int, int)>();
		foreach (var merge in request.Merges ?? [])
			for (var r = merge.Row; r <= merge.Row2; r++)
				for (var c = merge.Column; c <= merge.Column2; c++)
					if (r != merge.Row || c != merge.Column) anchorOf[(r, c)] = (merge.Row, merge.Column);
		var address = OnSlide(presentationPath, slideIndex, true, slide =>
		{
			var shape = slide.Shapes.AddTable(rows, cols, request.Left, request.Top, request.Width,
				request.RowHeights is { } hs ? hs.Sum() : rows * request.RowHeight);
			if (!string.IsNullOrEmpty(request.Name)) shape.Name = request.Name;
			var table = shape.Table;

			try { table.ApplyStyle("{2D5ABB26-0587-4C30-8999-92F81FD0307C}", false); } catch { }
			try { table.FirstRow = false; table.HorizBanding = false; } catch { }
			for (var c = 1; c <= cols; c++)
				table.Columns(c).Width = request.ColumnWidths is { } ws && c <= ws.Count ? ws[c - 1] : request.Width / cols;
			foreach (var g in request.Merges ?? [])
				if (g.Row2 > g.Row || g.Column2 > g.Column)
				{
					table.Cell(g.Row, g.Column).Merge(table.Cell(g.Row2, g.Column2));
				}

			// PowerPoint는 병합 뒤 한 행(열)의 칸이 모두 사라지면 그 행(열)을 없앤다.
			if ((int)table.Rows.Count != rows || (int)table.Columns.Count != cols)
				throw new InvalidOperationException($"병합 뒤 표가 {rows}×{cols}에서 {(int)table.Rows.Count}×{(int)table.Columns.Count}로 줄었습니다. " +
					"한 행(열)의 칸이 모두 병합되면 PowerPoint가 그 행(열)을 없앱니다.");

			// This address is how the later OnSlide calls find the same shape through
			// RequireShape.
			return $"@{(int)shape.Id}";
		}, "AddTable")!;

		// When several styles target the same cell, the last one wins.
		var styles = (request.CellStyles ?? []).GroupBy(s => (s.Row, s.Column)).ToDictionary(g => g.Key, g => g.Last());
		var border = request.BorderColor is null ? 0 : OleColor.FromHex(request.BorderColor);
		// Rows are styled in blocks of six, each in its own OnSlide call.
		for (var start = 1; start <= rows; start += 6)
		{
			var from = start; // 람다가 잡는 변수가 반복마다 바뀌지 않게 눌러 둔다.
			OnSlide(presentationPath, slideIndex, true, slide =>
			{
				var table = RequireShape(slide, slideIndex, address).Table;
				for (var i = from; i < from + 6 && i <= rows; i++)
				{
					var header = i <= request.HeaderRows;
					for (var j = 1; j <= cols; j++)
					{
						if (anchorOf.ContainsKey((i, j))) continue; // 병합으로 숨은 칸이다.
						var cell = table.Cell(i, j);
						var style = styles.GetValueOrDefault((i, j));
						// Precedence is cell style, then header fill, then band fill, then body
						// fill. With HeaderRows = 1, row 3 gets BandFill because (3 − 1) % 2 == 0,
						// while row 2 gets BodyFill.
						var fill = style?.Fill ?? (header ? request.HeaderFill : request.BandFill is not null && (i - request.HeaderRows) % 2 == 0 ? request.BandFill : request.BodyFill);
						if (fill is not null)
						{
							cell.Shape.Fill.Visible = MsoTrue;
							cell.Shape.Fill.Solid();
							cell.Shape.Fill.ForeColor.RGB = OleColor.FromHex(fill);
						}
						if (request.BorderColor is not null)
							foreach (var edge in i == 1 && j == 1 ? new[] { 1, 2, 3, 4 } : i == 1 ? new[] { 1, 3, 4 } : j == 1 ? new[] { 2, 3, 4 } : new[] { 3, 4 })
							{
								var line = cell.Borders(edge);
								line.Visible = MsoTrue;
								line.ForeColor.RGB = border;
								line.Weight = request.BorderWidth;
							}
						var text = j <= (request.Cells[i - 1].Count) ? request.Cells[i - 1][j - 1] : "";
						// Empty cells get no margins, font or alignment at all.
						if (text.Length > 0)
						{
							var frame = cell.Shape.TextFrame2;
							frame.MarginLeft = request.CellPadding;
							frame.MarginRight = request.CellPadding;
							frame.MarginTop = 1f;
							frame.MarginBottom = 1f;
							frame.VerticalAnchor = 3; // msoAnchorMiddle
							var range = frame.TextRange;
							range.Text = text;
							var align = style?.Align ?? (header ? TextAlign.Center : j <= request.ColumnAligns?.Count ? request.ColumnAligns[j - 1] : TextAlign.Left);
							// Left alignment leaves the paragraph alignment untouched.
							if (align != TextAlign.Left) range.ParagraphFormat.Alignment = AlignmentOf(align);
							var font = range.Font;
							if (!string.IsNullOrEmpty(request.FontName)) { font.Name = request.FontName; font.NameFarEast = request.FontName; }
							font.Size = style?.FontSize ?? request.FontSize;
							// Bold is only ever switched on here, never set to false.
							if (style?.Bold ?? header) font.Bold = MsoTrue;
							font.Fill.ForeColor.RGB = OleColor.FromHex(style?.FontColor ?? (header ? request.HeaderFontColor : request.FontColor));
						}
					}
				}
				return true;
			}, "AddTable");
		}

		return OnSlide(presentationPath, slideIndex, true, slide =>
		{
			var shape = RequireShape(slide, slideIndex, address);
			var table = shape.Table;
			for (var i = 1; i <= rows; i++)
				table.Rows(i).Height = request.RowHeights is { } rhs && i <= rhs.Count ? rhs[i - 1] : request.RowHeight;
			var tops = new List<float>();
			var heights = new List<float>();
			// Tops build up from the shape's top using the heights read back. For example, a top
			// of 100 with heights 20 and 30 gives tops of 100 and 120.
			var top = (float)shape.Top;
			for (var i = 1; i <= rows; i++)
			{
				var h = (float)table.Rows(i).Height;
				tops.Add(top);
				heights.Add(h);
				top += h;
			}
			var lefts = new List<float>();
			var widths = new List<float>();
			var left = (float)shape.Left;
			for (var j = 1; j <= cols; j++)
			{
				var w = (float)table.Columns(j).Width;
				lefts.Add(left);
				widths.Add(w);
				left += w;
			}
			return new TableLayout((string)shape.Name, tops, heights, lefts, widths);
		}, "AddTable")!;
	}
}
