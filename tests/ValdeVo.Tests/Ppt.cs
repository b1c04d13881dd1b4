using ValdeVo.Services;

namespace ValdeVo.Tests;

/// <summary>The PowerPoint stand-in as the tests drive it: a fresh, empty PowerPoint and the real PptComService on it.</summary>
public static class Ppt
{
    /// <summary>
    /// The instance is static and shared by every test, which is why Fresh quits it first.
    /// </summary>
    public static PowerPointStandIn.Application App => PowerPointStandIn.Application.Instance;

    /// <summary>Closes everything in the stand-in and returns the program's service.</summary>
    public static IPptComService Fresh()
    {
        // Quitting drops every deck left open by an earlier test.
        App.Quit();
        return new PptComService();
    }

    /// <summary>Opens a deck in a PowerPoint window, as the user would.</summary>
    public static PowerPointStandIn.Presentation OpenInWindow(string path) => App.Presentations.Open(path, 0, 0, -1);

    /// <summary>The slide titles as the program lists them.</summary>
    public static IEnumerable<string> Titles(IPptComService ppt, string path) => ppt.ListSlides(path).Select(s => s.Name);

    /// <summary>Makes characters of a shape bold in the file, so that its text has several runs.</summary>
    public static void Bold(string path, int slide, string shape, int start, int length)
    {
        var deck = App.Presentations.Open(path, 0, 0, 0);
        ((dynamic)deck.Slides[slide].Shapes[shape].TextFrame.TextRange).Characters(start, length).Font.Bold = -1;
        // Saving and closing puts the runs into the file itself and leaves no deck open for the
        // next step.
        deck.Save();
        deck.Close();
    }

    /// <summary>A deck in a fresh folder: slides of text boxes.</summary>
    public static string Deck(params Item[][] slides) => TestDeck.Create(Path.Combine(TestDeck.TempFolder(), "deck.pptx"), slides);
}
