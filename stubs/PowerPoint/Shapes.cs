// Stand-in for PowerPoint's COM object model, used on Linux tests; not a rebuild of PowerPoint.
// This file: Shapes, ShapeRange and Shape over the slide's own XML (p:sp, p:pic, p:graphicFrame,
// p:grpSp, p:cxnSp): geometry, z-order, groups, placeholders, tags, adding shapes and pictures.
using System.Collections;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace PowerPointStandIn;

public sealed class Shapes : IEnumerable
{
    const string TableUri = "http://schemas.openxmlformats.org/drawingml/2006/table";
    readonly Presentation presentation;
    readonly OpenXmlPart part;
    readonly OpenXmlCompositeElement tree;

    internal Shapes(Presentation presentation, OpenXmlPart part, OpenXmlCompositeElement tree)
    {
        this.presentation = presentation;
        this.part = part;
        this.tree = tree;
    }

    internal static bool IsShape(OpenXmlElement e) =>
        e is P.Shape or P.Picture or P.GraphicFrame or P.GroupShape or P.ConnectionShape;

    internal static uint NextId(OpenXmlPart part) =>
        part.RootElement!.Descendants<P.NonVisualDrawingProperties>().Select(n => n.Id?.Value ?? 0).DefaultIfEmpty(0u).Max() + 1;

    List<Shape> Items() =>
        tree.ChildElements.Where(IsShape).Select(e => new Shape(presentation, part, (OpenXmlCompositeElement)e)).ToList();

    public int Count => Items().Count;
    [System.Runtime.CompilerServices.IndexerName("Index")]
    public Shape this[object index] => Item(index);

    /// <summary>Shapes.Item(1-based index or name).</summary>
    public Shape Item(object index)
    {
        var items = Items();
        if (index is string name)
            return items.FirstOrDefault(s => s.Name == name) ?? throw V.Fail($"The item with the name '{name}' was not found.");
        int i = V.I(index);
        if (i < 1 || i > items.Count) throw V.Fail($"The index {i} is out of range (1..{items.Count}).");
        return items[i - 1];
    }

    public IEnumerator GetEnumerator() => Items().GetEnumerator();

    Shape? TitleShape() => Items().FirstOrDefault(s => s.PlaceholderKind is "title" or "ctrTitle");
    public int HasTitle => TitleShape() != null ? -1 : 0;
    public Shape Title => TitleShape() ?? throw V.Fail("This slide has no title.");

    public ShapeRange Range(object Index)
    {
        IEnumerable<object> keys = Index is IEnumerable many and not string ? many.Cast<object>() : [Index];
        return new ShapeRange(keys.Select(Item).ToList());
    }

    static readonly Dictionary<int, (string Preset, string Label)> Presets = new()
    {
        [1] = ("rect", "Rectangle"), [4] = ("diamond", "Diamond"), [5] = ("roundRect", "Rectangle: Rounded Corners"),
        [7] = ("triangle", "Isosceles Triangle"), [9] = ("ellipse", "Oval"), [33] = ("rightArrow", "Arrow: Right"),
        [51] = ("homePlate", "Arrow: Pentagon"), [52] = ("chevron", "Arrow: Chevron"),
    };

    /// <summary>AddShape(msoAutoShapeType, Left, Top, Width, Height) for the types PptComService draws.</summary>
    public Shape AddShape(int Type, object Left, object Top, object Width, object Height)
    {
        // Only the eight types in Presets can be drawn here and any other type throws, whereas
        // PowerPoint accepts every msoAutoShapeType value.
        if (!Presets.TryGetValue(Type, out var kind)) throw V.Fail($"The stand-in has no autoshape type {Type}.");
        uint id = NextId(part);
        var geometry = new A.PresetGeometry(new A.AdjustValueList());
        geometry.SetAttr("prst", kind.Preset);
        var shape = new P.Shape(
            new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = id, Name = $"{kind.Label} {id - 1}" },
                new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
            new P.ShapeProperties(Xfrm(Left, Top, Width, Height), geometry,
                new A.SolidFill(new A.SchemeColor { Val = A.SchemeColorValues.Accent1 }),
                new A.Outline(new A.SolidFill(new A.SchemeColor(new A.Shade { Val = 50000 }) { Val = A.SchemeColorValues.Accent1 }))
                    { Width = 12700 }),
            new P.TextBody(new A.BodyProperties { Anchor = A.TextAnchoringTypeValues.Center }, new A.ListStyle(),
                new A.Paragraph(new A.ParagraphProperties { Alignment = A.TextAlignmentTypeValues.Center },
                    new A.EndParagraphRunProperties { Language = "en-US" })));
        return Add(shape);
    }

    /// <summary>AddLine(BeginX, BeginY, EndX, EndY): a straight connector.</summary>
    public Shape AddLine(object BeginX, object BeginY, object EndX, object EndY)
    {
        float x1 = V.F(BeginX), y1 = V.F(BeginY), x2 = V.F(EndX), y2 = V.F(EndY);
        var xfrm = Xfrm(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        if (x2 < x1) xfrm.HorizontalFlip = true;
        if (y2 < y1) xfrm.VerticalFlip = true;
        uint id = NextId(part);
        return Add(new P.ConnectionShape(
            new P.NonVisualConnectionShapeProperties(new P.NonVisualDrawingProperties { Id = id, Name = $"Straight Connector {id - 1}" },
                new P.NonVisualConnectorShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
            new P.ShapeProperties(xfrm, new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Line },
                new A.Outline(new A.SolidFill(new A.SchemeColor { Val = A.SchemeColorValues.Accent1 })) { Width = 9525 })));
    }

    /// <summary>AddTable(NumRows, NumColumns, Left, Top, Width, Height) with PowerPoint's default table style.</summary>
    public Shape AddTable(int NumRows, int NumColumns, object? Left = null, object? Top = null, object? Width = null, object? Height = null)
    {
        float width = Width == null ? 100f * NumColumns : V.F(Width), height = Height == null ? 30f * NumRows : V.F(Height);
        var grid = new A.TableGrid();
        for (int c = 0; c < NumColumns; c++) grid.Append(new A.GridColumn { Width = V.ToEmu(width / NumColumns) });
        var table = new A.Table(
            new A.TableProperties(new A.TableStyleId("{5C22544A-7EE6-4342-B048-85BDC9FD1C3A}")) { FirstRow = true, BandRow = true }, grid);
        for (int r = 0; r < NumRows; r++)
        {
            var row = new A.TableRow { Height = V.ToEmu(height / NumRows) };
            for (int c = 0; c < NumColumns; c++)
                row.Append(new A.TableCell(new A.TextBody(new A.BodyProperties(), new A.ListStyle(),
                    new A.Paragraph(new A.EndParagraphRunProperties { Language = "en-US" })), new A.TableCellProperties()));
            table.Append(row);
        }
        uint id = NextId(part);
        var x = Xfrm(Left ?? 0, Top ?? 0, width, height);
        return Add(new P.GraphicFrame(
            new P.NonVisualGraphicFrameProperties(new P.NonVisualDrawingProperties { Id = id, Name = $"Table {id - 1}" },
                new P.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoGrouping = true }),
                new P.ApplicationNonVisualDrawingProperties()),
            new P.Transform((A.Offset)x.Offset!.CloneNode(true), (A.Extents)x.Extents!.CloneNode(true)),
            new A.Graphic(new A.GraphicData(table) { Uri = TableUri })));
    }

    /// <summary>
    /// AddPicture(FileName, LinkToFile, SaveWithDocument, Left, Top, Width, Height): the image goes into the
    /// package as a picture part; Width/Height -1 take the image's own size at 96 dpi (or keep its ratio).
    /// </summary>
    public Shape AddPicture(string FileName, object? LinkToFile = null, object? SaveWithDocument = null,
        object? Left = null, object? Top = null, object? Width = null, object? Height = null)
    {
        // LinkToFile and SaveWithDocument are ignored and the image is always embedded, whereas
        // PowerPoint links the picture to its file when LinkToFile is msoTrue.
        var full = Path.GetFullPath(FileName);
        if (!File.Exists(full)) throw V.Fail($"The file {full} was not found.");
        var bytes = File.ReadAllBytes(full);
        var (px, py) = Images.Size(bytes) ?? throw V.Fail($"PowerPoint can't read the picture {full}.");
        float nativeW = px * 72f / 96f, nativeH = py * 72f / 96f;
        float w = Width == null ? -1 : V.F(Width), h = Height == null ? -1 : V.F(Height);
        if (w < 0 && h < 0) (w, h) = (nativeW, nativeH);
        else if (w < 0) w = h * nativeW / Math.Max(1, nativeH);
        else if (h < 0) h = w * nativeH / Math.Max(1, nativeW);
        var image = ((SlidePart)part).AddImagePart(Images.ContentType(bytes));
        image.FeedData(new MemoryStream(bytes));
        uint id = NextId(part);
        return Add(new P.Picture(
            new P.NonVisualPictureProperties(new P.NonVisualDrawingProperties { Id = id, Name = $"Picture {id - 1}" },
                new P.NonVisualPictureDrawingProperties(new A.PictureLocks { NoChangeAspect = true }),
                new P.ApplicationNonVisualDrawingProperties()),
            new P.BlipFill(new A.Blip { Embed = part.GetIdOfPart(image) }, new A.Stretch(new A.FillRectangle())),
            new P.ShapeProperties(Xfrm(Left ?? 0, Top ?? 0, w, h),
                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })));
    }

    Shape Add(OpenXmlCompositeElement element)
    {
        var last = tree.ChildElements.LastOrDefault(c => IsShape(c) || c is P.GroupShapeProperties);
        if (last != null) last.InsertAfterSelf(element);
        else tree.AppendChild(element);
        return new Shape(presentation, part, element);
    }

    static A.Transform2D Xfrm(object left, object top, object width, object height) =>
        new(new A.Offset { X = V.ToEmu(V.F(left)), Y = V.ToEmu(V.F(top)) },
            new A.Extents { Cx = V.ToEmu(V.F(width)), Cy = V.ToEmu(V.F(height)) });
}

public sealed class ShapeRange : ComList<Shape>
{
    readonly List<Shape> list;
    internal ShapeRange(List<Shape> list) : base(() => list) => this.list = list;

    /// <summary>Groups the shapes (siblings) into a new p:grpSp at the topmost one's place.</summary>
    public Shape Group()
    {
        if (list.Count < 2) throw V.Fail("Grouping needs two shapes or more.");
        var first = list[0];
        if (list.Any(s => s.E.Parent != first.E.Parent)) throw V.Fail("Only shapes side by side can be grouped.");
        var boxes = list.Select(s => s.Local()).ToList();
        long x = boxes.Min(b => b.X), y = boxes.Min(b => b.Y);
        long cx = boxes.Max(b => b.X + b.Cx) - x, cy = boxes.Max(b => b.Y + b.Cy) - y;
        uint id = Shapes.NextId(first.Part);
        var group = new P.GroupShape(
            new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = id, Name = $"Group {id - 1}" },
                new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
            new P.GroupShapeProperties(new A.TransformGroup(new A.Offset { X = x, Y = y }, new A.Extents { Cx = cx, Cy = cy },
                new A.ChildOffset { X = x, Y = y }, new A.ChildExtents { Cx = cx, Cy = cy })));
        var ordered = list.OrderBy(s => s.ZOrderPosition).ToList();
        ordered[^1].E.InsertAfterSelf(group);
        foreach (var s in ordered)
        {
            s.E.Remove();
            group.AppendChild(s.E);
        }
        return new Shape(first.Presentation, first.Part, group);
    }
}

public sealed class Shape
{
    const string TableUri = "http://schemas.openxmlformats.org/drawingml/2006/table";
    internal readonly Presentation Presentation;
    internal readonly OpenXmlPart Part;
    internal readonly OpenXmlCompositeElement E;

    internal Shape(Presentation presentation, OpenXmlPart part, OpenXmlCompositeElement element)
    {
        Presentation = presentation;
        Part = part;
        E = element;
    }

    OpenXmlCompositeElement Nv => (OpenXmlCompositeElement)E.FirstChild!;
    P.NonVisualDrawingProperties CNvPr => Nv.GetFirstChild<P.NonVisualDrawingProperties>()!;
    internal P.ApplicationNonVisualDrawingProperties NvPr =>
        Nv.GetFirstChild<P.ApplicationNonVisualDrawingProperties>() ?? Nv.AppendChild(new P.ApplicationNonVisualDrawingProperties());
    P.PlaceholderShape? Ph => Nv.GetFirstChild<P.ApplicationNonVisualDrawingProperties>()?.PlaceholderShape;
    internal string? PlaceholderKind => Ph == null ? null : Ph.Type?.InnerText ?? "obj";
    string? GraphicUri => E.GetFirstChild<A.Graphic>()?.GraphicData?.Uri?.Value;
    A.Table? TableXml => E.GetFirstChild<A.Graphic>()?.GraphicData?.GetFirstChild<A.Table>();

    OpenXmlCompositeElement? SpPr(bool create)
    {
        if (E is P.GroupShape g) return g.GroupShapeProperties;
        if (E is P.GraphicFrame) return null;
        var spPr = E.GetFirstChild<P.ShapeProperties>();
        if (spPr == null && create) E.AddChild(spPr = new P.ShapeProperties());
        return spPr;
    }

    // ----- geometry (points on the slide; grouped shapes through their groups' transforms) -----

    OpenXmlCompositeElement? Xfrm(bool create)
    {
        OpenXmlCompositeElement? x = E switch
        {
            P.GraphicFrame f => f.Transform,
            P.GroupShape g => g.GroupShapeProperties?.TransformGroup,
            _ => E.GetFirstChild<P.ShapeProperties>()?.Transform2D,
        };
        if (x != null || !create) return x;
        var (bx, by, bcx, bcy) = Local();
        var off = new A.Offset { X = bx, Y = by };
        var ext = new A.Extents { Cx = bcx, Cy = bcy };
        x = E switch
        {
            P.GraphicFrame => new P.Transform(off, ext),
            P.GroupShape => new A.TransformGroup(off, ext, new A.ChildOffset { X = bx, Y = by }, new A.ChildExtents { Cx = bcx, Cy = bcy }),
            _ => new A.Transform2D(off, ext),
        };
        (E is P.GraphicFrame ? E : SpPr(true)!).AddChild(x);
        return x;
    }

    /// <summary>The xfrm in the parent's own coordinates (EMU); a placeholder without one takes its layout's.</summary>
    internal (long X, long Y, long Cx, long Cy) Local()
    {
        var x = Xfrm(false) ?? InheritedXfrm();
        var off = x?.GetFirstChild<A.Offset>();
        var ext = x?.GetFirstChild<A.Extents>();
        return (off?.X?.Value ?? 0, off?.Y?.Value ?? 0, ext?.Cx?.Value ?? 0, ext?.Cy?.Value ?? 0);
    }

    OpenXmlCompositeElement? InheritedXfrm()
    {
        if (Ph is not { } ph) return null;
        var layout = (Part as SlidePart)?.SlideLayoutPart;
        var master = layout?.SlideMasterPart ?? (Part as SlideLayoutPart)?.SlideMasterPart;
        string kind = PlaceholderKind!;
        foreach (var tree in new OpenXmlElement?[] { layout?.SlideLayout?.CommonSlideData?.ShapeTree, master?.SlideMaster?.CommonSlideData?.ShapeTree })
        {
            if (tree == null) continue;
            foreach (var sp in tree.Descendants<P.Shape>())
            {
                var other = sp.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape;
                if (other == null) continue;
                string otherKind = other.Type?.InnerText ?? "obj";
                bool match = ph.Index?.Value is { } idx && other.Index?.Value == idx
                    || otherKind == kind || kind == "obj" && otherKind == "body";
                if (match && sp.ShapeProperties?.Transform2D is { Offset: not null } x) return x;
            }
        }
        return null;
    }

    /// <summary>slide = a·local + b, through every enclosing group.</summary>
    (double Ax, double Bx, double Ay, double By) Map()
    {
        double ax = 1, bx = 0, ay = 1, by = 0;
        for (var parent = E.Parent; parent is P.GroupShape g; parent = parent.Parent)
        {
            var x = g.GroupShapeProperties?.TransformGroup;
            double sx = x?.ChildExtents?.Cx?.Value is > 0 ? (double)(x.Extents?.Cx?.Value ?? 0) / x.ChildExtents.Cx!.Value : 1;
            double sy = x?.ChildExtents?.Cy?.Value is > 0 ? (double)(x.Extents?.Cy?.Value ?? 0) / x.ChildExtents.Cy!.Value : 1;
            ax *= sx;
            bx = (x?.Offset?.X?.Value ?? 0) + (bx - (x?.ChildOffset?.X?.Value ?? 0)) * sx;
            ay *= sy;
            by = (x?.Offset?.Y?.Value ?? 0) + (by - (x?.ChildOffset?.Y?.Value ?? 0)) * sy;
        }
        return (ax, bx, ay, by);
    }

    internal (float L, float T, float W, float H) Box()
    {
        var (x, y, cx, cy) = Local();
        var m = Map();
        return ((float)((m.Ax * x + m.Bx) / V.Emu), (float)((m.Ay * y + m.By) / V.Emu),
            (float)(m.Ax * cx / V.Emu), (float)(m.Ay * cy / V.Emu));
    }

    internal void SetBox(float left, float top, float width, float height)
    {
        var m = Map();
        var old = Local();
        var x = Xfrm(true)!;
        var off = x.GetFirstChild<A.Offset>();
        if (off == null) x.AddChild(off = new A.Offset());
        var ext = x.GetFirstChild<A.Extents>();
        if (ext == null) x.AddChild(ext = new A.Extents());
        off.X = (long)Math.Round((left * V.Emu - m.Bx) / m.Ax);
        off.Y = (long)Math.Round((top * V.Emu - m.By) / m.Ay);
        ext.Cx = (long)Math.Round(width * V.Emu / m.Ax);
        ext.Cy = (long)Math.Round(height * V.Emu / m.Ay);
        if (TableXml is { } table)
        {
            // A table's frame follows its columns and rows: scale them with it.
            foreach (var col in table.TableGrid?.Elements<A.GridColumn>() ?? [])
                col.Width = old.Cx > 0 ? (long)Math.Round((col.Width?.Value ?? 0) * (double)ext.Cx.Value / old.Cx) : col.Width;
            foreach (var row in table.Elements<A.TableRow>())
                row.Height = old.Cy > 0 ? (long)Math.Round((row.Height?.Value ?? 0) * (double)ext.Cy.Value / old.Cy) : row.Height;
        }
    }

    bool Locked => LocksElement(false)?.Attr("noChangeAspect") is "1" or "true";

    public object Left { get => Box().L; set { var b = Box(); SetBox(V.F(value), b.T, b.W, b.H); } }
    public object Top { get => Box().T; set { var b = Box(); SetBox(b.L, V.F(value), b.W, b.H); } }

    public object Width
    {
        get => Box().W;
        set
        {
            var b = Box();
            float w = V.F(value);
            SetBox(b.L, b.T, w, Locked && b.W > 0 ? b.H * w / b.W : b.H);
        }
    }

    public object Height
    {
        get => Box().H;
        set
        {
            var b = Box();
            float h = V.F(value);
            SetBox(b.L, b.T, Locked && b.H > 0 ? b.W * h / b.H : b.W, h);
        }
    }

    /// <summary>
    /// Rotation is read-only here, whereas in PowerPoint it can also be set.
    /// </summary>
    public float Rotation => Xfrm(false).LongAttr("rot", 0) / 60000f;

    OpenXmlCompositeElement? LocksElement(bool create)
    {
        var holder = (OpenXmlCompositeElement)Nv.ChildElements[1];
        var locks = holder.ChildElements.FirstOrDefault(c => c.LocalName.EndsWith("Locks", StringComparison.Ordinal));
        if (locks == null && create)
        {
            locks = E switch
            {
                P.Picture => new A.PictureLocks(),
                P.GroupShape => new A.GroupShapeLocks(),
                P.GraphicFrame => new A.GraphicFrameLocks(),
                P.ConnectionShape => new A.ConnectionShapeLocks(),
                _ => new A.ShapeLocks(),
            };
            holder.AddChild(locks);
        }
        return (OpenXmlCompositeElement?)locks;
    }

    public object LockAspectRatio
    {
        get => Locked ? -1 : 0;
        set => LocksElement(true)!.SetAttr("noChangeAspect", V.On(value) ? "1" : null);
    }

    // ----- identity and kind -----

    /// <summary>msoShapeType: 1 autoshape, 3 chart, 6 group, 9 line, 11 linked picture, 13 picture, 14 placeholder, 17 text box, 19 table.</summary>
    public int Type => E switch
    {
        P.GroupShape => 6,
        P.ConnectionShape => 9,
        _ when Ph != null => 14,
        P.Picture pic => pic.BlipFill?.Blip?.Embed == null && pic.BlipFill?.Blip?.Link != null ? 11 : 13,
        P.GraphicFrame => GraphicUri switch
        {
            TableUri => 19,
            "http://schemas.openxmlformats.org/drawingml/2006/chart" => 3,
            "http://schemas.openxmlformats.org/drawingml/2006/diagram" => 24,
            _ => 7,
        },
        P.Shape sp => sp.NonVisualShapeProperties?.NonVisualShapeDrawingProperties?.TextBox?.Value == true ? 17 : 1,
        _ => 1,
    };

    public string Name { get => CNvPr.Name?.Value ?? ""; set => CNvPr.Name = value; }
    public int Id => (int)(CNvPr.Id?.Value ?? 0);
    public string AlternativeText { get => CNvPr.Description?.Value ?? ""; set => CNvPr.Description = value; }
    public object HasTextFrame => new TriState(E is P.Shape);
    public int HasTable => TableXml != null ? -1 : 0;
    public int HasChart => Type == 3 ? -1 : 0;

    public TextFrame TextFrame => E is P.Shape
        ? new TextFrame(TextStore.For(Presentation, Part, E))
        : throw V.Fail("This shape has no text frame.");

    /// <summary>
    /// TextFrame2 returns the same TextFrame object here, whereas PowerPoint returns a separate
    /// TextFrame2 type with its own members.
    /// </summary>
    public TextFrame TextFrame2 => TextFrame;

    public Table Table => TableXml is { } table ? new Table(Presentation, this, table) : throw V.Fail("This shape is not a table.");

    public ShapeRange GroupItems => E is P.GroupShape
        ? new ShapeRange(Children())
        : throw V.Fail("This member can only be accessed for a group.");

    /// <summary>The members of a group as a Shapes collection.</summary>
    public Shapes Shapes => E is P.GroupShape ? new Shapes(Presentation, Part, E) : throw V.Fail("This shape holds no shapes.");

    public Shape ParentGroup => E.Parent is P.GroupShape g
        ? new Shape(Presentation, Part, g)
        : throw V.Fail("This shape is not part of a group.");

    public PlaceholderFormat PlaceholderFormat => Ph != null
        ? new PlaceholderFormat(this)
        : throw V.Fail("This member can only be accessed for placeholder shapes.");

    public Adjustments Adjustments => new(this);
    public Tags Tags => new(this);

    bool StyleRef<T>() where T : OpenXmlElement =>
        (E.GetFirstChild<P.ShapeStyle>()?.GetFirstChild<T>()).LongAttr("idx", 0) > 0;

    public FillFormat Fill => new(Presentation, SpPr, StyleRef<A.FillReference>());

    public LineFormat Line => new(Presentation, create =>
    {
        var spPr = SpPr(create);
        var ln = spPr?.GetFirstChild<A.Outline>();
        if (ln == null && create && spPr != null) spPr.AddChild(ln = new A.Outline());
        return ln;
    }, StyleRef<A.LineReference>());

    public ShadowFormat Shadow => new(SpPr);

    public PictureFormat PictureFormat => BlipFill() != null
        ? new PictureFormat(this)
        : throw V.Fail("This shape is not a picture.");

    internal OpenXmlCompositeElement? BlipFill() => E switch
    {
        P.Picture pic => pic.BlipFill,
        P.Shape sp => sp.ShapeProperties?.GetFirstChild<A.BlipFill>(),
        _ => null,
    };

    internal List<Shape> Children() =>
        E.ChildElements.Where(Shapes.IsShape).Select(c => new Shape(Presentation, Part, (OpenXmlCompositeElement)c)).ToList();

    List<OpenXmlElement> Siblings() => E.Parent!.ChildElements.Where(Shapes.IsShape).ToList();

    public int ZOrderPosition => Siblings().IndexOf(E) + 1;

    /// <summary>ZOrder: 0 bring to front, 1 send to back, 2 bring forward, 3 send backward.</summary>
    public void ZOrder(int ZOrderCmd)
    {
        var siblings = Siblings();
        int i = siblings.IndexOf(E);
        OpenXmlElement? anchor = ZOrderCmd switch
        {
            0 when i < siblings.Count - 1 => siblings[^1],
            1 when i > 0 => siblings[0],
            2 when i < siblings.Count - 1 => siblings[i + 1],
            3 when i > 0 => siblings[i - 1],
            _ => null,
        };
        if (anchor == null) return;
        E.Remove();
        if (ZOrderCmd is 0 or 2) anchor.InsertAfterSelf(E);
        else anchor.InsertBeforeSelf(E);
    }

    public void Delete() => E.Remove();

    /// <summary>A copy on top of the slide, with new ids and its own tag list.</summary>
    public ShapeRange Duplicate()
    {
        var clone = (OpenXmlCompositeElement)E.CloneNode(true);
        uint next = Shapes.NextId(Part);
        foreach (var nv in clone.Descendants<P.NonVisualDrawingProperties>()) nv.Id = next++;
        foreach (var tags in clone.Descendants<P.CustomerDataTags>())
        {
            if (tags.Id?.Value is not { } relId || Part.GetPartById(relId) is not UserDefinedTagsPart source) continue;
            var copy = Part.AddNewPart<UserDefinedTagsPart>();
            copy.TagList = (P.TagList)(source.TagList?.CloneNode(true) ?? new P.TagList());
            tags.Id = Part.GetIdOfPart(copy);
        }
        Siblings()[^1].InsertAfterSelf(clone);
        return new ShapeRange([new Shape(Presentation, Part, clone)]);
    }

    /// <summary>Takes a group's members out onto its parent, where the group stood; returns them.</summary>
    public ShapeRange Ungroup()
    {
        if (E is not P.GroupShape) throw V.Fail("This shape is not a group.");
        var members = Children();
        var boxes = members.Select(m => m.Box()).ToList();
        foreach (var m in members)
        {
            m.E.Remove();
            E.InsertBeforeSelf(m.E);
        }
        E.Remove();
        for (int i = 0; i < members.Count; i++)
            members[i].SetBox(boxes[i].L, boxes[i].T, boxes[i].W, boxes[i].H);
        return new ShapeRange(members);
    }

    /// <summary>Writes a picture's own image bytes; other shapes give a blank PNG of their size.</summary>
    public void Export(string PathName, int Filter = 2, int ScaleWidth = 0, int ScaleHeight = 0, int ExportMode = 1)
    {
        // Only pictures are written with real content; any other shape becomes a blank PNG.
        // Filter, ScaleWidth, ScaleHeight and ExportMode are not used, whereas PowerPoint renders
        // the shape itself in the requested format.
        if (PictureBytes() is { } bytes)
        {
            File.WriteAllBytes(PathName, bytes);
            return;
        }
        var b = Box();
        Images.WriteBlankPng(PathName, (int)Math.Round(b.W * 4 / 3), (int)Math.Round(b.H * 4 / 3));
    }

    internal byte[]? PictureBytes()
    {
        var relId = BlipFill()?.GetFirstChild<A.Blip>()?.Embed?.Value;
        if (relId == null || Part.GetPartById(relId) is not ImagePart image) return null;
        using var s = image.GetStream();
        var bytes = new MemoryStream();
        s.CopyTo(bytes);
        return bytes.ToArray();
    }

    internal int PlaceholderType => PlaceholderKind switch
    {
        "title" => 1, "body" => 2, "ctrTitle" => 3, "subTitle" => 4, "chart" => 8, "clipArt" => 9, "media" => 10,
        "dgm" => 11, "tbl" => 12, "sldNum" => 13, "hdr" => 14, "ftr" => 15, "dt" => 16, "pic" => 18, _ => 7,
    };

    internal int ContainedType => E switch
    {
        P.Picture => 13,
        P.GraphicFrame => GraphicUri == TableUri ? 19 : 3,
        P.Shape sp when sp.ShapeProperties?.GetFirstChild<A.BlipFill>() != null => 13,
        _ => 1,
    };
}

public sealed class PlaceholderFormat
{
    readonly Shape shape;
    internal PlaceholderFormat(Shape shape) => this.shape = shape;

    /// <summary>ppPlaceholderType: 1 title, 2 body, 3 centre title, 4 subtitle, 7 object, 12 table, 18 picture ...</summary>
    public int Type => shape.PlaceholderType;

    public int ContainedType => shape.ContainedType;
}

/// <summary>Shape.Adjustments[i]: a preset's adjust values (adj, adj2, ...) as fractions.</summary>
public sealed class Adjustments
{
    readonly Shape shape;
    internal Adjustments(Shape shape) => this.shape = shape;

    A.PresetGeometry? Geometry => shape.E.GetFirstChild<P.ShapeProperties>()?.GetFirstChild<A.PresetGeometry>();

    public object this[int index]
    {
        get
        {
            var guide = Geometry?.AdjustValueList?.Elements<A.ShapeGuide>().FirstOrDefault(g => g.Name == Key(index));
            // With no stored value, every preset except roundRect reads 0 here, whereas PowerPoint
            // gives the preset's own default, such as 0.5 for a chevron.
            return guide?.Formula?.Value is { } f && f.StartsWith("val ", StringComparison.Ordinal)
                ? float.Parse(f[4..], System.Globalization.CultureInfo.InvariantCulture) / 100000f
                : Geometry?.Preset?.InnerText == "roundRect" ? 0.16667f : 0f;
        }
        set
        {
            var geometry = Geometry ?? throw V.Fail("This shape has no adjustments.");
            var list = geometry.AdjustValueList ?? (geometry.AdjustValueList = new A.AdjustValueList());
            var guide = list.Elements<A.ShapeGuide>().FirstOrDefault(g => g.Name == Key(index))
                ?? list.AppendChild(new A.ShapeGuide { Name = Key(index) });
            guide.Formula = "val " + V.Str((long)Math.Round(V.F(value) * 100000));
        }
    }

    static string Key(int index) => index == 1 ? "adj" : "adj" + index;
}

/// <summary>Shape.Tags, kept as PowerPoint keeps them: p:custDataLst → a p:tagLst part.</summary>
public sealed class Tags
{
    readonly Shape shape;
    internal Tags(Shape shape) => this.shape = shape;

    P.TagList? List(bool create)
    {
        var nvPr = shape.NvPr;
        var reference = nvPr.GetFirstChild<P.CustomerDataList>()?.GetFirstChild<P.CustomerDataTags>();
        if (reference?.Id?.Value is { } relId && shape.Part.GetPartById(relId) is UserDefinedTagsPart existing)
            return existing.TagList ??= new P.TagList();
        if (!create) return null;
        var part = shape.Part.AddNewPart<UserDefinedTagsPart>();
        part.TagList = new P.TagList();
        var list = nvPr.GetFirstChild<P.CustomerDataList>();
        if (list == null) nvPr.AddChild(list = new P.CustomerDataList());
        list.AppendChild(new P.CustomerDataTags { Id = shape.Part.GetIdOfPart(part) });
        return part.TagList;
    }

    public int Count => List(false)?.Elements<P.Tag>().Count() ?? 0;

    /// <summary>Adds or replaces a tag; PowerPoint keeps tag names upper-case.</summary>
    public void Add(string Name, string Value)
    {
        var list = List(true)!;
        var key = Name.ToUpperInvariant();
        var tag = list.Elements<P.Tag>().FirstOrDefault(t => t.Name?.Value == key) ?? list.AppendChild(new P.Tag { Name = key });
        tag.Val = Value;
    }

    /// <summary>The tag's value, or "" when there is none (as COM answers).</summary>
    public string Item(string Name) =>
        List(false)?.Elements<P.Tag>().FirstOrDefault(t => string.Equals(t.Name?.Value, Name, StringComparison.OrdinalIgnoreCase))
            ?.Val?.Value ?? "";

    [System.Runtime.CompilerServices.IndexerName("Index")]
    public string this[string name] => Item(name);
}
