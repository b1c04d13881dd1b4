// Stand-in for PowerPoint's COM object model, used on Linux tests; not a rebuild of PowerPoint.
// This file: Table over a graphicFrame's a:tbl (rows, columns, cells, merges, borders, style).
using System.Collections;
using DocumentFormat.OpenXml;
using A = DocumentFormat.OpenXml.Drawing;

namespace PowerPointStandIn;

/// <summary>Table; Rows and Columns are property and call alike (<c>Rows.Count</c>, <c>Rows(i).Height</c>).</summary>
public sealed class Table : ComObject
{
    internal readonly Presentation Presentation;
    internal readonly Shape Frame;
    internal readonly A.Table Xml;

    internal Table(Presentation presentation, Shape frame, A.Table xml)
    {
        Presentation = presentation;
        Frame = frame;
        Xml = xml;
    }

    internal List<A.TableRow> RowXml => Xml.Elements<A.TableRow>().ToList();
    internal List<A.GridColumn> ColumnXml => Xml.TableGrid?.Elements<A.GridColumn>().ToList() ?? [];

    internal override bool Member(string name, object?[] args, out object? result)
    {
        result = name switch
        {
            "Rows" => new ComList<Row>(() => RowXml.Select(r => new Row(this, r)).ToList()),
            "Columns" => new ComList<Column>(() => ColumnXml.Select(c => new Column(this, c)).ToList()),
            _ => null,
        };
        if (result is ComList<Row> rows && args.Length > 0) result = rows.Item(V.I(args[0]));
        if (result is ComList<Column> columns && args.Length > 0) result = columns.Item(V.I(args[0]));
        return result != null;
    }

    public Cell Cell(int Row, int Column)
    {
        var rows = RowXml;
        if (Row < 1 || Row > rows.Count) throw V.Fail($"Row {Row} is out of range.");
        var cells = rows[Row - 1].Elements<A.TableCell>().ToList();
        if (Column < 1 || Column > cells.Count) throw V.Fail($"Column {Column} is out of range.");
        return new Cell(this, Row, Column, cells[Column - 1]);
    }

    public void ApplyStyle(string StyleID = "", object? SaveFormatting = null)
    {
        // SaveFormatting is ignored in this stub, and only the style id is written into the table
        // properties; PowerPoint uses SaveFormatting to decide whether the table's existing
        // formatting is kept when the style is applied.
        var props = Xml.TableProperties ?? (Xml.TableProperties = new A.TableProperties());
        V.Put(props, new A.TableStyleId(StyleID));
    }

    A.TableProperties Props => Xml.TableProperties ?? (Xml.TableProperties = new A.TableProperties());
    public object FirstRow { get => Props.FirstRow?.Value == true; set => Props.FirstRow = V.On(value); }
    public object HorizBanding { get => Props.BandRow?.Value == true; set => Props.BandRow = V.On(value); }

    internal void FitFrame()
    {
        var b = Frame.Box();
        long width = ColumnXml.Sum(c => c.Width?.Value ?? 0), height = RowXml.Sum(r => r.Height?.Value ?? 0);
        var x = ((DocumentFormat.OpenXml.Presentation.GraphicFrame)Frame.E).Transform;
        if (x?.Extents is { } ext)
        {
            ext.Cx = width;
            ext.Cy = height;
        }
        else Frame.SetBox(b.L, b.T, V.Pt(width), V.Pt(height));
    }
}

/// <summary>A row; its height reads at least what its cells' text needs, as PowerPoint grows rows.</summary>
public sealed class Row
{
    readonly Table table;
    internal readonly A.TableRow Xml;

    internal Row(Table table, A.TableRow xml)
    {
        this.table = table;
        Xml = xml;
    }

    public object Height
    {
        get
        {
            float set = V.Pt(Xml.Height?.Value ?? 0), need = 0;
            foreach (var cell in Xml.Elements<A.TableCell>())
            {
                if (cell.VerticalMerge?.Value == true || cell.RowSpan?.Value > 1) continue;
                var store = TextStore.For(table.Presentation, table.Frame.Part, cell);
                if (store.Length == 0) continue;
                need = Math.Max(need, store.Lines().Sum(l => l.Height) + store.Margin("T") + store.Margin("B"));
            }
            return Math.Max(set, need);
        }
        set
        {
            Xml.Height = V.ToEmu(V.F(value));
            table.FitFrame();
        }
    }
}

public sealed class Column
{
    readonly Table table;
    readonly A.GridColumn xml;

    internal Column(Table table, A.GridColumn xml)
    {
        this.table = table;
        this.xml = xml;
    }

    public object Width
    {
        get => V.Pt(xml.Width?.Value ?? 0);
        set
        {
            xml.Width = V.ToEmu(V.F(value));
            table.FitFrame();
        }
    }
}

public sealed class Cell
{
    readonly Table table;
    readonly int row, column;
    internal readonly A.TableCell Xml;

    internal Cell(Table table, int row, int column, A.TableCell xml)
    {
        this.table = table;
        this.row = row;
        this.column = column;
        Xml = xml;
    }

    public CellShape Shape => new(table, row, column, Xml);

    /// <summary>Merges the rectangle between this cell and <paramref name="MergeTo"/> (gridSpan/rowSpan, hMerge/vMerge).</summary>
    public void Merge(Cell MergeTo)
    {
        int r1 = Math.Min(row, MergeTo.row), r2 = Math.Max(row, MergeTo.row);
        int c1 = Math.Min(column, MergeTo.column), c2 = Math.Max(column, MergeTo.column);
        for (int r = r1; r <= r2; r++)
            for (int c = c1; c <= c2; c++)
            {
                var cell = table.Cell(r, c).Xml;
                cell.GridSpan = r == r1 && c == c1 && c2 > c1 ? c2 - c1 + 1 : null;
                cell.RowSpan = r == r1 && c == c1 && r2 > r1 ? r2 - r1 + 1 : null;
                cell.HorizontalMerge = c > c1 ? true : null;
                cell.VerticalMerge = r > r1 ? true : null;
            }
    }

    /// <summary>Borders(ppBorderTop 1, Left 2, Bottom 3, Right 4).</summary>
    public LineFormat Borders(int BorderType) => new(table.Presentation, create =>
    {
        var props = Xml.TableCellProperties;
        if (props == null && create) Xml.AddChild(props = new A.TableCellProperties());
        OpenXmlCompositeElement? border = BorderType switch
        {
            1 => props?.TopBorderLineProperties,
            2 => props?.LeftBorderLineProperties,
            3 => props?.BottomBorderLineProperties,
            4 => props?.RightBorderLineProperties,
            _ => throw V.Fail($"No border {BorderType}."),
        };
        if (border == null && create)
        {
            border = BorderType switch
            {
                1 => new A.TopBorderLineProperties(),
                2 => new A.LeftBorderLineProperties(),
                3 => new A.BottomBorderLineProperties(),
                _ => new A.RightBorderLineProperties(),
            };
            props!.AddChild(border);
        }
        return border;
    }, false);
}

/// <summary>Cell.Shape: the cell's text frame, fill and size.</summary>
public sealed class CellShape
{
    readonly Table table;
    readonly int row, column;
    readonly A.TableCell xml;

    internal CellShape(Table table, int row, int column, A.TableCell xml)
    {
        this.table = table;
        this.row = row;
        this.column = column;
        this.xml = xml;
    }

    public TextFrame TextFrame => new(TextStore.For(table.Presentation, table.Frame.Part, xml));
    public TextFrame TextFrame2 => TextFrame;
    public object HasTextFrame => new TriState(true);

    public FillFormat Fill => new(table.Presentation, create =>
    {
        var props = xml.TableCellProperties;
        if (props == null && create) xml.AddChild(props = new A.TableCellProperties());
        return props;
    }, false);

    public object Height
    {
        get
        {
            int span = Math.Max(1, xml.RowSpan?.Value ?? 1);
            var rows = table.RowXml.Skip(row - 1).Take(span);
            return rows.Sum(r => (float)new Row(table, r).Height);
        }
    }

    public object Width
    {
        get
        {
            int span = Math.Max(1, xml.GridSpan?.Value ?? 1);
            return table.ColumnXml.Skip(column - 1).Take(span).Sum(c => V.Pt(c.Width?.Value ?? 0));
        }
    }
}
