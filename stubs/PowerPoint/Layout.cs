// Stand-in for PowerPoint's COM object model, used on Linux tests; not a rebuild of PowerPoint.
// This file: a plain estimate of text lines for Lines, BoundHeight and BoundWidth. A CJK character
// is as wide as the font size, any other about half; a line is 1.2 × its largest font size high;
// text wraps at the box's width less its margins (at a space when the word is Latin), and breaks at
// Enter ("\r") and Shift+Enter ("\v"). It stands in for PowerPoint's layout; it is no layout engine.
using A = DocumentFormat.OpenXml.Drawing;

namespace PowerPointStandIn;

sealed partial class TextStore
{
    internal const float DefaultSize = 18f;

    /// <summary>One laid-out line: its characters (with the break that ends it) and its size in points.</summary>
    internal readonly record struct LineBox(int Start, int Length, float Width, float Height);

    internal List<LineBox> Lines() => Lines(Read());

    internal List<LineBox> Lines(Flat f)
    {
        var lines = new List<LineBox>();
        if (f.C.Count == 0) return lines;
        float avail = Wraps ? Math.Max(1f, BoxWidth() - Margin("L") - Margin("R")) : float.MaxValue;
        var spans = ParagraphSpans(f);
        for (int p = 0; p < spans.Count; p++)
        {
            int ps = spans[p].Start, pe = ps + spans[p].Length - (p < spans.Count - 1 ? 1 : 0);
            float endSize = f.Paras[p].End?.FontSize?.Value / 100f ?? DefaultSize;
            int lineStart = ps, lastSpace = -1;
            for (int i = ps; i < pe; i++)
            {
                char ch = f.C[i];
                if (ch == '\v')
                {
                    lines.Add(Box(f, lineStart, i + 1, endSize));
                    lineStart = i + 1;
                    lastSpace = -1;
                    continue;
                }
                if (ch != ' ' && i > lineStart && Width(f, lineStart, i + 1) > avail)
                {
                    int at = lastSpace >= lineStart && !Enumerable.Range(lastSpace + 1, i - lastSpace).Any(k => Wide(f.C[k]))
                        ? lastSpace + 1 : i;
                    if (at <= lineStart) at = i;
                    lines.Add(Box(f, lineStart, at, endSize));
                    lineStart = at;
                    lastSpace = -1;
                }
                if (ch == ' ') lastSpace = i;
            }
            lines.Add(Box(f, lineStart, ps + spans[p].Length, endSize));
        }
        return lines;
    }

    static LineBox Box(Flat f, int start, int end, float endSize)
    {
        float size = 0;
        for (int i = start; i < end; i++)
            if (f.C[i] != '\r') size = Math.Max(size, Size(f.R[i]));
        return new LineBox(start, end - start, Width(f, start, end), 1.2f * (size > 0 ? size : endSize));
    }

    /// <summary>Width of [start, end) without its trailing spaces and breaks.</summary>
    static float Width(Flat f, int start, int end)
    {
        while (end > start && f.C[end - 1] is ' ' or '\r' or '\v') end--;
        float width = 0;
        for (int i = start; i < end; i++)
        {
            float size = Size(f.R[i]);
            width += (Wide(f.C[i]) ? size : size / 2) + (f.R[i]?.Spacing?.Value ?? 0) / 100f;
        }
        return width;
    }

    static float Size(A.RunProperties? props) => props?.FontSize?.Value / 100f ?? DefaultSize;

    /// <summary>Full-width characters: CJK, kana, Hangul and full-width forms.</summary>
    static bool Wide(char c) => c is >= '\u1100' and <= '\u115F' or >= '\u2E80' and <= '\uA4CF' or >= '\uAC00' and <= '\uD7A3'
        or >= '\uF900' and <= '\uFAFF' or >= '\uFE30' and <= '\uFE4F' or >= '\uFF00' and <= '\uFF60' or >= '\uFFE0' and <= '\uFFE6';

    /// <summary>Height and widest line of the lines [start, start+length) touches.</summary>
    internal (float Height, float Width) Bounds(int start, int length)
    {
        var f = Read();
        var touched = Lines(f).Where(l => Touches((l.Start, l.Length), start, length)).ToList();
        if (length == 0) touched = touched.Take(1).ToList();
        return (touched.Sum(l => l.Height), touched.Count == 0 ? 0 : touched.Max(l => l.Width));
    }
}
