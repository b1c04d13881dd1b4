/*
 * Opens a presentation through a PowerPoint COM instance and reads it in two ways. One pass
 * records position, size, rotation, fill and line values for every readable shape. The other
 * records the font name, size and bold state of text runs in text frames and table cells. Both
 * passes walk slides and shapes by 1-based index and swallow errors per property, shape or slide,
 * so one bad object does not end the scan. They turn a COMException into an
 * InvalidOperationException and hand the opened presentation to SafeClose in finally. When the
 * font pass cannot open or count the slides, a fallback reads the slide XML parts directly from
 * the file as a zip archive using regular expressions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ValdeVo.Models;

namespace ValdeVo.Services;

/// <summary>
/// Дополнения к PptComService: анализ общих свойств объектов и шрифтов через COM.
/// </summary>
public partial class PptComService
{
    // -----------------------------------------------------------------------
    //  Анализ общих свойств объектов
    // -----------------------------------------------------------------------

    /// <summary>Фигуры с общими свойствами, собранные AnalyzeSlideShapes (одной пачкой).</summary>
    public event Action<List<PptSlideInfo>>? ShapesPropertiesLoaded;

    /// <summary>
    /// Tags every message from this part with the "analyze" category, so both passes write to the
    /// same diagnostic stream.
    /// </summary>
    static void Log(string message) => PptDiagnosticLog.Write("analyze", message);

    /// <summary>
    /// Перебирает фигуры всех слайдов через COM и собирает значения
    /// общих свойств.
    /// </summary>
    public List<PptSlideInfo> AnalyzeSlideShapes(string filePath)
    {
        // shapesResult is returned to the caller, while batch feeds the ShapesPropertiesLoaded
        // event; both receive the same objects in the same order.
        var shapesResult = new List<PptSlideInfo>();
        List<PptSlideInfo>? batch = null;
        dynamic? ppt = null;
        dynamic? openedPres = null;
        try
        {
            // Only openedPres is passed to SafeClose in finally; ppt itself is not released in
            // this method.
            ppt = GetOrCreateInstance();
            openedPres = OpenOwned(ppt, filePath, MsoTrue, MsoFalse, MsoFalse);

            // Проверяем, доступен ли COM-сёрфейс PowerPoint.
            try { _ = ppt.Name; }
            catch (Exception ex) { throw new InvalidOperationException($"PowerPoint не доступен: {ex.Message}"); }

            dynamic slides = openedPres.Slides;
            // With zero slides the loop below never runs, so the percentage division by slideCount
            // is never reached.
            int slideCount = slides.Count;
            Log($"AnalyzeSlideShapes: {slideCount} слайдов");
            batch = new List<PptSlideInfo>();
            int lastLoggedProgress = 0;
            var sw = Stopwatch.StartNew();
            for (int si = 1; si <= slideCount; si++)
            {
                try
                {
                    // Integer percent of slides done: with 25 slides, slide 3 gives 12 (logged,
                    // since 12 - 0 >= 10), slide 5 gives 20 (skipped, only 8 above 12) and slide 6
                    // gives 24 (logged).
                    int progress = si * 100 / slideCount;

                    dynamic slide = slides[si];
                    dynamic? shapes = null;
                    try { shapes = slide.Shapes; }
                    catch (Exception exShapes)
                    {
                        Log($"Слайд {si}: Shapes недоступны ({exShapes.Message})");
                        // A slide whose Shapes collection cannot be read is skipped entirely; it
                        // adds nothing and does not stop the loop.
                        continue;
                    }
                    int totalShapes = 0;
                    try { totalShapes = shapes.Count; }
                    catch (Exception exShapeCount)
                    {
                        Log($"Слайд {si}: Shapes.Count недоступен ({exShapeCount.Message})");
                        continue;
                    }

                    for (int shi = 1; shi <= totalShapes; shi++)
                    {
                        try
                        {
                            dynamic shape = shapes[shi];
                            int shapeId = 0;
                            string shapeName = "";
                            float width = 0, height = 0, left = 0, top = 0;
                            float rotation = 0;
                            int fillVisible = 0, fillTransparency = 0;
                            float lineWeight = 0;

                            // Each property is read in its own try, so a shape that rejects one
                            // property still yields a record with the default 0 or empty value for
                            // that field.
                            try { shapeId = (int)shape.Id; } catch { }
                            try { shapeName = (string)shape.Name ?? ""; } catch { }
                            try { width = (float)shape.Width; } catch { }
                            try { height = (float)shape.Height; } catch { }
                            try { left = (float)shape.Left; } catch { }
                            try { top = (float)shape.Top; } catch { }
                            try { rotation = (float)shape.Rotation; } catch { }
                            try { fillVisible = (int)shape.Fill.Visible; } catch { }
                            try { fillTransparency = (int)(float)shape.Fill.Transparency; } catch { }
                            try { lineWeight = (float)shape.Line.Weight; } catch { }

                            // si is 1-based, matching PowerPoint's collection indexing.
                            var info = new PptSlideInfo(si, shapeId, shapeName, width, height, left, top, rotation, fillVisible, fillTransparency, lineWeight);
                            shapesResult.Add(info);
                            batch.Add(info);
                        }
                        catch (Exception exShape)
                        {
                            // A failure here drops only this shape; the shapes after it on the
                            // slide are still read.
                            Log($"  Ошибка при обработке фигуры {shi}: {exShape.Message}");
                        }
                    }

                    // Logs roughly once per 10 percent, and always on the last slide, where
                    // progress reaches 100.
                    if (progress == 100 || (progress - lastLoggedProgress) >= 10)
                    {
                        Log($"AnalyzeSlideShapes: слайд {si}/{slideCount} ({progress}%) t={sw.Elapsed.TotalMilliseconds:F0}ms");
                        lastLoggedProgress = progress;
                    }
                }
                catch (Exception exSlide)
                {
                    Log($"Ошибка при обработке слайда {si}: {exSlide.Message}");
                }
            }

            sw.Stop();

            // The event fires once after the whole scan, and not at all when no shape was
            // collected, so subscribers never receive an empty list.
            if (batch.Count > 0)
                ShapesPropertiesLoaded?.Invoke(batch);

            Log($"AnalyzeSlideShapes завершён: {shapesResult.Count} фигур t={sw.Elapsed.TotalMilliseconds:F0}ms");

            return shapesResult;
        }
        catch (COMException comEx)
        {
            // Only COM failures are rewrapped, keeping just the message; the
            // InvalidOperationException from the availability check and other exceptions pass
            // through unchanged.
            throw new InvalidOperationException($"COM-ошибка при анализе фигур: {comEx.Message}");
        }
        finally
        {
            // Runs on success and on failure, so a presentation opened before an error is still
            // handed to SafeClose.
            SafeClose(openedPres);
        }
    }

    // -----------------------------------------------------------------------
    //  Анализ шрифтов
    //  Для каждого текстового фрейма в каждой фигуре на каждом слайде
    //  через COM извлекает имя шрифта, размер и жирность.
    // -----------------------------------------------------------------------

    /// <summary>
    /// Собирает сведения о шрифтах всех текстовых блоков всех слайдов.
    /// </summary>
    public List<PptFontInfo> AnalyzeSlideFonts(string filePath)
        => AnalyzeSlideFonts(filePath, null);

    /// <summary>
    /// Also marks each run as allowed when its font name is in allowedFonts; the one-argument form
    /// passes null, which yields an empty set, so no font is marked allowed.
    /// </summary>
    public List<PptFontInfo> AnalyzeSlideFonts(string filePath, List<string>? allowedFonts)
    {
        dynamic? ppt = null;
        dynamic? openedPres = null;
        try
        {
            ppt = GetOrCreateInstance();
            int slideCount;
            // If opening the file or reading the slide count throws, the COM pass is abandoned and
            // the file is parsed as a zip; finally still runs for whatever openedPres holds.
            try
            {
                openedPres = OpenOwned(ppt, filePath, MsoTrue, MsoFalse, MsoFalse);
                dynamic slides = openedPres.Slides;
                slideCount = (int)slides.Count;
            }
            catch (Exception rawAccessEx)
            {
                Log($"AnalyzeSlideFonts raw-access fallback: {rawAccessEx.Message}");
                return AnalyzeSlideFontsViaRawAccess(filePath, allowedFonts);
            }

            Log($"AnalyzeSlideFonts: {slideCount} слайдов");
            var result = new List<PptFontInfo>();
            // Names are trimmed and blank ones dropped; the comparer ignores case, so "Arial " in
            // the list matches a run font "ARIAL", while the run font itself is compared
            // untrimmed.
            var allowed = new HashSet<string>((allowedFonts ?? new List<string>())
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => f.Trim().ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);

            for (int si = 1; si <= slideCount; si++)
            {
                int slideIndex = si;
                // Local function capturing result, allowed and slideIndex; it is reused for text
                // frames and for every table cell.
                void ProcessTextRange(dynamic textRange, string name)
                {
                    // Deduplication is per text range: a given font, size and bold combination is
                    // reported once per frame or cell, but again in another shape or cell.
                    var seenRuns = new HashSet<(string font, float size, bool bold)>();
                    int runCount = (int)textRange.Runs.Count;
                    for (int ri = 1; ri <= runCount; ri++)
                    {
                        // A run that fails to read is skipped silently; whitespace-only runs are
                        // skipped before any font property is read.
                        try
                        {
                            dynamic run = textRange.Runs[ri];
                            string text = (string)run.Text;
                            if (string.IsNullOrWhiteSpace(text)) continue;
                            string fontName = (string)run.Font.Name;
                            // Size is rounded to one decimal before deduping, so 11.96 and 12.04
                            // both become 12 and count as one entry.
                            float fontSize = (float)Math.Round((float)run.Font.Size, 1);
                            bool bold = (int)run.Font.Bold == MsoTrue;
                            if (!seenRuns.Add((fontName, fontSize, bold))) continue;
                            // The preview turns line breaks into spaces and is cut to at most 40
                            // characters.
                            string preview = text.Trim().Replace('\r', ' ').Replace('\n', ' ');
                            result.Add(new PptFontInfo(
                                slideIndex,
                                name,
                                preview[..Math.Min(40, preview.Length)],
                                fontName, fontSize, bold,
                                allowed.Contains(fontName)));
                        }
                        catch { }
                    }
                }

                try
                {
                    // The slide is fetched again by index from openedPres on each iteration.
                    dynamic openedSlides = openedPres.Slides;
                    dynamic slide = openedSlides[si];
                    dynamic shapes = slide.Shapes;
                    int totalShapes = (int)shapes.Count;

                    for (int shi = 1; shi <= totalShapes; shi++)
                    {
                        try
                        {
                            dynamic shape = shapes[shi];
                            string shapeName = "";
                            try { shapeName = (string)shape.Name ?? ""; } catch { }

                            bool hasTextFrame = false;
                            try { hasTextFrame = shape.HasTextFrame == MsoTrue; } catch { }
                            if (hasTextFrame)
                            {
                                dynamic textFrame = shape.TextFrame;
                                bool hasText = false;
                                try { hasText = textFrame.HasText == MsoTrue; } catch { }
                                // continue moves to the next shape, so a text frame without text
                                // also skips the table check below for that shape.
                                if (!hasText) continue;

                                dynamic textRange = textFrame.TextRange;
                                ProcessTextRange(textRange, shapeName);
                            }

                            bool hasTable = false;
                            try { hasTable = shape.HasTable == MsoTrue; } catch { }
                            if (hasTable)
                            {
                                dynamic table = shape.Table;
                                // Row and column counts are re-read from COM on each loop test;
                                // each cell is labelled with the shape name and its 1-based row
                                // and column, and a failing cell is skipped on its own.
                                for (int row = 1; row <= (int)table.Rows.Count; row++)
                                    for (int col = 1; col <= (int)table.Columns.Count; col++)
                                    try { ProcessTextRange(table.Cell(row, col).Shape.TextFrame.TextRange, $"{shapeName} [{row},{col}]"); } catch { }
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception exSlide) { Log($"Ошибка при обработке слайда {si}: {exSlide.Message}"); }
            }

            return result;
        }
        catch (COMException comEx)
        {
            // As in the shape pass, only COM failures are rewrapped, and only their message is
            // kept.
            throw new InvalidOperationException($"COM ошибка при анализе шрифтов: {comEx.Message}");
        }
        finally
        {
            SafeClose(openedPres);
        }
    }

    /// <summary>
    /// Reads the .pptx as a zip without PowerPoint, scanning each slide XML part with one
    /// alternation regex and carrying the last seen bold flag, typeface and size forward onto each
    /// following text run.
    /// </summary>
    private static List<PptFontInfo> AnalyzeSlideFontsViaRawAccess(string filePath, List<string>? allowedFonts)
    {
        // Rows are collected unfiltered and deduplicated only at the end, keeping the first row
        // per slide, font, size and bold combination.
        var result = new List<PptFontInfo>();
        // Here names are neither trimmed nor filtered, only compared case-insensitively.
        var allowed = new HashSet<string>(allowedFonts ?? [], StringComparer.OrdinalIgnoreCase);
        var slidePartPattern = new System.Text.RegularExpressions.Regex(@"/slides/slide(?<n>\d+)\.xml$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        // Each match is one of four kinds: the start of run properties (its attributes captured by
        // lookahead), a latin typeface, a size attribute, or the text of an a:t element that
        // directly follows a closing >.
        var fontAttributePattern = new System.Text.RegularExpressions.Regex("<a:rPr(?=(?<rpr>[^>]*))|latin typeface=\"(?<font>[^\"]+)\"|sz=\"(?<size>\\d+)\"|><a:t>(?<text>[^<]+)</a:t>", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.Compiled);

        using var archive = System.IO.Compression.ZipFile.OpenRead(filePath);
        // Entries are visited in archive order, not in slide number order.
        foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            string xml;
            using (var stream = entry.Open())
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                xml = reader.ReadToEnd();

            // The slide number comes from the part name, so ppt/slides/slide7.xml gives 7; a name
            // that does not fit the pattern leaves 0.
            int slideIndex = 0;
            var slideMatch = slidePartPattern.Match(entry.FullName);
            if (slideMatch.Success) int.TryParse(slideMatch.Groups["n"].Value, out slideIndex);

            var matches = fontAttributePattern.Matches(xml);
            // Font, size and bold state reset for every slide part but persist across runs inside
            // it, so a run with no typeface of its own inherits the previous one.
            string currentFont = "";
            float currentSize = 0;
            bool currentBold = false;
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                // Bold is recomputed at each a:rPr from b="1" or b="true" among its attributes,
                // and becomes false when b is absent.
                if (match.Groups["rpr"].Success) { currentBold = System.Text.RegularExpressions.Regex.IsMatch(match.Groups["rpr"].Value, "\\sb=\"(1|true)\""); continue; }
                if (match.Groups["font"].Success) { currentFont = match.Groups["font"].Value; continue; }
                // sz is in hundredths of a point: sz="1800" gives 18, and an unparsable value
                // gives 0.
                if (match.Groups["size"].Success) { currentSize = float.TryParse(match.Groups["size"].Value, out var size) ? size / 100f : 0; continue; }
                // Text is recorded only once some typeface has been seen in this part.
                if (!match.Groups["text"].Success || string.IsNullOrWhiteSpace(match.Groups["text"].Value) || string.IsNullOrWhiteSpace(currentFont)) continue;

                // The shape name column holds the part file name, such as slide7, since the XML
                // pass does not identify shapes.
                result.Add(new PptFontInfo(slideIndex, Path.GetFileNameWithoutExtension(entry.FullName), match.Groups["text"].Value.Trim() is { Length: > 0 } preview ? preview[..Math.Min(40, preview.Length)] : "", currentFont, currentSize, currentBold, allowed.Contains(currentFont)));
            }
        }

        // Дедупликация по слайду + шрифту + размеру + жирности.
        return result.GroupBy(f => (f.SlideIndex, f.FontName, f.FontSize, f.IsBold)).Select(g => g.First()).ToList();
    }
}
