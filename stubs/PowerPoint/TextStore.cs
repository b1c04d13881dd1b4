// Stand-in for PowerPoint's COM object model, used on Linux tests; not a rebuild of PowerPoint.
// This file: the text of one shape or table cell, read from and written back to its own
// txBody (a:p, a:r, a:br, a:rPr, a:pPr, a:endParaRPr). "\r" ends a paragraph, "\v" is a line break.
using System.Runtime.CompilerServices;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace PowerPointStandIn;

sealed partial class TextStore
{
    static readonly ConditionalWeakTable<OpenXmlElement, TextStore> Stores = new();

    /// <summary>The one store of a p:sp or a:tc, so that ranges taken from it follow its edits.</summary>
    internal static TextStore For(Presentation p, OpenXmlPart part, OpenXmlCompositeElement owner) =>
        Stores.GetValue(owner, _ => new TextStore(p, part, owner));

    internal readonly Presentation P;
    internal readonly OpenXmlPart Part;
    internal readonly OpenXmlCompositeElement Owner;
    readonly List<WeakReference<TextRange>> live = [];

    TextStore(Presentation p, OpenXmlPart part, OpenXmlCompositeElement owner)
    {
        P = p;
        Part = part;
        Owner = owner;
    }

    internal sealed record Para(A.ParagraphProperties? Props, A.EndParagraphRunProperties? End);

    /// <summary>The text as characters, each with its run properties ('\r' has none), and the paragraphs.</summary>
    internal sealed class Flat
    {
        public readonly List<char> C = [];
        public readonly List<A.RunProperties?> R = [];
        public readonly List<Para> Paras = [];
        public string Text => new(C.ToArray());
    }

    OpenXmlCompositeElement? Body(bool create)
    {
        OpenXmlCompositeElement? body = Owner is A.TableCell cell ? cell.TextBody : Owner.GetFirstChild<P.TextBody>();
        if (body == null && create)
        {
            body = Owner is A.TableCell
                ? new A.TextBody(new A.BodyProperties(), new A.ListStyle(), new A.Paragraph())
                : new P.TextBody(new A.BodyProperties(), new A.ListStyle(), new A.Paragraph());
            Owner.AddChild(body);
        }
        return body;
    }

    internal A.BodyProperties? BodyProps(bool create)
    {
        var body = Body(create);
        var props = body?.GetFirstChild<A.BodyProperties>();
        if (props == null && create) body!.AddChild(props = new A.BodyProperties());
        return props;
    }

    internal A.TableCellProperties? CellProps(bool create)
    {
        if (Owner is not A.TableCell cell) return null;
        if (cell.TableCellProperties == null && create) cell.AddChild(new A.TableCellProperties());
        return cell.TableCellProperties;
    }

    internal Flat Read()
    {
        var f = new Flat();
        var body = Body(false);
        if (body == null) return f;
        foreach (var p in body.Elements<A.Paragraph>())
        {
            if (f.Paras.Count > 0)
            {
                f.C.Add('\r');
                f.R.Add(null);
            }
            f.Paras.Add(new Para(p.ParagraphProperties, p.GetFirstChild<A.EndParagraphRunProperties>()));
            foreach (var child in p.ChildElements)
            {
                switch (child)
                {
                    case A.Run run:
                        foreach (var ch in run.Text?.Text ?? "") { f.C.Add(ch); f.R.Add(run.RunProperties); }
                        break;
                    case A.Field field:
                        foreach (var ch in field.Text?.Text ?? "") { f.C.Add(ch); f.R.Add(field.RunProperties); }
                        break;
                    case A.Break br:
                        f.C.Add('\v');
                        f.R.Add(br.RunProperties);
                        break;
                }
            }
        }
        return f;
    }

    internal string Text => Read().Text;
    internal int Length => Read().C.Count;

    /// <summary>Writes paragraphs back, joining neighbouring characters of equal properties into one a:r.</summary>
    void Write(Flat f)
    {
        var body = Body(true)!;
        // Every old a:p is removed and rebuilt only from runs, line breaks and paragraph
        // properties, so an a:fld that Read took in comes back as a plain a:r holding its current
        // text. Any other child of a paragraph is lost. PowerPoint instead keeps a field live, and
        // keeps such content, when other text in the same frame is edited.
        foreach (var old in body.Elements<A.Paragraph>().ToList()) old.Remove();
        if (f.Paras.Count == 0) f.Paras.Add(new Para(null, null));
        var keys = new Dictionary<A.RunProperties, string>(ReferenceEqualityComparer.Instance);
        string Key(A.RunProperties? rp) => rp == null ? "" : keys.TryGetValue(rp, out var k) ? k : keys[rp] = rp.OuterXml;
        int i = 0;
        foreach (var para in f.Paras)
        {
            var p = new A.Paragraph();
            if (para.Props != null) p.Append(para.Props.CloneNode(true));
            var text = new StringBuilder();
            A.RunProperties? current = null;
            void Flush()
            {
                if (text.Length == 0) return;
                var run = new A.Run();
                if (current != null) run.Append(current.CloneNode(true));
                run.Append(new A.Text(text.ToString()));
                p.Append(run);
                text.Clear();
            }
            for (; i < f.C.Count && f.C[i] != '\r'; i++)
            {
                if (f.C[i] == '\v')
                {
                    Flush();
                    var br = new A.Break();
                    if (f.R[i] != null) br.Append(f.R[i]!.CloneNode(true));
                    p.Append(br);
                    continue;
                }
                if (text.Length > 0 && Key(current) != Key(f.R[i])) Flush();
                current = f.R[i];
                text.Append(f.C[i]);
            }
            Flush();
            i++;
            if (para.End != null) p.Append(para.End.CloneNode(true));
            body.Append(p);
        }
    }

    internal void Track(TextRange range)
    {
        live.RemoveAll(w => !w.TryGetTarget(out _));
        live.Add(new WeakReference<TextRange>(range));
    }

    /// <summary>The run properties new text at <paramref name="pos"/> takes: the character before it, else after it.</summary>
    static A.RunProperties? FormatAt(Flat f, int pos)
    {
        if (pos > 0 && pos - 1 < f.C.Count && f.C[pos - 1] != '\r') return f.R[pos - 1];
        if (pos < f.C.Count && f.C[pos] != '\r') return f.R[pos];
        int para = f.C.Take(pos).Count(c => c == '\r');
        if (para < f.Paras.Count && f.Paras[para].End is { } end) return V.CopyAs<A.RunProperties>(end);
        return f.R.FirstOrDefault(r => r != null);
    }

    /// <summary>
    /// Replaces [start, start+length) with <paramref name="text"/>. Paragraph properties follow the
    /// paragraphs they belong to; ranges taken earlier move with the edit (except <paramref name="self"/>).
    /// </summary>
    internal void Replace(int start, int length, string text, TextRange? self)
    {
        var f = Read();
        if (f.Paras.Count == 0) f.Paras.Add(new Para(null, null));
        start = Math.Clamp(start, 0, f.C.Count);
        length = Math.Clamp(length, 0, f.C.Count - start);
        var format = length > 0 && f.C[start] != '\r' ? f.R[start] : FormatAt(f, start);
        int a = f.C.Take(start).Count(c => c == '\r');
        int d = f.C.Skip(start).Take(length).Count(c => c == '\r');
        int n = text.Count(c => c == '\r');
        bool wholeParagraphs = (start == 0 || f.C[start - 1] == '\r') && length > 0 && f.C[start + length - 1] == '\r';
        var slots = Enumerable.Range(0, n + 1)
            .Select(j => f.Paras[wholeParagraphs && n < d ? a + d - n + j : a + Math.Min(j, d)]).ToList();
        f.Paras.RemoveRange(a, d + 1);
        f.Paras.InsertRange(a, slots);
        f.C.RemoveRange(start, length);
        f.R.RemoveRange(start, length);
        f.C.InsertRange(start, text);
        f.R.InsertRange(start, text.Select(c => c == '\r' ? null : format));
        Write(f);
        int end = start + length, delta = text.Length - length;
        int Map(int pos, bool isStart) =>
            pos < start || pos == start && !(isStart && length == 0) ? pos
            : pos >= end ? pos + delta
            : isStart ? start : start + text.Length;
        foreach (var weak in live)
            if (weak.TryGetTarget(out var r) && r != self && !r.Whole)
            {
                int s = Map(r.S, true), e = Math.Max(s, Map(r.S + r.L, false));
                r.Move(s, e - s);
            }
    }

    /// <summary>Changes the run properties of [start, start+length), and the paragraph ends inside it.</summary>
    internal void Format(int start, int length, Action<A.RunProperties> change)
    {
        var f = Read();
        var made = new Dictionary<object, A.RunProperties>(ReferenceEqualityComparer.Instance);
        var none = new object();
        for (int i = Math.Max(0, start); i < Math.Min(f.C.Count, start + length); i++)
        {
            if (f.C[i] == '\r') continue;
            var key = (object?)f.R[i] ?? none;
            if (!made.TryGetValue(key, out var rp))
            {
                rp = (A.RunProperties?)f.R[i]?.CloneNode(true) ?? new A.RunProperties { Language = "en-US" };
                change(rp);
                made[key] = rp;
            }
            f.R[i] = rp;
        }
        var spans = ParagraphSpans(f);
        for (int p = 0; p < spans.Count; p++)
        {
            int endAt = spans[p].Start + spans[p].Length - (p < spans.Count - 1 ? 1 : 0);
            if (endAt < start || endAt > start + length) continue;
            var rp = f.Paras[p].End is { } end ? V.CopyAs<A.RunProperties>(end) : new A.RunProperties { Language = "en-US" };
            change(rp);
            f.Paras[p] = f.Paras[p] with { End = V.CopyAs<A.EndParagraphRunProperties>(rp) };
        }
        Write(f);
    }

    /// <summary>Changes the paragraph properties of every paragraph [start, start+length) touches.</summary>
    internal void FormatParagraphs(int start, int length, Action<A.ParagraphProperties> change)
    {
        var f = Read();
        if (f.Paras.Count == 0) f.Paras.Add(new Para(null, null));
        var spans = ParagraphSpans(f);
        for (int p = 0; p < spans.Count; p++)
        {
            if (!Touches(spans[p], start, length)) continue;
            var props = (A.ParagraphProperties?)f.Paras[p].Props?.CloneNode(true) ?? new A.ParagraphProperties();
            change(props);
            f.Paras[p] = f.Paras[p] with { Props = props };
        }
        Write(f);
    }

    static bool Touches((int Start, int Length) span, int start, int length) =>
        length == 0
            ? span.Start <= start && start <= span.Start + span.Length
            : span.Start < start + length && span.Start + span.Length > start;

    /// <summary>Each paragraph's [start, length), the length counting its closing '\r'.</summary>
    internal static List<(int Start, int Length)> ParagraphSpans(Flat f)
    {
        var spans = new List<(int, int)>();
        int s = 0;
        for (int i = 0; i <= f.C.Count; i++)
        {
            if (i < f.C.Count && f.C[i] != '\r') continue;
            spans.Add((s, i - s + (i < f.C.Count ? 1 : 0)));
            s = i + 1;
        }
        return spans;
    }

    /// <summary>Paragraphs, runs or lines of [start, start+length) as absolute spans.</summary>
    internal List<(int Start, int Length)> Spans(RangeKind kind, int start, int length)
    {
        var f = Read();
        if (f.C.Count == 0) return [];
        switch (kind)
        {
            case RangeKind.Paragraphs:
                var paragraphs = ParagraphSpans(f).Where(s => Touches(s, start, length)).ToList();
                return length == 0 ? paragraphs.Take(1).ToList() : paragraphs;
            case RangeKind.Lines:
                var lines = Lines(f).Select(l => (l.Start, l.Length)).Where(s => Touches(s, start, length)).ToList();
                return length == 0 ? lines.Take(1).ToList() : lines;
            default:
                var runs = new List<(int, int)>();
                foreach (var (ps, pl) in ParagraphSpans(f))
                {
                    int end = ps + pl, i = ps;
                    while (i < end && f.C[i] != '\r')
                    {
                        int j = i + 1;
                        while (j < end && f.C[j] != '\r' && SameProps(f.R[i], f.R[j])) j++;
                        if (j < end && f.C[j] == '\r' && j == end - 1) j = end;   // the last run carries the paragraph mark
                        int s = Math.Max(i, start), e = Math.Min(j, start + length);
                        if (e > s) runs.Add((s, e - s));
                        i = j;
                    }
                }
                return runs;
        }
    }

    static bool SameProps(A.RunProperties? a, A.RunProperties? b) =>
        ReferenceEquals(a, b) || (a?.OuterXml ?? "") == (b?.OuterXml ?? "");

    /// <summary>The run properties that describe [start, start+length): its first character's, else the paragraph end's.</summary>
    internal A.RunProperties? FirstProps(int start, int length)
    {
        var f = Read();
        for (int i = Math.Max(0, start); i < Math.Min(f.C.Count, start + Math.Max(1, length)); i++)
            if (f.C[i] != '\r') return f.R[i];
        return FormatAt(f, start);
    }

    internal A.ParagraphProperties? FirstParagraph(int start, int length, out int index, out Flat flat)
    {
        flat = Read();
        var spans = ParagraphSpans(flat);
        index = Math.Max(0, spans.FindIndex(s => Touches(s, start, length)));
        return index < flat.Paras.Count ? flat.Paras[index].Props : null;
    }

    // ----- frame settings: a shape's bodyPr, a cell's tcPr -----

    internal float Margin(string side)
    {
        if (Owner is A.TableCell)
            return CellProps(false).LongAttr("mar" + side, side is "L" or "R" ? 91440 : 45720) / (float)V.Emu;
        return BodyProps(false).LongAttr(side.ToLowerInvariant() + "Ins", side is "L" or "R" ? 91440 : 45720) / (float)V.Emu;
    }

    internal void SetMargin(string side, float points)
    {
        var value = V.Str(V.ToEmu(points));
        if (Owner is A.TableCell) CellProps(true)!.SetAttr("mar" + side, value);
        else BodyProps(true)!.SetAttr(side.ToLowerInvariant() + "Ins", value);
    }

    internal OpenXmlElement? AnchorHolder(bool create) => Owner is A.TableCell ? CellProps(create) : BodyProps(create);
    internal bool Wraps => Owner is A.TableCell || BodyProps(false)?.Attr("wrap") != "none";

    /// <summary>The width the text may take: the box's (or the cell's columns') less the side margins.</summary>
    internal float BoxWidth()
    {
        if (Owner is A.TableCell cell && cell.Ancestors<A.Table>().FirstOrDefault() is { } table)
        {
            var row = (A.TableRow)cell.Parent!;
            int column = row.Elements<A.TableCell>().ToList().IndexOf(cell);
            return table.TableGrid?.Elements<A.GridColumn>().Skip(column).Take(Math.Max(1, cell.GridSpan?.Value ?? 1))
                .Sum(c => V.Pt(c.Width?.Value ?? 0)) ?? 0;
        }
        return new Shape(P, Part, Owner).Box().W;
    }
}

enum RangeKind { Paragraphs, Runs, Lines }
