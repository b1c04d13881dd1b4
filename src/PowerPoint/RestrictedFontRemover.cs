/*
 * Finds embedded fonts in a PPTX whose fsType licence bits forbid editing, and can delete them.
 * Inspect opens the package read-only and lists every matching font style. Remove runs Inspect
 * first and reopens the file for writing only when something matched. It then detaches each
 * matching data reference, deletes its part, prunes emptied font entries and an emptied list, and
 * saves. Both paths read each font part's first 34 bytes through the private ReadFsType, which
 * hands them to the span overload for validation.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace ValdeVo.PowerPoint;

// 임베디드 폰트의 fsType에 "편집 가능" 비트(0x0008)가 꺼져 있고 제한/미리보기 비트가 켜진 폰트를 파일에서 제거한다.
public static class RestrictedFontRemover
{
    private const ushort RestrictedLicense = 0x0002;
    private const ushort PreviewAndPrint = 0x0004;
    private const ushort Editable = 0x0008;

    /// <summary>
    /// Style holds the XML local name of the style element that referenced the part; FsType holds
    /// the raw flags.
    /// </summary>
    public sealed record RemovedFont(string Typeface, string Style, ushort FsType);

    // PPTX 안의 EOT 머리부: [0..3] 전체 크기, [8..11] 버전, [32..33] fsType.
    public static ushort? ReadFsType(ReadOnlySpan<byte> header, long length)
    {
        if (header.Length < 34) return null;
        var size = BitConverter.ToUInt32(header[0..4]);
        var headerSize = BitConverter.ToUInt32(header[8..12]);
        // The recorded total size must equal the real part length, and the version field must be
        // one of three accepted values; otherwise the bytes are not treated as this header and
        // null is returned.
        if ((long)size != length || headerSize is not (0x00010000u or 0x00020001u or 0x00020002u)) return null;
        return BitConverter.ToUInt16(header[32..34]);
    }

    /// <summary>
    /// Example: 0x0002 has the editable bit clear and the restricted bit set, so true; 0x000A has
    /// the editable bit set, so false; 0x0000 sets no bits, so false.
    /// </summary>
    public static bool BlocksEditing(ushort fsType) =>
        (fsType & Editable) == 0 && (fsType & (RestrictedLicense | PreviewAndPrint)) != 0;

    // 수정하면 PPTX는 다시 저장된다.
    public static IReadOnlyList<RemovedFont> Remove(string pptxPath)
    {
        // The read-only scan avoids opening for write and resaving when nothing would change.
        if (Inspect(pptxPath).Count == 0) return Array.Empty<RemovedFont>();
        var removed = new List<RemovedFont>();
        using var document = PresentationDocument.Open(pptxPath, true);
        var presentationPart = document.PresentationPart!;
        var fontList = presentationPart.Presentation.EmbeddedFontList;
        if (fontList is null) return removed;
        // Both loops iterate over ToList snapshots, so removing elements during the loop does not
        // disturb enumeration.
        foreach (var embeddedFont in fontList.Elements<EmbeddedFont>().ToList())
        {
            var name = embeddedFont.Font?.Typeface?.Value ?? "(이름 없음)";
            foreach (var dataId in embeddedFont.ChildElements.OfType<EmbeddedFontDataIdType>().ToList())
            {
                var id = dataId.Id?.Value;
                if (id is null) continue;
                var part = presentationPart.GetPartById(id);
                if (part is null) continue;
                var fsType = ReadFsType(part);
                // Parts with an unreadable header (null) are kept.
                if (fsType is not { } flags || !BlocksEditing(flags)) continue;
                dataId.Remove();
                // The same relationship id both locates the part and deletes it, after its
                // referencing element is detached.
                presentationPart.DeletePart(id);
                removed.Add(new RemovedFont(name, dataId.LocalName, flags));
            }
            // 폰트의 스타일 항목(Regular/Italic/Bold)이 하나도 남지 않으면 빈 껍데기가 되므로 같이 제거한다.
            if (!embeddedFont.ChildElements.OfType<EmbeddedFontDataIdType>().Any())
                embeddedFont.Remove();
        }
        // An emptied font list is dropped as well.
        if (!fontList.HasChildren) fontList.Remove();
        presentationPart.Presentation.Save();
        return removed;
    }

    // 아무것도 건드리지 않고 차단 폰트만 찾아 돌려준다.
    public static IReadOnlyList<RemovedFont> Inspect(string pptxPath)
    {
        var removed = new List<RemovedFont>();
        using var document = PresentationDocument.Open(pptxPath, false);
        var fontList = document.PresentationPart?.Presentation.EmbeddedFontList;
        if (fontList is null) return removed;
        foreach (var embeddedFont in fontList.Elements<EmbeddedFont>())
        {
            foreach (var dataId in embeddedFont.ChildElements.OfType<EmbeddedFontDataIdType>())
            {
                var id = dataId.Id?.Value;
                if (id is null) continue;
                var part = document.PresentationPart!.GetPartById(id);
                if (part is null) continue;
                var fsType = ReadFsType(part);
                if (fsType is not { } flags || !BlocksEditing(flags)) continue;
                removed.Add(new RemovedFont(embeddedFont.Font?.Typeface?.Value ?? "(이름 없음)", dataId.LocalName, flags));
            }
        }
        return removed;
    }

    private static ushort? ReadFsType(OpenXmlPart fontPart)
    {
        using var stream = fontPart.GetStream(FileMode.Open, FileAccess.Read);
        var header = new byte[34];
        var offset = 0;
        // Stream.Read may return fewer bytes than requested, so reading repeats until 34 bytes
        // arrive; a part shorter than that yields null.
        while (offset < header.Length)
        {
            var read = stream.Read(header, offset, header.Length - offset);
            if (read <= 0) return null;
            offset += read;
        }
        return ReadFsType(header, stream.Length);
    }
}
