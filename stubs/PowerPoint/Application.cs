// Stand-in for PowerPoint's COM object model, used on Linux tests; not a rebuild of PowerPoint.
// This file: Application, Presentations, document windows (View, Selection) and protected views.
namespace PowerPointStandIn;

/// <summary>
/// PowerPoint.Application. PptComService reaches the one shared <see cref="Instance"/> through the
/// environment variable VALDEVO_POWERPOINT ("PowerPointStandIn.Application, PowerPointStandIn").
/// </summary>
public sealed class Application
{
    public static Application Instance { get; } = new();

    /// <summary>Guards the lists of presentations and windows, which a test's thread may change too.</summary>
    internal static readonly object Sync = new();

    internal readonly List<DocumentWindow> AllWindows = [];
    internal DocumentWindow? Active;
    internal List<SlideCopy>? Clipboard;
    int visible;

    public Application()
    {
        Presentations = new Presentations(this);
        ProtectedViewWindows = new ProtectedViewWindows();
    }

    public Presentations Presentations { get; }
    public ComList<DocumentWindow> Windows => new(() => AllWindows);
    public DocumentWindow ActiveWindow => Active ?? throw V.Fail("There is no active window.");
    public ProtectedViewWindows ProtectedViewWindows { get; }
    public int HWND => 0x10010;
    public string Name => "Microsoft PowerPoint";

    public object Visible
    {
        get => visible;
        set => visible = V.On(value) ? -1 : 0;
    }

    /// <summary>For tests: how long ExportAsFixedFormat takes, to try a PDF export's timeout.</summary>
    public TimeSpan ExportDelay { get; set; }

    public void Activate() { }

    /// <summary>Closes every presentation without saving and forgets windows and clipboard.</summary>
    public void Quit()
    {
        foreach (var p in Presentations.All) p.Close();
        lock (Sync) ProtectedViewWindows.List.Clear();
        Clipboard = null;
        visible = 0;
    }
}

public sealed class Presentations : ComList<Presentation>
{
    internal readonly List<Presentation> List;
    readonly Application app;

    internal Presentations(Application app) : this(app, []) { }

    Presentations(Application app, List<Presentation> list) : base(() => list)
    {
        this.app = app;
        List = list;
    }

    /// <summary>Presentations.Open(FileName, ReadOnly, Untitled, WithWindow); tri-states as ints, bools or enums.</summary>
    public Presentation Open(string FileName, object? ReadOnly = null, object? Untitled = null, object? WithWindow = null)
    {
        var full = Path.GetFullPath(FileName);
        bool window = WithWindow is null || V.On(WithWindow);
        lock (Application.Sync)
        {
            var presentation = List.Find(p => !p.Untitled && string.Equals(p.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (presentation == null)
            {
                if (!File.Exists(full)) throw V.Fail($"PowerPoint can't find {full}.");
                presentation = new Presentation(app, full, V.On(ReadOnly), V.On(Untitled));
                List.Add(presentation);
            }
            if (window && presentation.OwnWindows.Count == 0) presentation.NewWindow();
            return presentation;
        }
    }
}

public sealed class DocumentWindow
{
    internal DocumentWindow(Presentation presentation)
    {
        Presentation = presentation;
        View = new View(presentation);
        Selection = new Selection(this);
    }

    public Presentation Presentation { get; }
    public View View { get; }
    public Selection Selection { get; }
    public string Caption => Presentation.Name;
    public void Activate() => Presentation.App.Active = this;
}

public sealed class View
{
    readonly Presentation presentation;
    internal DocumentFormat.OpenXml.Packaging.SlidePart? Current;
    internal View(Presentation presentation) => this.presentation = presentation;

    /// <summary>The slide shown; null when the presentation has no slides.</summary>
    public Slide? Slide
    {
        get
        {
            var order = presentation.SlideOrder();
            var part = Current != null && order.Contains(Current) ? Current : order.FirstOrDefault();
            return part == null ? null : presentation.SlideOf(part);
        }
    }

    public void GotoSlide(int Index) => Current = presentation.Slides.Item(Index).Part;
}

/// <summary>Selection.Type: 0 none, 1 slides, 2 shapes, 3 text.</summary>
public sealed class Selection
{
    readonly DocumentWindow window;
    internal Selection(DocumentWindow window) => this.window = window;

    public int Type { get; private set; }

    public SlideRange SlideRange => Type == 0 || window.View.Slide is not { } slide
        ? throw V.Fail("Nothing appropriate is currently selected.")
        : new SlideRange([slide]);

    public void Unselect() => Type = 0;

    /// <summary>For tests: the user clicks a shape on a slide (Selection.Type becomes 2).</summary>
    public void SelectShape(int slideIndex, string shapeName)
    {
        var slide = window.Presentation.Slides.Item(slideIndex);
        _ = slide.Shapes.Item(shapeName);
        window.View.Current = slide.Part;
        Type = 2;
    }
}

/// <summary>Protected View windows; empty unless a test opens one.</summary>
public sealed class ProtectedViewWindows : ComList<ProtectedViewWindow>
{
    internal readonly List<ProtectedViewWindow> List;

    internal ProtectedViewWindows() : this([]) { }
    ProtectedViewWindows(List<ProtectedViewWindow> list) : base(() => list) => List = list;

    /// <summary>For tests: PowerPoint shows a downloaded file in Protected View.</summary>
    public ProtectedViewWindow Open(string FileName)
    {
        var window = new ProtectedViewWindow(this, Path.GetFullPath(FileName));
        lock (Application.Sync) List.Add(window);
        return window;
    }
}

public sealed class ProtectedViewWindow
{
    readonly ProtectedViewWindows owner;

    internal ProtectedViewWindow(ProtectedViewWindows owner, string fullName)
    {
        this.owner = owner;
        Presentation = new ProtectedPresentation(Path.GetFileName(fullName), fullName);
    }

    public ProtectedPresentation Presentation { get; }
    public string Caption => Presentation.Name + " [Protected View]";
    public void Close()
    {
        lock (Application.Sync) owner.List.Remove(this);
    }
}

public sealed record ProtectedPresentation(string Name, string FullName);
