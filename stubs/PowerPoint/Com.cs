// Stand-in for PowerPoint's COM object model, used on Linux tests; not a rebuild of PowerPoint.
// This file: the COM-like plumbing (tri-states, argument conversion, collections, members that
// are property, call and indexer alike) and the image bytes the stand-in reads and writes.
using System.Buffers.Binary;
using System.Collections;
using System.Dynamic;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;

namespace PowerPointStandIn;

/// <summary>An MsoTriState as COM hands it out (-1 true, 0 false); it reads as int or as bool.</summary>
public readonly struct TriState : IEquatable<TriState>
{
    /// <summary>
    /// Only -1 and 0 can be held here, from a bool or the struct's default value; PowerPoint's
    /// MsoTriState also has msoCTrue (1), msoTriStateMixed (-2) and msoTriStateToggle (-3), which
    /// this stub never hands out.
    /// </summary>
    readonly int value;
    public TriState(bool on) => value = on ? -1 : 0;
    public static implicit operator int(TriState t) => t.value;
    public static implicit operator bool(TriState t) => t.value != 0;
    public static bool operator ==(TriState a, int b) => a.value == b;
    public static bool operator !=(TriState a, int b) => a.value != b;
    public bool Equals(TriState other) => other.value == value;
    public override bool Equals(object? obj) => obj is TriState t && t.value == value || obj is int i && i == value;
    public override int GetHashCode() => value;
    public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Base for objects whose members are used as property, call and indexer alike
/// (<c>Paragraphs.Count</c>, <c>Paragraphs(i, 1)</c>, <c>Rows(i).Height</c>).
/// </summary>
public abstract class ComObject : DynamicObject
{
    internal virtual bool Member(string name, object?[] args, out object? result)
    {
        result = null;
        return false;
    }

    public override bool TryGetMember(GetMemberBinder binder, out object? result) => Member(binder.Name, [], out result);

    public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result) =>
        Member(binder.Name, args ?? [], out result);
}

/// <summary>A 1-based COM collection: Count, [i], Item(i), foreach.</summary>
public class ComList<T> : IEnumerable where T : class
{
    readonly Func<IReadOnlyList<T>> items;
    internal ComList(Func<IReadOnlyList<T>> items) => this.items = items;
    /// <summary>A snapshot, taken under the stand-in's lock (tests may open windows from their own thread).</summary>
    internal IReadOnlyList<T> All
    {
        get
        {
            lock (Application.Sync) return items().ToList();
        }
    }

    public int Count => All.Count;
    [System.Runtime.CompilerServices.IndexerName("Index")]
    public T this[int index] => Item(index);

    /// <summary>
    /// Only a 1-based number is accepted in this stub, and an out-of-range one throws a
    /// COMException; PowerPoint's Presentations.Item also takes a presentation's name.
    /// </summary>
    public T Item(int index)
    {
        var all = All;
        if (index < 1 || index > all.Count) throw V.Fail($"The index {index} is out of range (1..{all.Count}).");
        return all[index - 1];
    }

    public IEnumerator GetEnumerator() => All.GetEnumerator();
}

/// <summary>Argument conversions and small XML helpers.</summary>
static class V
{
    internal const double Emu = 12700;
    internal const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    internal static int I(object? v) => v switch
    {
        null => 0,
        bool b => b ? -1 : 0,
        TriState t => t,
        int i => i,
        Enum e => Convert.ToInt32(e, CultureInfo.InvariantCulture),
        IConvertible c => (int)Math.Round(Convert.ToDouble(c, CultureInfo.InvariantCulture)),
        _ => throw new ArgumentException($"Not a number: {v}"),
    };

    internal static float F(object? v) => v switch
    {
        TriState t => (int)t,
        IConvertible c => Convert.ToSingle(c, CultureInfo.InvariantCulture),
        _ => throw new ArgumentException($"Not a number: {v}"),
    };

    internal static bool On(object? v) => I(v) != 0;
    internal static string S(object? v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
    internal static float Pt(long emu) => (float)(emu / Emu);
    internal static long ToEmu(double pt) => (long)Math.Round(pt * Emu);
    internal static COMException Fail(string message) => new(message, unchecked((int)0x80004005));

    internal static string? Attr(this OpenXmlElement e, string name)
    {
        foreach (var a in e.GetAttributes())
            if (a.LocalName == name && string.IsNullOrEmpty(a.NamespaceUri)) return a.Value;
        return null;
    }

    internal static void SetAttr(this OpenXmlElement e, string name, string? value)
    {
        if (value == null) e.RemoveAttribute(name, "");
        else e.SetAttribute(new OpenXmlAttribute(name, "", value));
    }

    internal static long LongAttr(this OpenXmlElement? e, string name, long fallback) =>
        e != null && long.TryParse(e.Attr(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    internal static string Str(long n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>Removes children of the given types and adds <paramref name="child"/> in its schema place.</summary>
    internal static T Put<T>(OpenXmlCompositeElement parent, T child, params Type[] replaces) where T : OpenXmlElement
    {
        foreach (var old in parent.ChildElements.Where(c => c.GetType() == typeof(T) || replaces.Contains(c.GetType())).ToList())
            old.Remove();
        parent.AddChild(child);
        return child;
    }

    /// <summary>Copies attributes and children of one text-character-properties element into a new one.</summary>
    internal static T CopyAs<T>(OpenXmlElement source) where T : OpenXmlCompositeElement, new()
    {
        var copy = new T();
        foreach (var a in source.GetAttributes()) copy.SetAttribute(a);
        foreach (var c in source.ChildElements) copy.AppendChild(c.CloneNode(true));
        return copy;
    }
}

/// <summary>Image bytes: pixel size of png/jpeg/gif/bmp, their content type, and a blank PNG.</summary>
static class Images
{
    internal static (int Width, int Height)? Size(byte[] b)
    {
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return (BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)));
        if (b.Length >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            return (b[6] | b[7] << 8, b[8] | b[9] << 8);
        if (b.Length >= 26 && b[0] == 'B' && b[1] == 'M')
            return (BitConverter.ToInt32(b, 18), Math.Abs(BitConverter.ToInt32(b, 22)));
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            int i = 2;
            while (i + 9 < b.Length && b[i] == 0xFF)
            {
                int marker = b[i + 1], len = b[i + 2] << 8 | b[i + 3];
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
                i += 2 + len;
            }
        }
        return null;
    }

    internal static string ContentType(byte[] b) =>
        b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 ? "image/jpeg"
        : b.Length > 3 && b[0] == 'G' && b[1] == 'I' ? "image/gif"
        : b.Length > 3 && b[0] == 'B' && b[1] == 'M' ? "image/bmp"
        : "image/png";

    /// <summary>Writes a white RGB PNG of the given size (zlib-compressed rows, CRC-32 per chunk).</summary>
    internal static void WriteBlankPng(string path, int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        using var file = File.Create(path);
        file.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;   // bit depth
        header[9] = 2;   // RGB
        Chunk(file, "IHDR", header);
        var data = new MemoryStream();
        using (var z = new ZLibStream(data, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[1 + 3 * width];
            Array.Fill(row, (byte)0xFF, 1, row.Length - 1);
            for (int y = 0; y < height; y++) z.Write(row);
        }
        Chunk(file, "IDAT", data.ToArray());
        Chunk(file, "IEND", []);
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        s.Write(head);
        s.Write(data);
        uint crc = Crc(Crc(0xFFFFFFFF, head.AsSpan(4)), data) ^ 0xFFFFFFFF;
        var tail = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tail, crc);
        s.Write(tail);
    }

    static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
