using ValdeVo.Services;

namespace ValdeVo.Tests;

/// <summary>The PowerPoint stand-in as the tests drive it: a fresh, empty PowerPoint and the real PptComService on it.</summary>
public static class Ppt
{
    public static PowerPointStandIn.Application App => PowerPointStandIn.Application.Instance;

    /// <summary>Closes everything in the stand-in and returns the program's service.</summary>
    public static IPptComService Fresh()
    {
        App.Quit();
        return new PptComService();
    }

    /// <summary>Opens a deck in a PowerPoint window, as the user would.</summary>
    public static PowerPointStandIn.Presentation OpenInWindow(string path) => App.Presentations.Open(path, 0, 0, -1);

    /// <summary>The slide titles as the program lists them.</summary>
    public static IEnumerable<string> Titles(IPptComService ppt, string path) => ppt.ListSlides(path).Select(s => s.Name);

    /// <summary>A deck in a fresh folder: slides of text boxes.</summary>
    public static string Deck(params Item[][] slides) => TestDeck.Create(Path.Combine(TestDeck.TempFolder(), "deck.pptx"), slides);
}
