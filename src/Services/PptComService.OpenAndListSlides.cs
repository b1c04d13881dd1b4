/*
 * Opens a PowerPoint file in a running PowerPoint, or through the shell association, and reads
 * slide lists and per-slide fonts over COM, with every call passed to RunOnSta. The read methods
 * reuse a presentation that is already open and otherwise open their own copy, which they close
 * again in a finally block. Font listing first looks for a container shape named by
 * FontResourcePreview.Cs2Name, on the slide first and then on the slide master. It then builds a
 * shape filter from the ReplaceCs entry for the slide's name. FontResourcePreview is static shared
 * state, so it must be filled in before ListSlideFonts is called for the container and scope rules
 * to take effect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ValdeVo.Models;

namespace ValdeVo.Services;

/// <summary>
/// Služba pro práci s Microsoft PowerPoint přes COM interop (volání na STA threadu).
/// </summary>
public partial class PptComService : IPptComService
{
    public void OpenPptxInPowerPoint(string filePath)
    {
        // COM operace běží na STA threadu; když se nepodaří, otevře se soubor přes asociaci.
        if (!RunOnSta(() =>
        {
            dynamic? application = TryGetActiveInstance();
            if (application is null) return false; // PowerPoint neběží
            dynamic? presentation = FindOpenPresentation(application, filePath); // otevřená prezentace téhož souboru
            if (presentation is null) return false;

            // COM collections are 1-based, so Windows[1] is the first window, and an open
            // presentation with no window gets a new one.
            if ((int)presentation.Windows.Count == 0)
                presentation.NewWindow();
            else
                presentation.Windows[1].Activate();

            return true;
        }, "OpenPptxInPowerPoint"))
        {
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true }); // fallback: asociace .pptx
        }
    }

    /// <summary>Fonty jednoho snímku (1-based index), deduplikované dle jména.</summary>
    public IReadOnlyList<PptFontInfo> ListSlideFonts(string presentationPath, int slideIndex)
    {
        return RunOnSta(() =>
        {
            dynamic? application = GetOrCreateInstance();
            dynamic? owner = FindOpenPresentation(application, presentationPath);
            // ownOpen records whether this method opened the file, so the finally block closes
            // only its own copy and leaves the user's open presentation alone.
            bool ownOpen = owner is null;
            if (ownOpen)
                owner = OpenOwned(application, presentationPath, MsoTrue, MsoFalse, MsoFalse);

            try
            {
                var slide = owner!.Slides[slideIndex];
                // Key is the lower-cased font name used to remove duplicates, while the Master
                // flag is stored but only Info is returned.
                var fonts = new List<(PptFontInfo Info, string Key, bool Master)>();

                void TakeShape(dynamic shape, bool master)
                {
                    // Jen tvary s textem.
                    if (!(bool)shape.HasTextFrame) return;
                    var textFrame = shape.TextFrame;
                    if (!(bool)textFrame.HasText) return;

                    string name = (string)shape.Name;
                    int paragraphCount = (int)textFrame.TextRange.Paragraphs().Count;
                    // Paragraph and run indexes are 1-based, so the loops run from 1 to Count
                    // inclusive.
                    for (int paragraphIdx = 1; paragraphIdx <= paragraphCount; paragraphIdx++)
                    {
                        var paragraph = textFrame.TextRange.Paragraphs(paragraphIdx);
                        int runCount = (int)paragraph.Runs().Count;
                        for (int runIdx = 1; runIdx <= runCount; runIdx++)
                        {
                            string fontName = (string)paragraph.Runs(runIdx).Font.Name;
                            string key = fontName.ToLowerInvariant();
                            // The first occurrence wins: if "Arial" is followed by "ARIAL", only
                            // the first is kept, together with the shape name it came from.
                            if (fonts.Exists(info => info.Key == key)) continue;
                            fonts.Add((new PptFontInfo(fontName, name), key, master));
                        }
                    }
                }

                // Nejprve najít kontejner cs=2 na snímku, jinak v předloze; fonty bere až filtr rozsahu níže.
                string? cs2Name = null; bool cs2Master = false;
                // After the first match, cs2Name is set and the remaining shapes are skipped, so a
                // slide match always takes priority over the master.
                foreach (dynamic shape in (System.Collections.IEnumerable)slide.Shapes)
                {
                    if (cs2Name is null)
                    {
                        string shapeName = shape.Name.ToString();
                        if (FontResourcePreview.TryGetCs2Name(out string? configuredCs2))
                        {
                            if (shapeName.Equals(configuredCs2, StringComparison.OrdinalIgnoreCase))
                            { cs2Name = shapeName; cs2Master = false; }
                        }
                    }
                }
                // The master is searched only if the slide had no match, and the break keeps the
                // first match.
                if (cs2Name is null)
                    foreach (dynamic shape in (System.Collections.IEnumerable)owner.SlideMaster.Shapes)
                    {
                        string shapeName = shape.Name.ToString();
                        if (FontResourcePreview.TryGetCs2Name(out string? configuredCs2))
                        {
                            if (shapeName.Equals(configuredCs2, StringComparison.OrdinalIgnoreCase))
                            { cs2Name = shapeName; cs2Master = true; break; }
                        }
                    }

                // The background flag is switched off while the container is read and is restored
                // in finally, even if TakeShape throws.
                bool followedMaster = (bool)slide.FollowMasterBackground;
                if (followedMaster)
                    slide.FollowMasterBackground = false;
                try
                {
                    if (cs2Name is not null)
                    {
                        var cs2Shape = cs2Master ? owner.SlideMaster.Shapes[cs2Name] : slide.Shapes[cs2Name];
                        // Fonts in the container's own text are added without the scope filter,
                        // before any other shape.
                        TakeShape(cs2Shape, cs2Master);
                    }
                }
                finally
                {
                    if (followedMaster)
                        slide.FollowMasterBackground = true;
                }

                // Rozsah výměny dle pravidel; prázdný segment = globální pravidlo.
                Func<dynamic, bool> fromHere;
                // Slide names are looked up ignoring case, and only the first segment counts. A
                // null first segment fails the string pattern and falls through to the match-all
                // filter.
                if (FontResourcePreview.TryGetReplaceCs((string)slide.Name.ToString(), out var segments)
                    && segments.Count > 0 && segments[0] is string firstSegment)
                {
                    // Example: the segment "title" keeps only placeholders whose
                    // PlaceholderFormat.Type is 1 or 3. "mastercont" accepts every shape when a
                    // container was found and no shape otherwise.
                    fromHere = firstSegment switch
                    {
                        "vlajka" => shp => shp.Name.ToString().Contains("vlajka", StringComparison.Ordinal),
                        "subtitle" => shp => (int)shp.Type == MsoPlaceholder && ((int)shp.PlaceholderFormat.Type) == 4,    // ppPlaceholderSubtitle
                        "body" => shp => (int)shp.Type == MsoPlaceholder && ((int)shp.PlaceholderFormat.Type) == 2,        // ppPlaceholderBody
                        "title" => shp => (int)shp.Type == MsoPlaceholder && (((int)shp.PlaceholderFormat.Type) == 3     // ppPlaceholderCenterTitle
                            || ((int)shp.PlaceholderFormat.Type) == 1),                  // ppPlaceholderTitle
                        "mastercont" => _ => cs2Name is not null,
                        _ => _ => true,                              // neznámé jméno kořene → všechno
                    };
                }
                else
                    fromHere = _ => true; // globální pravidlo (prázdný segment)

                foreach (dynamic shape in (System.Collections.IEnumerable)slide.Shapes)
                    if (fromHere(shape)) TakeShape(shape, master: false);
                // The container's child shapes pass through the same filter and inherit the master
                // flag from where the container was found.
                if (cs2Name is not null)
                    foreach (dynamic part in (System.Collections.IEnumerable)(cs2Master ? owner.SlideMaster.Shapes[cs2Name] : slide.Shapes[cs2Name]).Shapes)
                        if (fromHere(part)) TakeShape(part, cs2Master);
                // The result follows the order of first appearance: the container's own text, then
                // the slide's shapes, then the container's children.
                return fonts.Select(entry => entry.Info).ToList();
            }
            finally
            {
                if (ownOpen)
                    SafeClose(owner);
            }
        }, "ListSlideFonts");
    }

    /// <summary>Snímky prezentace: (1-based index, titulek).</summary>
    public IReadOnlyList<(int, string)> ListSlides(string presentationPath)
    {
        return RunOnSta(() =>
        {
            dynamic? application = GetOrCreateInstance();
            dynamic? owner = FindOpenPresentation(application, presentationPath);
            bool ownOpen = owner is null;
            if (ownOpen)
                owner = OpenOwned(application, presentationPath, MsoTrue, MsoFalse, MsoFalse);

            try
            {
                var slides = new List<(int SlideIndex, string Title)>();
                // Each entry pairs the slide's own SlideIndex with the title that SlideTitle
                // produces for it.
                foreach (var slide in owner!.Slides)
                    slides.Add(
                        (
                            (int)((dynamic)slide).SlideIndex,
                            (string)SlideTitle(slide)
                        )
                    );
                return slides;
            }
            finally
            {
                if (ownOpen)
                    SafeClose(owner);
            }
        }, "ListSlides");
    }

}

/// <summary>Nastavení náhledu fontů pro ListSlideFonts: jméno kontejneru cs=2 v předloze a rozsah výměny podle jména snímku.</summary>
public static class FontResourcePreview
{
    /// <summary>
    /// A null or empty value disables the container search in ListSlideFonts.
    /// </summary>
    public static string? Cs2Name { get; set; }
    /// <summary>
    /// Keys are slide names, compared ignoring case. Each value is a list of segments, of which
    /// ListSlideFonts reads only the first.
    /// </summary>
    public static Dictionary<string, IReadOnlyList<string>> ReplaceCs { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static bool TryGetCs2Name([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? name)
    {
        name = Cs2Name;
        // An empty string is treated as unset, just like null.
        return !string.IsNullOrEmpty(name);
    }

    /// <summary>
    /// It returns false for slide names that have no entry, which leaves ListSlideFonts with the
    /// filter that takes every shape.
    /// </summary>
    public static bool TryGetReplaceCs(string slideName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IReadOnlyList<string>? segments)
        => ReplaceCs.TryGetValue(slideName, out segments);
}
