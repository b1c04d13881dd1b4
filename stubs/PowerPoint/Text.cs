// Stand-in for PowerPoint's COM object model, used on Linux tests; not a rebuild of PowerPoint.
// This file: TextFrame / TextFrame2, TextRange / TextRange2 (one class serves both), their
// Paragraphs / Runs / Lines, Font, ParagraphFormat and Bullet.
using System.Collections;
using System.Dynamic;
using DocumentFormat.OpenXml;
using A = DocumentFormat.OpenXml.Drawing;

namespace PowerPointStandIn;

public sealed class TextFrame
{
    readonly TextStore store;
    internal TextFrame(TextStore store) => this.store = store;

    /// <summary>The whole text; it follows edits (a range taken from it always covers all the text).</summary>
    public TextRange TextRange => new(store, 0, 0, whole: true);

    public object HasText => new TriState(store.Length > 0);
    public object MarginLeft { get => store.Margin("L"); set => store.SetMargin("L", V.F(value)); }
    public object MarginRight { get => store.Margin("R"); set => store.SetMargin("R", V.F(value)); }
    public object MarginTop { get => store.Margin("T"); set => store.SetMargin("T", V.F(value)); }
    public object MarginBottom { get => store.Margin("B"); set => store.SetMargin("B", V.F(value)); }

    /// <summary>msoVerticalAnchor: 1 top, 3 middle, 4 bottom.</summary>
    public object VerticalAnchor
    {
        get => store.AnchorHolder(false)?.Attr("anchor") switch { "ctr" => 3, "b" => 4, _ => 1 };
        set => store.AnchorHolder(true)!.SetAttr("anchor", V.I(value) switch { 3 => "ctr", 4 or 5 => "b", _ => "t" });
    }

    public object WordWrap
    {
        get => store.Wraps ? -1 : 0;
        set => store.BodyProps(true)!.SetAttr("wrap", V.On(value) ? "square" : "none");
    }

    /// <summary>msoAutoSize: 0 none, 1 shape to fit text (resizes the box now), 2 text to fit shape.</summary>
    public object AutoSize
    {
        get => store.BodyProps(false)?.GetFirstChild<A.ShapeAutoFit>() != null ? 1
            : store.BodyProps(false)?.GetFirstChild<A.NormalAutoFit>() != null ? 2 : 0;
        set
        {
            int mode = V.I(value);
            var props = store.BodyProps(true)!;
            foreach (var fit in props.ChildElements.Where(c => c is A.NoAutoFit or A.NormalAutoFit or A.ShapeAutoFit).ToList())
                fit.Remove();
            // Text to fit shape only adds an empty normAutofit here, with no font scale or
            // line-spacing reduction worked out; PowerPoint shrinks the text so that it fits the
            // shape.
            if (mode == 2) props.AddChild(new A.NormalAutoFit());
            if (mode != 1) return;
            props.AddChild(new A.ShapeAutoFit());
            if (store.Owner is not DocumentFormat.OpenXml.Presentation.Shape) return;
            var shape = new Shape(store.P, store.Part, store.Owner);
            var box = shape.Box();
            var lines = store.Lines();
            // The new height is the sum of the line heights estimated in Layout.cs plus the top
            // and bottom margins, rather than PowerPoint's measured layout.
            float height = lines.Sum(l => l.Height) + store.Margin("T") + store.Margin("B");
            float width = store.Wraps ? box.W : lines.Select(l => l.Width).DefaultIfEmpty(0).Max() + store.Margin("L") + store.Margin("R");
            shape.SetBox(box.L, box.T, width, height);
        }
    }
}

/// <summary>
/// A character range of one text. Paragraphs, Runs and Lines are property, call and indexer alike:
/// <c>Paragraphs.Count</c>, <c>Paragraphs(i, 1)</c>, <c>Paragraphs()</c>, <c>Paragraphs[i]</c>, foreach.
/// </summary>
public sealed class TextRange : ComObject
{
    internal readonly TextStore St;
    internal readonly bool Whole;
    internal bool WholeParagraph;
    int start, length;

    internal TextRange(TextStore store, int start, int length, bool whole = false)
    {
        St = store;
        this.start = start;
        this.length = length;
        Whole = whole;
        if (!whole) store.Track(this);
    }

    internal int S => Whole ? 0 : start;
    internal int L => Whole ? St.Length : length;

    internal void Move(int newStart, int newLength)
    {
        start = newStart;
        length = newLength;
    }

    internal override bool Member(string name, object?[] args, out object? result)
    {
        RangeKind? kind = name switch
        {
            "Paragraphs" => RangeKind.Paragraphs,
            "Runs" => RangeKind.Runs,
            "Lines" => RangeKind.Lines,
            _ => null,
        };
        var list = kind is { } k ? new RangeList(this, k) : null;
        result = list == null || args.Length == 0 ? list : list.Get(V.I(args[0]), args.Length > 1 ? V.I(args[1]) : 1);
        return list != null;
    }

    /// <summary>1-based start within the whole text.</summary>
    public int Start => S + 1;
    public int Length => L;

    /// <summary>Setting a range replaces all of it, its closing paragraph mark too, as PowerPoint does.</summary>
    public string Text
    {
        get
        {
            var text = St.Text;
            int s = Math.Min(S, text.Length);
            return text.Substring(s, Math.Min(L, text.Length - s));
        }
        set
        {
            var current = Text;
            value ??= "";
            int s = S;
            St.Replace(s, current.Length, value, this);
            if (!Whole) Move(s, value.Length);
        }
    }

    public Font Font => new(this);
    public ParagraphFormat ParagraphFormat => new(this);
    public float BoundHeight => St.Bounds(S, L).Height;
    public float BoundWidth => St.Bounds(S, L).Width;

    public TextRange InsertBefore(string NewText = "")
    {
        int s = S;
        St.Replace(s, 0, NewText, this);
        if (!Whole) Move(s + NewText.Length, length);
        return new TextRange(St, s, NewText.Length);
    }

    public TextRange InsertAfter(string NewText = "")
    {
        int end = S + L;
        St.Replace(end, 0, NewText, this);
        return new TextRange(St, end, NewText.Length);
    }

    /// <summary>Characters(Start, Length), Start 1-based within this range.</summary>
    public TextRange Characters(int Start = -1, int Length = -1)
    {
        int s = Math.Min(Start < 1 ? 0 : Start - 1, L);
        int l = Math.Clamp(Length < 0 ? L - s : Length, 0, L - s);
        return new TextRange(St, S + s, l);
    }

    /// <summary>Deletes the text; the last paragraph taken whole goes with the mark before it.</summary>
    public void Delete()
    {
        int s = S, l = L;
        if (WholeParagraph && s > 0 && s + l >= St.Length && !Text.EndsWith('\r'))
        {
            s--;
            l++;
        }
        St.Replace(s, l, "", this);
        if (!Whole) Move(s, 0);
    }

    /// <summary>Replace(FindWhat, ReplaceWhat, After, MatchCase, WholeWords): the replaced range, or null when nothing matched.</summary>
    public TextRange? Replace(string FindWhat, string ReplaceWhat, int After = 0, object? MatchCase = null, object? WholeWords = null)
    {
        var text = Text;
        if (FindWhat.Length == 0) return null;
        var comparison = V.On(MatchCase) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        int at = text.IndexOf(FindWhat, Math.Clamp(After, 0, text.Length), comparison);
        while (at >= 0 && V.On(WholeWords) && !IsWord(text, at, FindWhat.Length))
            at = text.IndexOf(FindWhat, at + 1, comparison);
        if (at < 0) return null;
        St.Replace(S + at, FindWhat.Length, ReplaceWhat, null);
        return new TextRange(St, S + at, ReplaceWhat.Length);
    }

    static bool IsWord(string text, int at, int length) =>
        (at == 0 || !char.IsLetterOrDigit(text[at - 1])) && (at + length >= text.Length || !char.IsLetterOrDigit(text[at + length]));
}

/// <summary>Paragraphs, Runs or Lines of a range: Count, [i], Item(i), (i, n), foreach.</summary>
public sealed class RangeList : DynamicObject, IEnumerable
{
    readonly TextRange parent;
    readonly RangeKind kind;

    internal RangeList(TextRange parent, RangeKind kind)
    {
        this.parent = parent;
        this.kind = kind;
    }

    List<(int Start, int Length)> Spans() => parent.St.Spans(kind, parent.S, parent.L);
    public int Count => Spans().Count;
    [System.Runtime.CompilerServices.IndexerName("Index")]
    public TextRange this[int index] => Get(index, 1);
    public TextRange Item(int index) => Get(index, 1);

    internal TextRange Get(int index, int count)
    {
        var spans = Spans();
        if (index < 1 || index > spans.Count) throw V.Fail($"The specified value {index} is out of range (1..{spans.Count}).");
        var last = spans[Math.Min(spans.Count, index + Math.Max(1, count) - 1) - 1];
        return new TextRange(parent.St, spans[index - 1].Start, last.Start + last.Length - spans[index - 1].Start)
        {
            WholeParagraph = kind == RangeKind.Paragraphs,
        };
    }

    public override bool TryInvoke(InvokeBinder binder, object?[]? args, out object? result)
    {
        args ??= [];
        result = args.Length == 0 ? this : Get(V.I(args[0]), args.Length > 1 ? V.I(args[1]) : 1);
        return true;
    }

    public IEnumerator GetEnumerator() => Enumerable.Range(1, Count).Select(i => Get(i, 1)).ToList().GetEnumerator();
}

public sealed class Font
{
    readonly TextRange range;
    internal Font(TextRange range) => this.range = range;

    A.RunProperties? Props => range.St.FirstProps(range.S, range.L);
    Presentation P => range.St.P;
    void Change(Action<A.RunProperties> change) => range.St.Format(range.S, range.L, change);

    public object Name
    {
        get => P.FontName(Props?.GetFirstChild<A.LatinFont>()?.Typeface?.Value, false);
        set
        {
            var name = V.S(value);
            Change(rp => V.Put(rp, new A.LatinFont { Typeface = name }));
        }
    }

    public object NameFarEast
    {
        get => P.FontName(Props?.GetFirstChild<A.EastAsianFont>()?.Typeface?.Value, true);
        set
        {
            var name = V.S(value);
            Change(rp => V.Put(rp, new A.EastAsianFont { Typeface = name }));
        }
    }

    public object Size
    {
        // When the properties read here carry no size, the getter gives 18; PowerPoint instead
        // reports the size the text inherits from its paragraph, list style, layout or master.
        get => Props?.FontSize?.Value / 100f ?? TextStore.DefaultSize;
        set
        {
            int size = (int)Math.Round(V.F(value) * 100);
            Change(rp => rp.FontSize = size);
        }
    }

    public object Bold
    {
        get => Props?.Bold?.Value == true ? -1 : 0;
        set
        {
            bool bold = V.On(value);
            Change(rp => rp.Bold = bold);
        }
    }

    public object Spacing
    {
        get => (Props?.Spacing?.Value ?? 0) / 100f;
        set
        {
            int spacing = (int)Math.Round(V.F(value) * 100);
            Change(rp => rp.Spacing = spacing);
        }
    }

    public FontFill Fill => new(new ColorFormat(P, () => Props, apply => Change(rp => apply(rp)), "tx1"));
}

public sealed class FontFill
{
    internal FontFill(ColorFormat foreColor) => ForeColor = foreColor;
    public ColorFormat ForeColor { get; }
}

public sealed class ParagraphFormat
{
    readonly TextRange range;
    internal ParagraphFormat(TextRange range) => this.range = range;

    A.ParagraphProperties? Props => range.St.FirstParagraph(range.S, range.L, out _, out _);
    void Change(Action<A.ParagraphProperties> change) => range.St.FormatParagraphs(range.S, range.L, change);

    /// <summary>msoParagraphAlignment: 1 left, 2 centre, 3 right, 4 justify, 5 distribute.</summary>
    public object Alignment
    {
        get => Props?.Attr("algn") switch { "ctr" => 2, "r" => 3, "just" => 4, "dist" => 5, _ => 1 };
        set
        {
            // Values 6 (Thai distribute) and 7 (justify low) fall to left here; PowerPoint keeps
            // them, as algn thaiDist and justLow.
            var align = V.I(value) switch { 2 => "ctr", 3 => "r", 4 => "just", 5 => "dist", _ => "l" };
            Change(p => p.SetAttr("algn", align));
        }
    }

    /// <summary>1-based outline level (a:pPr lvl + 1).</summary>
    public object IndentLevel
    {
        get => (int)Props.LongAttr("lvl", 0) + 1;
        set
        {
            int level = Math.Clamp(V.I(value) - 1, 0, 8);
            Change(p => p.SetAttr("lvl", level == 0 ? null : V.Str(level)));
        }
    }

    public BulletFormat Bullet => new(range);
}

public sealed class BulletFormat
{
    static readonly Type[] Kinds = [typeof(A.NoBullet), typeof(A.AutoNumberedBullet), typeof(A.CharacterBullet), typeof(A.PictureBullet)];
    readonly TextRange range;
    internal BulletFormat(TextRange range) => this.range = range;

    OpenXmlElement? Kind => range.St.FirstParagraph(range.S, range.L, out _, out _)?.ChildElements
        .FirstOrDefault(c => Kinds.Contains(c.GetType()));

    void Change(Action<A.ParagraphProperties> change) => range.St.FormatParagraphs(range.S, range.L, change);

    public object Visible
    {
        // When the paragraph properties read here hold no bullet element, this gives 0; PowerPoint
        // instead reports the bullet inherited from the list style, layout or master, which in
        // body placeholders is often visible.
        get => Kind is A.CharacterBullet or A.AutoNumberedBullet or A.PictureBullet ? -1 : 0;
        set
        {
            bool on = V.On(value);
            Change(p =>
            {
                var kind = p.ChildElements.FirstOrDefault(c => Kinds.Contains(c.GetType()));
                if (!on) V.Put(p, new A.NoBullet(), Kinds);
                else if (kind is null or A.NoBullet) V.Put(p, new A.CharacterBullet { Char = "\u2022" }, Kinds);
            });
        }
    }

    /// <summary>The bullet's character code.</summary>
    public object Character
    {
        get => Kind is A.CharacterBullet { Char.Value: { Length: > 0 } c } ? (int)c[0] : 0x2022;
        set
        {
            var ch = ((char)V.I(value)).ToString();
            Change(p => V.Put(p, new A.CharacterBullet { Char = ch }, Kinds));
        }
    }

    /// <summary>msoBulletType: 0 none, 1 unnumbered, 2 numbered, 3 picture.</summary>
    public int Type => Kind switch { A.CharacterBullet => 1, A.AutoNumberedBullet => 2, A.PictureBullet => 3, _ => 0 };

    /// <summary>A numbered paragraph's number: its start-at plus the numbered paragraphs before it on its level.</summary>
    public int Number
    {
        get
        {
            var props = range.St.FirstParagraph(range.S, range.L, out int index, out var flat);
            if (props?.GetFirstChild<A.AutoNumberedBullet>() is not { } auto) return 0;
            long level = props.LongAttr("lvl", 0);
            int number = auto.StartAt?.Value ?? 1;
            for (int k = index - 1; k >= 0; k--)
            {
                var before = flat.Paras[k].Props;
                long beforeLevel = before.LongAttr("lvl", 0);
                if (beforeLevel > level) continue;
                if (beforeLevel < level || before?.GetFirstChild<A.AutoNumberedBullet>() == null) break;
                number++;
            }
            return number;
        }
    }
}
