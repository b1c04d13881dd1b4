// Stand-in for PowerPoint's COM object model, used on Linux tests; not a rebuild of PowerPoint.
// This file: Slides, SlideRange and Slide (order, copy and paste, notes page, layout, export).
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace PowerPointStandIn;

public sealed class Slides : ComList<Slide>
{
    readonly Presentation presentation;

    internal Slides(Presentation presentation)
        : base(() => presentation.SlideOrder().Select(presentation.SlideOf).ToList()) =>
        this.presentation = presentation;

    /// <summary>Slides.Range(int[] or int) → SlideRange.</summary>
    public SlideRange Range(object Index) => new(Indexes(Index).Select(Item).ToList());

    /// <summary>Pastes the clipboard's slides before slide <paramref name="Index"/>, or after the last slide.</summary>
    public SlideRange Paste(object? Index = null)
    {
        var copies = presentation.App.Clipboard ?? throw V.Fail("The clipboard holds no slides.");
        int at = Index == null ? Count : V.I(Index) - 1;
        return new SlideRange(copies.Select((c, k) => presentation.SlideOf(presentation.Insert(c, at + k))).ToList());
    }

    /// <summary>Inserts slides SlideStart..SlideEnd (-1: to the last) of another file after slide Index; returns how many.</summary>
    public int InsertFromFile(string FileName, int Index, int SlideStart = 1, int SlideEnd = -1)
    {
        var stream = new MemoryStream(File.ReadAllBytes(Path.GetFullPath(FileName)));
        using var source = PresentationDocument.Open(stream, false);
        var part = source.PresentationPart!;
        var order = part.Presentation!.SlideIdList?.Elements<P.SlideId>()
            .Select(id => (SlidePart)part.GetPartById(id.RelationshipId!.Value!)).ToList() ?? [];
        int last = SlideEnd < 0 ? order.Count : Math.Min(SlideEnd, order.Count);
        int count = 0;
        for (int i = Math.Max(1, SlideStart); i <= last; i++)
            presentation.Insert(Presentation.Capture(order[i - 1]), Index + count++);
        return count;
    }

    static IEnumerable<int> Indexes(object index) => index switch
    {
        int i => [i],
        IEnumerable<int> many => many,
        System.Collections.IEnumerable many => many.Cast<object>().Select(V.I),
        _ => [V.I(index)],
    };
}

public sealed class SlideRange : ComList<Slide>
{
    readonly List<Slide> list;
    internal SlideRange(List<Slide> list) : base(() => list) => this.list = list;

    public int SlideIndex => Item(1).SlideIndex;

    /// <summary>Moves the range's slides, in order, to start at <paramref name="toPos"/>.</summary>
    public void MoveTo(int toPos)
    {
        for (int k = 0; k < list.Count; k++) list[k].MoveTo(toPos + k);
    }

    public void Copy() => list.FirstOrDefault()?.Presentation.CopyToClipboard(list);

    public void Delete()
    {
        foreach (var slide in list) slide.Delete();
    }
}

public sealed class Slide
{
    internal readonly Presentation Presentation;
    internal readonly SlidePart Part;

    internal Slide(Presentation presentation, SlidePart part)
    {
        Presentation = presentation;
        Part = part;
    }

    P.CommonSlideData Data => Part.Slide!.CommonSlideData!;

    public int SlideIndex => Presentation.SlideOrder().IndexOf(Part) + 1;

    public int SlideID
    {
        get
        {
            var relId = Presentation.Part.GetIdOfPart(Part);
            return (int)Presentation.Part.Presentation!.SlideIdList!.Elements<P.SlideId>()
                .First(s => s.RelationshipId == relId).Id!.Value;
        }
    }

    public string Name
    {
        get => Data.Name?.Value is { Length: > 0 } name ? name : $"Slide{SlideID - 255}";
        set => Data.Name = value;
    }

    public Shapes Shapes => new(Presentation, Part, Data.ShapeTree!);
    public NotesPage NotesPage => new(Presentation, Presentation.EnsureNotes(Part));
    /// <summary>
    /// Only the layout's name is carried here, taken from the layout part's common slide data;
    /// PowerPoint's CustomLayout object also exposes the layout's shapes, background and other
    /// members.
    /// </summary>
    public CustomLayout CustomLayout => new(Part.SlideLayoutPart?.SlideLayout?.CommonSlideData?.Name?.Value ?? "");
    public SlideShowTransition SlideShowTransition => new(Part.Slide!);

    /// <summary>True (-1) while the slide has no background of its own.</summary>
    public object FollowMasterBackground
    {
        get => new TriState(Data.Background == null);
        set
        {
            if (V.On(value)) Data.Background?.Remove();
            else if (Data.Background == null)
                Data.InsertAt(new P.Background(new P.BackgroundStyleReference(new A.SchemeColor { Val = A.SchemeColorValues.Background1 })
                    { Index = 1001 }), 0);
        }
    }

    public void Delete() => Presentation.RemoveSlide(Part);

    /// <summary>Copies the slide (with its notes, pictures and tags) right after itself.</summary>
    public SlideRange Duplicate()
    {
        var copy = Presentation.Insert(Presentation.Capture(Part), SlideIndex);
        return new SlideRange([Presentation.SlideOf(copy)]);
    }

    public void MoveTo(int toPos) => Presentation.MoveSlide(Part, toPos);
    public void Copy() => Presentation.CopyToClipboard([this]);

    /// <summary>Writes a blank PNG of the asked size (the stand-in draws nothing).</summary>
    public void Export(string FileName, string FilterName = "PNG", int ScaleWidth = 0, int ScaleHeight = 0)
    {
        // FilterName is ignored, so the file is always a blank PNG; PowerPoint renders the slide
        // and uses FilterName to choose the graphics format.
        var setup = Presentation.PageSetup;
        int width = ScaleWidth > 0 ? ScaleWidth : (int)Math.Round(setup.SlideWidth * 4 / 3);
        int height = ScaleHeight > 0 ? ScaleHeight : (int)Math.Round(width * setup.SlideHeight / setup.SlideWidth);
        Images.WriteBlankPng(FileName, width, height);
    }
}

public sealed class NotesPage
{
    readonly Presentation presentation;
    readonly NotesSlidePart part;

    internal NotesPage(Presentation presentation, NotesSlidePart part)
    {
        this.presentation = presentation;
        this.part = part;
    }

    public Shapes Shapes => new(presentation, part, part.NotesSlide!.CommonSlideData!.ShapeTree!);
}

public sealed record CustomLayout(string Name);

public sealed class SlideShowTransition
{
    readonly P.Slide slide;
    internal SlideShowTransition(P.Slide slide) => this.slide = slide;
    public int Hidden => slide.Show?.Value == false ? -1 : 0;
}
