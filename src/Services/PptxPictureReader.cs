/*
 * Reads picture information out of a .pptx package opened as a read-only zip archive. Slide parts
 * are found by resolving relationship ids from ppt/presentation.xml through the matching .rels
 * part. Each picture's r:embed id on a slide is then resolved the same way to a media entry in the
 * package. WithMedia runs the per-slide lookups for ReadPixelSizes and ReadImageBytes, handing
 * each matching shape id and media entry to a callback, while ReadDocumentSize walks every slide
 * in sldIdLst order to build DocumentPicture records and total the media parts. Pixel sizes come
 * from parsing the first bytes of PNG, GIF, BMP or JPEG data, and I/O, zip and XML failures give
 * empty results or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ValdeVo.Services;

/// <summary>
/// Looks inside a .pptx (which is just a zip) for picture parts: the pictures a
/// slide references, their pixel dimensions read from the image headers, and the
/// size of the media stored in the package.
/// </summary>
public static class PptxPictureReader
{
    /// <summary>
    /// P matches presentation and slide elements, A the DrawingML blip and crop elements, R the
    /// relationship-id attributes, and Rel the elements inside .rels parts.
    /// </summary>
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Pixel dimensions for each requested picture on one slide, keyed by DrawingML
    /// shape id. Pictures whose size cannot be read are left out.
    /// </summary>
    public static IReadOnlyDictionary<int, (int Width, int Height)> ReadPixelSizes(
        string pptxPath, int slideId, IReadOnlyCollection<int> shapeIds)
    {
        // A key is added only when the header parsed, so a missing key covers shapes that were
        // absent, unresolvable or in an unrecognised format.
        var result = new Dictionary<int, (int Width, int Height)>();
        WithMedia(pptxPath, slideId, shapeIds, (id, entry) =>
        {
            if (ReadImageSize(entry) is { } size) result[id] = size;
        });
        return result;
    }

    /// <summary>The raw bytes of one picture part, or <c>null</c> if it cannot be found.</summary>
    public static byte[]? ReadImageBytes(string pptxPath, int slideId, int shapeId)
    {
        byte[]? bytes = null;
        // The callback runs at most once because WithMedia marks each shape id as done; if the
        // shape never resolves or the copy throws, bytes stays null.
        WithMedia(pptxPath, slideId, [shapeId], (_, entry) =>
        {
            using Stream s = entry.Open();
            using MemoryStream m = new();
            s.CopyTo(m);
            bytes = m.ToArray();
        });
        return bytes;
    }

    /// <summary>
    /// Matches slideId against the p:sldId id attribute, which is the slide's id value and not its
    /// position. The callback runs while the archive is still open, so it must read the entry
    /// before returning.
    /// </summary>
    private static void WithMedia(string pptxPath, int slideId,
        IReadOnlyCollection<int> shapeIds, Action<int, ZipArchiveEntry> action)
    {
        // An empty request, a missing file or another extension returns without opening anything.
        if (shapeIds.Count == 0
            || !File.Exists(pptxPath)
            || !pptxPath.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
            return;
        // The catch below also swallows these exception types when they are thrown from inside
        // action.
        try
        {
            using FileStream fs = new(pptxPath,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using ZipArchive zip = new(fs, ZipArchiveMode.Read);
            string? id = Load(zip, "ppt/presentation.xml")?.Root?.Element(P + "sldIdLst")
                ?.Elements(P + "sldId").FirstOrDefault(e => (string?)e.Attribute("id") == slideId.ToString())
                ?.Attribute(R + "id")?.Value;
            if (id is null) return;

            // For example, a relationship target of slides/slide3.xml resolves to
            // ppt/slides/slide3.xml.
            string? slidePart = Target(zip, "ppt/presentation.xml", id);
            if (slidePart is null || Load(zip, slidePart) is not { } doc) return;

            // Keeps a shape id from reaching action twice; the first element that resolves wins,
            // and p:pic elements are scanned before p:sp.
            HashSet<int> done = [];
            void Consider(XElement? cNvPr, XElement? blipFill)
            {
                if (!int.TryParse((string?)cNvPr?.Attribute("id"), out int shapeId)
                    || !shapeIds.Contains(shapeId) || done.Contains(shapeId)) return;
                string? embed = blipFill?.Element(A + "blip")?.Attribute(R + "embed")?.Value;
                if (embed is null || Target(zip, slidePart, embed) is not { } media)
                    return;
                ZipArchiveEntry? entry = zip.GetEntry(media);
                if (entry is null) return;
                // The id is marked done only once its entry exists, so an element that fails to
                // resolve doesn't block a later element with the same id.
                done.Add(shapeId);
                action(shapeId, entry);
            }

            foreach (XElement pic in doc.Descendants(P + "pic"))
                Consider(pic.Element(P + "nvPicPr")?.Element(P + "cNvPr"), pic.Element(P + "blipFill"));
            // A shape with a picture fill keeps its a:blipFill inside p:spPr, whereas a p:pic
            // holds p:blipFill as a direct child.
            foreach (XElement sp in doc.Descendants(P + "sp"))
            {
                XElement? blipFill = sp.Element(P + "spPr")?.Element(A + "blipFill");
                Consider(sp.Element(P + "nvSpPr")?.Element(P + "cNvPr"), blipFill);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or XmlException
            or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Lists every picture in the presentation together with the file size and the
    /// total size of the media parts; <c>null</c> if the file cannot be read.
    /// </summary>
    public static DocumentSize? ReadDocumentSize(string pptxPath)
    {
        if (!File.Exists(pptxPath) || !pptxPath.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
            return null;

        try
        {
            using FileStream fs = new(pptxPath,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using ZipArchive zip = new(fs, ZipArchiveMode.Read);

            // Ids keep sldIdLst order, and i + 1 below becomes the 1-based slide number, so a
            // slide that can't be resolved still uses up its number.
            List<string?> ids = Load(zip, "ppt/presentation.xml")?
                .Root?.Element(P + "sldIdLst")?
                .Elements(P + "sldId")
                .Select(e => e.Attribute(R + "id")?.Value)
                .ToList() ?? [];

            List<DocumentPicture> pictures = [];
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] is not { } id) continue;
                if (Target(zip, "ppt/presentation.xml", id) is not { } part) continue;
                if (Load(zip, part) is not { } slide) continue;

                void Add(XElement? cNvPr, XElement? blipFill)
                {
                    string? rel = blipFill?.Element(A + "blip")?.Attribute(R + "embed")?.Value;
                    if (rel is null || Target(zip, part, rel) is not { } media) return;
                    ZipArchiveEntry? entry = zip.GetEntry(media);
                    if (entry is null) return;
                    // blipFill can't be null here, because rel was read through it.
                    XElement? srcRect = blipFill!.Element(A + "srcRect");
                    // True only if an l, t, r or b attribute parses as an integer with absolute
                    // value above 500; l="300" alone gives false, r="-600" gives true.
                    bool hasCrop = srcRect?.Attributes().Any(a =>
                        (a.Name.LocalName is "l" or "t" or "r" or "b")
                        && int.TryParse(a.Value, out int n) && Math.Abs(n) > 500) == true;

                    // A missing or non-numeric id leaves shapeId at 0.
                    int.TryParse((string?)cNvPr?.Attribute("id"), out int shapeId);
                    (int Width, int Height)? size = ReadImageSize(entry);
                    // Bytes is the entry's compressed length, so pictures sharing one media part
                    // each report its full size.
                    pictures.Add(new DocumentPicture(
                        i + 1, shapeId, (string?)cNvPr?.Attribute("name") ?? "", media,
                        entry.CompressedLength, size?.Width, size?.Height, hasCrop));
                }

                foreach (XElement pic in slide.Descendants(P + "pic"))
                    Add(pic.Element(P + "nvPicPr")?.Element(P + "cNvPr"), pic.Element(P + "blipFill"));
                foreach (XElement sp in slide.Descendants(P + "sp"))
                    Add(sp.Element(P + "nvSpPr")?.Element(P + "cNvPr"),
                        sp.Element(P + "spPr")?.Element(A + "blipFill"));
            }

            // How many pictures reference each media part.
            Dictionary<string, int> shared = pictures.GroupBy(p => p.Media)
                .ToDictionary(g => g.Key, g => g.Count());

            // Every media part in the package counts, referenced or not.
            var mediaEntries = zip.Entries
                .Where(e => e.FullName.StartsWith("ppt/media/", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Compressed lengths are summed so the total is measured in stored bytes, like the
            // file length passed next to it.
            long pictureBytes = mediaEntries.Sum(e => e.CompressedLength);

            // shared has a key for every picture's Media, so the lookup can't miss; two pictures
            // pointing at the same part each get SharedBy 2.
            return new DocumentSize(new FileInfo(pptxPath).Length, pictureBytes,
                mediaEntries.Count,
                pictures.Select(p => p with { SharedBy = shared[p.Media] }).ToList());
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or XmlException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Returns null when the part is absent; malformed XML throws XmlException, which both public
    /// callers catch.
    /// </summary>
    private static XDocument? Load(ZipArchive zip, string part)
    {
        ZipArchiveEntry? entry = zip.GetEntry(part);
        if (entry is null) return null;
        using Stream stream = entry.Open();
        return XDocument.Load(stream);
    }

    /// <summary>
    /// Resolves a relationship target against its part's directory; external
    /// targets give <c>null</c>.
    /// </summary>
    private static string? Target(ZipArchive zip, string part, string relId)
    {
        // For ppt/slides/slide1.xml, dir is ppt/slides and the rels part is
        // ppt/slides/_rels/slide1.xml.rels; a part with no slash looks in _rels at the root.
        string dir = part.Contains('/') ? part[..part.LastIndexOf('/')] : "";
        string name = part[(part.LastIndexOf('/') + 1)..];
        XDocument? rel = Load(zip, (dir.Length > 0 ? dir + "/" : "") + "_rels/" + name + ".rels");
        string? target = rel?.Root?.Elements(Rel + "Relationship")
            .FirstOrDefault(e => (string?)e.Attribute("Id") == relId)?.Attribute("Target")?.Value;
        // An unknown id and an external target both give null.
        if (target is null || (string?)rel!.Root!.Elements(Rel + "Relationship")
            .First(e => (string?)e.Attribute("Id") == relId).Attribute("TargetMode") == "External")
            return null;

        // A leading slash makes the target relative to the package root rather than to dir.
        if (target.StartsWith('/')) return target.TrimStart('/');
        List<string> parts = dir.Length > 0 ? [.. dir.Split('/')] : [];
        foreach (string seg in target.Split('/'))
        {
            // Tracing ../media/image1.png from ppt/slides: ".." pops to ppt, and the result is
            // ppt/media/image1.png. A ".." at the root is dropped.
            if (seg == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (seg != ".") parts.Add(seg);
        }
        return string.Join('/', parts);
    }

    /// <summary>Pixel dimensions of a picture part, read from its fixed header.</summary>
    private static (int Width, int Height)? ReadImageSize(ZipArchiveEntry entry)
    {
        using Stream raw = entry.Open();
        using MemoryStream copy = new();
        // The JPEG branch sets Position, and a zip entry stream can't seek, so the bytes are
        // copied into a MemoryStream first.
        raw.CopyTo(copy);
        copy.Position = 0;
        return ReadImageSize(copy);
    }

    public static (int Width, int Height)? ReadImageSize(Stream stream)
    {
        // A single Read may return fewer than 32 bytes, so each format checks n against the
        // furthest offset it uses.
        byte[] head = new byte[32];
        int n = stream.Read(head, 0, head.Length);

        // PNG: width and height in the IHDR chunk, big-endian.
        if (n >= 24 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47)
            return (BigEndian(head, 16), BigEndian(head, 20));

        // https://www.w3.org/Graphics/GIF/spec-gif89a.txt
        if (n >= 10 && head[0] == 'G' && head[1] == 'I' && head[2] == 'F')
            return (head[6] | (head[7] << 8), head[8] | (head[9] << 8));

        // BMP: little-endian, and a negative (top-down) height must be made absolute.
        if (n >= 26 && head[0] == 'B' && head[1] == 'M')
            return (BitConverter.ToInt32(head, 18), Math.Abs(BitConverter.ToInt32(head, 22)));

        // JPEG: walk segments from the front until a start-of-frame marker.
        if (n >= 4 && head[0] == 0xFF && head[1] == 0xD8)
        {
            // Skips the two-byte start-of-image marker; this needs a seekable stream.
            stream.Position = 2;
            byte[] seg = new byte[8];
            // Each segment starts with 0xFF, a marker byte and a big-endian length that counts its
            // own two bytes.
            while (stream.Read(seg, 0, 4) == 4)
            {
                if (seg[0] != 0xFF) return null;
                int marker = seg[1], len = (seg[2] << 8) | seg[3];
                // C4, C8 and CC fall in this range but are not frame headers, so they are skipped
                // like any other segment.
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                {
                    if (stream.Read(seg, 0, 5) != 5) return null;
                    // The frame payload is a precision byte, then height, then width, so the two
                    // are swapped into (width, height).
                    return ((seg[3] << 8) | seg[4], (seg[1] << 8) | seg[2]);
                }
                // A length below 2 would leave Position unchanged or move it backwards, so the
                // walk stops instead.
                if (len < 2) return null;
                stream.Position += len - 2;
            }
        }

        return null;
    }

    /// <summary>
    /// Packs four bytes into a big-endian int; 00 00 01 00 gives 256.
    /// </summary>
    private static int BigEndian(byte[] b, int i) =>
        (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
}

/// <summary>
/// Slide is 1-based and Media is the zip entry path. SharedBy defaults to 1, and ReadDocumentSize
/// replaces it with the real count.
/// </summary>
public record DocumentPicture(
    int Slide, int ShapeId, string ShapeName, string Media,
    long Bytes, int? PixelWidth, int? PixelHeight, bool HasCrop, int SharedBy = 1);
