// Stand-in for PowerPoint's COM object model, used on Linux tests; not a rebuild of PowerPoint.
// This file: one open .pptx (held in memory through DocumentFormat.OpenXml, written on Save),
// its page setup, master, print options, PDF export, theme look-ups and slide copying.
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig.Writer;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace PowerPointStandIn;

public sealed class Presentation
{
    internal readonly Application App;
    internal readonly PresentationDocument Doc;
    internal readonly bool Untitled;
    internal readonly List<DocumentWindow> OwnWindows = [];
    readonly string fullName;
    readonly bool readOnly;
    readonly Dictionary<SlidePart, Slide> slides = [];
    string? baseline;

    internal Presentation(Application app, string path, bool readOnly, bool untitled)
    {
        App = app;
        fullName = path;
        this.readOnly = readOnly;
        Untitled = untitled;
        var stream = new MemoryStream();
        stream.Write(File.ReadAllBytes(path));
        stream.Position = 0;
        Doc = PresentationDocument.Open(stream, true);
        Slides = new Slides(this);
        baseline = Fingerprint();
    }

    internal PresentationPart Part => Doc.PresentationPart ?? throw V.Fail("The file has no presentation part.");

    /// <summary>
    /// Every untitled deck is named "Presentation1" here, whereas PowerPoint numbers each new
    /// presentation in turn (Presentation1, Presentation2, ...).
    /// </summary>
    public string Name => Untitled ? "Presentation1" : System.IO.Path.GetFileName(fullName);
    public string FullName => Untitled ? Name : fullName;
    public string Path => Untitled ? "" : System.IO.Path.GetDirectoryName(fullName) ?? "";
    public Slides Slides { get; }
    public ComList<DocumentWindow> Windows => new(() => OwnWindows);
    public int ReadOnly => readOnly ? -1 : 0;
    public Application Application => App;
    public PageSetup PageSetup => new(this);
    public SlideMaster SlideMaster => new(this, Part.SlideMasterParts.First());
    public PrintOptions PrintOptions { get; } = new();

    /// <summary>-1 when the document's XML is as last opened or saved; setting -1 marks it saved.</summary>
    public object Saved
    {
        get => Fingerprint() == baseline ? -1 : 0;
        set => baseline = V.On(value) ? Fingerprint() : null;
    }

    public void Save()
    {
        if (readOnly || Untitled) throw V.Fail($"{Name} is read-only; PowerPoint can't save it there.");
        DropUnusedParts();
        Doc.Save();
        var copy = new MemoryStream();
        using (Doc.Clone(copy)) { }
        File.WriteAllBytes(fullName, copy.ToArray());
        baseline = Fingerprint();
    }

    public void Close()
    {
        lock (Application.Sync)
        {
            App.Presentations.List.Remove(this);
            foreach (var w in OwnWindows) App.AllWindows.Remove(w);
            if (App.Active is { } active && OwnWindows.Contains(active)) App.Active = App.AllWindows.LastOrDefault();
            OwnWindows.Clear();
        }
        Doc.Dispose();
    }

    public DocumentWindow NewWindow()
    {
        var window = new DocumentWindow(this);
        lock (Application.Sync)
        {
            OwnWindows.Add(window);
            App.AllWindows.Add(window);
            App.Active = window;
        }
        return window;
    }

    /// <summary>
    /// ExportAsFixedFormat(Path, FixedFormatType, Intent, FrameSlides, HandoutOrder, OutputType,
    /// PrintHiddenSlides, PrintRange, RangeType, SlideShowName, IncludeDocProperties, KeepIRMSettings,
    /// DocStructureTags, BitmapMissingFonts, UseISO19005_1): a plain PDF, one blank page per slide.
    /// </summary>
    public void ExportAsFixedFormat(string Path, object? FixedFormatType = null, object? Intent = null,
        object? FrameSlides = null, object? HandoutOrder = null, object? OutputType = null, object? PrintHiddenSlides = null,
        object? PrintRange = null, object? RangeType = null, string SlideShowName = "", object? IncludeDocProperties = null,
        object? KeepIRMSettings = null, object? DocStructureTags = null, object? BitmapMissingFonts = null,
        object? UseISO19005_1 = null)
    {
        // The pages are blank and only sized to the slide, whereas PowerPoint draws each slide's
        // content. This stub also ignores FixedFormatType, so it always writes PDF where
        // PowerPoint would write XPS when asked. It ignores Intent, FrameSlides, HandoutOrder,
        // OutputType and the other rendering options too.
        if (App.ExportDelay > TimeSpan.Zero) Thread.Sleep(App.ExportDelay);
        var order = SlideOrder();
        IEnumerable<(int Start, int End)> ranges = [(1, order.Count)];
        if (V.I(RangeType ?? 1) == 4)
            ranges = PrintRange is PrintRange one ? [(one.Start, one.End)] : PrintOptions.Ranges.List.Select(r => (r.Start, r.End));
        bool hidden = V.I(PrintHiddenSlides) == -1;
        var pages = ranges.SelectMany(r => Enumerable.Range(r.Start, Math.Max(0, r.End - r.Start + 1)))
            .Where(i => i >= 1 && i <= order.Count)
            .Where(i => hidden || order[i - 1].Slide!.Show?.Value != false)
            .ToList();
        if (pages.Count == 0) throw V.Fail("There are no slides to export.");
        var setup = PageSetup;
        var builder = new PdfDocumentBuilder();
        foreach (var _ in pages) builder.AddPage((float)setup.SlideWidth, (float)setup.SlideHeight);
        File.WriteAllBytes(Path, builder.Build());
    }

    // ----- internals shared by the object model -----

    internal List<SlidePart> SlideOrder() =>
        Part.Presentation!.SlideIdList?.Elements<P.SlideId>()
            .Select(id => (SlidePart)Part.GetPartById(id.RelationshipId!.Value!)).ToList() ?? [];

    internal Slide SlideOf(SlidePart part)
    {
        if (!slides.TryGetValue(part, out var slide)) slides[part] = slide = new Slide(this, part);
        return slide;
    }

    string Fingerprint()
    {
        var text = new StringBuilder(Part.Presentation!.OuterXml);
        foreach (var slide in Part.SlideParts)
        {
            text.Append(slide.Slide!.OuterXml);
            if (slide.NotesSlidePart is { } notes) text.Append(notes.NotesSlide!.OuterXml);
            foreach (var tags in slide.UserDefinedTagsParts) text.Append(tags.TagList?.OuterXml);
        }
        return text.ToString();
    }

    /// <summary>Pictures and tag lists no longer referenced from a slide are left out of the file, as PowerPoint does.</summary>
    void DropUnusedParts()
    {
        foreach (var slide in Part.SlideParts)
        {
            var used = slide.Slide!.Descendants().SelectMany(e => e.GetAttributes())
                .Where(a => a.NamespaceUri == V.RelNs).Select(a => a.Value).ToHashSet();
            foreach (var pair in slide.Parts.ToList())
                if (pair.OpenXmlPart is ImagePart or UserDefinedTagsPart && !used.Contains(pair.RelationshipId))
                    slide.DeletePart(pair.RelationshipId);
        }
    }

    internal A.Theme? Theme => Part.SlideMasterParts.FirstOrDefault()?.ThemePart?.Theme ?? Part.ThemePart?.Theme;

    /// <summary>The BGR colour of a scheme colour name (tx1, accent1, ...).</summary>
    internal int SchemeRgb(string name)
    {
        name = name switch { "tx1" => "dk1", "bg1" => "lt1", "tx2" => "dk2", "bg2" => "lt2", _ => name };
        var slot = Theme?.ThemeElements?.ColorScheme?.ChildElements.FirstOrDefault(c => c.LocalName == name);
        var hex = slot?.GetFirstChild<A.RgbColorModelHex>()?.Val?.Value
            ?? slot?.GetFirstChild<A.SystemColor>()?.LastColor?.Value
            ?? (name is "lt1" or "lt2" ? "FFFFFF" : "000000");
        return Colors.FromHex(hex);
    }

    /// <summary>A font name as written in a run, resolving theme references (+mn-lt, +mj-ea).</summary>
    internal string FontName(string? typeface, bool eastAsian)
    {
        var fonts = Theme?.ThemeElements?.FontScheme;
        A.FontCollectionType? set = typeface is { } t && t.StartsWith("+mj", StringComparison.Ordinal)
            ? fonts?.MajorFont : fonts?.MinorFont;
        if (typeface is { Length: > 0 } name && !name.StartsWith('+')) return name;
        var fromTheme = eastAsian ? set?.EastAsianFont?.Typeface?.Value : set?.LatinFont?.Typeface?.Value;
        return fromTheme ?? (eastAsian ? "" : "Calibri");
    }

    internal SlideLayoutPart FindLayout(string? name, string? type)
    {
        var layouts = Part.SlideMasterParts.SelectMany(m => m.SlideLayoutParts).ToList();
        return layouts.FirstOrDefault(l => name is { Length: > 0 } && l.SlideLayout!.CommonSlideData?.Name?.Value == name)
            ?? layouts.FirstOrDefault(l => type != null && l.SlideLayout!.Type?.InnerText == type)
            ?? Part.SlideMasterParts.First().SlideLayoutParts.First();
    }

    internal NotesSlidePart EnsureNotes(SlidePart slide)
    {
        if (slide.NotesSlidePart is { } existing) return existing;
        var notes = slide.AddNewPart<NotesSlidePart>();
        notes.NotesSlide = new P.NotesSlide(
            new P.CommonSlideData(new P.ShapeTree(
                new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" },
                    new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.GroupShapeProperties(new A.TransformGroup()),
                NotesPlaceholder(2, "Slide Image Placeholder 1", new P.PlaceholderShape { Type = P.PlaceholderValues.SlideImage }, false),
                NotesPlaceholder(3, "Notes Placeholder 2", new P.PlaceholderShape { Type = P.PlaceholderValues.Body, Index = 1 }, true))),
            new P.ColorMapOverride(new A.MasterColorMapping()));
        notes.AddPart(EnsureNotesMaster());
        notes.AddPart(slide);
        return notes;
    }

    static P.Shape NotesPlaceholder(uint id, string name, P.PlaceholderShape ph, bool text)
    {
        var shape = new P.Shape(
            new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = id, Name = name },
                new P.NonVisualShapeDrawingProperties(new A.ShapeLocks { NoGrouping = true }),
                new P.ApplicationNonVisualDrawingProperties(ph)),
            new P.ShapeProperties());
        if (text)
            shape.Append(new P.TextBody(new A.BodyProperties(), new A.ListStyle(), new A.Paragraph(new A.EndParagraphRunProperties())));
        return shape;
    }

    NotesMasterPart EnsureNotesMaster()
    {
        if (Part.NotesMasterPart is { } existing) return existing;
        var master = Part.SlideMasterParts.First();
        var notesMaster = Part.AddNewPart<NotesMasterPart>();
        notesMaster.NotesMaster = new P.NotesMaster(
            new P.CommonSlideData(new P.ShapeTree(
                new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" },
                    new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.GroupShapeProperties(new A.TransformGroup()))),
            (P.ColorMap)master.SlideMaster!.ColorMap!.CloneNode(true));
        var theme = notesMaster.AddNewPart<ThemePart>();
        using (var source = master.ThemePart!.GetStream()) theme.FeedData(source);
        Part.Presentation!.AddChild(new P.NotesMasterIdList(new P.NotesMasterId { Id = Part.GetIdOfPart(notesMaster) }));
        return notesMaster;
    }

    internal static SlideCopy Capture(SlidePart slide)
    {
        var copy = new SlideCopy { Xml = slide.Slide!.OuterXml };
        foreach (var pair in slide.Parts)
        {
            switch (pair.OpenXmlPart)
            {
                case SlideLayoutPart layout:
                    copy.LayoutName = layout.SlideLayout!.CommonSlideData?.Name?.Value;
                    copy.LayoutType = layout.SlideLayout!.Type?.InnerText;
                    break;
                case NotesSlidePart notes:
                    copy.NotesXml = notes.NotesSlide!.OuterXml;
                    break;
                case ImagePart image:
                    using (var s = image.GetStream())
                    {
                        var bytes = new MemoryStream();
                        s.CopyTo(bytes);
                        copy.Images.Add((pair.RelationshipId, image.ContentType, bytes.ToArray()));
                    }
                    break;
                case UserDefinedTagsPart tags:
                    copy.Tags.Add((pair.RelationshipId, tags.TagList?.OuterXml ?? new P.TagList().OuterXml));
                    break;
                default:
                    copy.Others.Add((pair.RelationshipId, pair.OpenXmlPart));
                    break;
            }
        }
        foreach (var rel in slide.ExternalRelationships) copy.External.Add((rel.Id, rel.RelationshipType, rel.Uri, false));
        foreach (var rel in slide.HyperlinkRelationships) copy.External.Add((rel.Id, rel.RelationshipType, rel.Uri, true));
        return copy;
    }

    /// <summary>Adds a copied slide at 0-based <paramref name="position"/>, on this deck's matching layout.</summary>
    internal SlidePart Insert(SlideCopy copy, int position)
    {
        var part = Part.AddNewPart<SlidePart>();
        part.Slide = new P.Slide(copy.Xml);
        part.AddPart(FindLayout(copy.LayoutName, copy.LayoutType));
        foreach (var (id, type, data) in copy.Images)
            part.AddImagePart(type, id).FeedData(new MemoryStream(data));
        foreach (var (id, xml) in copy.Tags)
            part.AddNewPart<UserDefinedTagsPart>(id).TagList = new P.TagList(xml);
        foreach (var (id, other) in copy.Others)
            try { part.AddPart(other, id); } catch (Exception) { /* a part the stand-in can't carry over */ }
        foreach (var (id, type, uri, hyperlink) in copy.External)
            if (hyperlink) part.AddHyperlinkRelationship(uri, true, id);
            else part.AddExternalRelationship(type, uri, id);
        if (copy.NotesXml != null)
        {
            var notes = part.AddNewPart<NotesSlidePart>();
            notes.NotesSlide = new P.NotesSlide(copy.NotesXml);
            notes.AddPart(EnsureNotesMaster());
            notes.AddPart(part);
        }
        var list = Part.Presentation!.SlideIdList;
        if (list == null) Part.Presentation!.AddChild(list = new P.SlideIdList());
        uint next = Math.Max(256u, list.Elements<P.SlideId>().Select(s => s.Id?.Value ?? 0).DefaultIfEmpty(0u).Max() + 1);
        var slideId = new P.SlideId { Id = next, RelationshipId = Part.GetIdOfPart(part) };
        var ids = list.Elements<P.SlideId>().ToList();
        if (position >= ids.Count) list.Append(slideId);
        else ids[Math.Max(0, position)].InsertBeforeSelf(slideId);
        return part;
    }

    internal void CopyToClipboard(IEnumerable<Slide> chosen) =>
        App.Clipboard = chosen.Select(s => Capture(s.Part)).ToList();

    internal void RemoveSlide(SlidePart part)
    {
        var relId = Part.GetIdOfPart(part);
        var slideId = Part.Presentation!.SlideIdList!.Elements<P.SlideId>().First(s => s.RelationshipId == relId);
        var id = slideId.Id!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        slideId.Remove();
        // Section lists (p14:sldId) name slides by id too.
        foreach (var e in Part.Presentation!.Descendants().Where(e => e.LocalName == "sldId" && e.Attr("id") == id).ToList())
            e.Remove();
        slides.Remove(part);
        Part.DeletePart(part);
    }

    internal void MoveSlide(SlidePart part, int newIndex)
    {
        var list = Part.Presentation!.SlideIdList!;
        var relId = Part.GetIdOfPart(part);
        var slideId = list.Elements<P.SlideId>().First(s => s.RelationshipId == relId);
        slideId.Remove();
        var rest = list.Elements<P.SlideId>().ToList();
        int at = Math.Clamp(newIndex - 1, 0, rest.Count);
        if (at == rest.Count) list.Append(slideId);
        else rest[at].InsertBeforeSelf(slideId);
    }
}

/// <summary>A slide as copied to the clipboard: its XML and what its relationships carry.</summary>
sealed class SlideCopy
{
    public string Xml = "";
    public string? LayoutName, LayoutType, NotesXml;
    public readonly List<(string Id, string ContentType, byte[] Data)> Images = [];
    public readonly List<(string Id, string Xml)> Tags = [];
    public readonly List<(string Id, OpenXmlPart Part)> Others = [];
    public readonly List<(string Id, string Type, Uri Uri, bool Hyperlink)> External = [];
}

public sealed class PageSetup
{
    readonly Presentation presentation;
    internal PageSetup(Presentation presentation) => this.presentation = presentation;
    P.SlideSize? Size => presentation.Part.Presentation!.SlideSize;
    /// <summary>
    /// SlideWidth and SlideHeight have no setters here, whereas PowerPoint's PageSetup lets both be
    /// set to resize the slides.
    /// </summary>
    public float SlideWidth => V.Pt(Size?.Cx?.Value ?? 9144000);
    public float SlideHeight => V.Pt(Size?.Cy?.Value ?? 6858000);
}

public sealed class SlideMaster
{
    readonly Presentation presentation;
    readonly SlideMasterPart part;

    internal SlideMaster(Presentation presentation, SlideMasterPart part)
    {
        this.presentation = presentation;
        this.part = part;
    }

    public Shapes Shapes => new(presentation, part, part.SlideMaster!.CommonSlideData!.ShapeTree!);
}

public sealed class PrintOptions
{
    public object RangeType { get; set; } = 1;
    public PrintRanges Ranges { get; } = new();
}

public sealed class PrintRanges : ComList<PrintRange>
{
    internal readonly List<PrintRange> List;
    internal PrintRanges() : this([]) { }
    PrintRanges(List<PrintRange> list) : base(() => list) => List = list;

    public PrintRange Add(int Start, int End)
    {
        var range = new PrintRange(Start, End);
        List.Add(range);
        return range;
    }

    public void ClearAll() => List.Clear();
}

public sealed record PrintRange(int Start, int End);
