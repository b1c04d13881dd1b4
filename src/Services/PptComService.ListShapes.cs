/*
 * Lists the shapes of one slide as ShapeEntry records, each with an address, a slash-joined path,
 * geometry, a text preview, table size and picture info. The COM work runs inside OnSlide, whose
 * callback also returns the slide's id. Each optional COM property read that fails falls back to a
 * default value instead of aborting the listing. Afterwards, pixel sizes for pictures are read
 * from the presentation file by slide id and shape id, and merged into copies of the matching
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public IReadOnlyList<ShapeEntry> ListShapes(string presentationPath, int slideIndex)
    {
        var result = OnSlide<(IReadOnlyList<ShapeEntry> Entries, int SlideId)>(
            presentationPath,
            slideIndex,
            false,
            (dynamic slide) =>
            {
                int currentSlideId = 0;
                // Stays 0 if the read throws; a 0 id later skips the pixel lookup entirely.
                try { currentSlideId = (int)slide.SlideID; }
                catch
                {
                }

                List<(dynamic Shape, IReadOnlyList<string> Path)> flat = FlattenShapesWithPath(slide.Shapes);
                // Names are collected up front so the total count of each name on the slide is
                // known while iterating.
                var names = flat.Select(s => (string)s.Shape.Name).ToList();
                var nameCounts = new Dictionary<string, int>();
                var entries = new List<ShapeEntry>(flat.Count);
                for (var i = 0; i < flat.Count; i++)
                {
                    dynamic shape = flat[i].Shape;
                    var name = names[i];
                    // Running 1-based position among same-named shapes seen so far: the third
                    // shape named "Title" gets 3.
                    nameCounts[name] = nameCounts.GetValueOrDefault(name) + 1;

                    var hasText = false;
                    var textPreview = "";
                    try
                    {
                        if ((int)shape.HasTextFrame == MsoTrue)
                        {
                            var text = (string)shape.TextFrame2.TextRange.Text;
                            hasText = text.Length > 0;
                            // At most 60 characters are kept before the replacements, so a preview
                            // with breaks can grow longer than 60; paragraph and line breaks
                            // become visible markers.
                            textPreview = text[..Math.Min(60, text.Length)]
                                .Replace("\r", " ¶ ")
                                .Replace("\v", " ↵ ");
                        }
                    }
                    catch
                    {
                    }

                    // Each property gets its own try so one failing read leaves only that value at
                    // 0.
                    int shapeType = 0, id = 0, tableRowCount = 0, tableColumnCount = 0;
                    try { shapeType = (int)shape.Type; }
                    catch
                    {
                    }
                    try { id = (int)shape.Id; }
                    catch
                    {
                    }
                    try
                    {
                        if ((int)shape.HasTable == MsoTrue)
                        {
                            tableRowCount = (int)shape.Table.Rows.Count;
                            tableColumnCount = (int)shape.Table.Columns.Count;
                        }
                    }
                    catch
                    {
                    }

                    // Total number of shapes with this name on the slide, unlike nameCounts, which
                    // is the running position.
                    var occurrence = names.Count(n => n == name);
                    // Voorkeur: stabiele adressering (id + naam) boven naam + volgorde
                    // — zie ShapeAddress voor de waarom.
                    var address = id > 0
                        ? ShapeAddress.FormatStable(name, occurrence, id)
                        : ShapeAddress.Format(name, nameCounts[name], occurrence);
                    PictureInfo picture = ReadPictureInfo(shape);

                    entries.Add(new ShapeEntry(
                        address,
                        name,
                        string.Join("/", flat[i].Path),
                        shapeType,
                        (float)shape.Left,
                        (float)shape.Top,
                        (float)shape.Width,
                        (float)shape.Height,
                        hasText,
                        textPreview,
                        id,
                        tableRowCount,
                        tableColumnCount,
                        picture));
                }
                return ((IReadOnlyList<ShapeEntry>)entries, currentSlideId);
            },
            "ListShapes");

        var shapes = result.Entries;
        var slideId = result.SlideId;

        // Pixelafmetingen worden uit het presentatiebestand gelezen; ontbreekt
        // iets, dan blijven de velden leeg.
        var picturesNeedingPixels = shapes
            .Where(e => e.Picture != null && e.Id > 0)
            .Select(e => e.Id)
            .ToList();
        // No picture with a usable id, or the slide id is unknown: the COM result is returned
        // unchanged.
        if (picturesNeedingPixels.Count == 0 || slideId == 0) return shapes;

        var pixels = PptxPictureReader.ReadPixelSizes(presentationPath, slideId, picturesNeedingPixels);
        if (pixels.Count == 0) return shapes;

        // Records are copied with `with`, so only pictures that have a pixel entry change; Item1
        // is the width and Item2 the height.
        return shapes.Select(e =>
        {
            var existing = e.Picture;
            if (existing is null) return e;
            if (!pixels.TryGetValue(e.Id, out var wh)) return e;
            return e with { Picture = existing with { PixelWidth = wh.Item1, PixelHeight = wh.Item2 } };
        }).ToList();
    }
}
