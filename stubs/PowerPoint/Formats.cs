// Stand-in for PowerPoint's COM object model, used on Linux tests; not a rebuild of PowerPoint.
// This file: colours (BGR ints, theme colours), fill, line, shadow and picture crop over the
// shape's spPr / a:ln / a:srcRect, a table cell's tcPr, or a run's rPr.
using System.Globalization;
using DocumentFormat.OpenXml;
using A = DocumentFormat.OpenXml.Drawing;

namespace PowerPointStandIn;

static class Colors
{
    internal static readonly Type[] FillTypes =
        [typeof(A.NoFill), typeof(A.SolidFill), typeof(A.GradientFill), typeof(A.BlipFill), typeof(A.PatternFill), typeof(A.GroupFill)];

    /// <summary>msoThemeColorIndex 1..16 by scheme name.</summary>
    static readonly string[] ThemeNames =
        ["", "dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink",
         "tx1", "bg1", "tx2", "bg2"];

    internal static int FromHex(string hex)
    {
        int v = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return (v >> 16 & 0xFF) | (v & 0xFF00) | (v & 0xFF) << 16;
    }

    internal static string ToHex(int bgr) => $"{bgr & 0xFF:X2}{bgr >> 8 & 0xFF:X2}{bgr >> 16 & 0xFF:X2}";

    /// <summary>The solid colour under <paramref name="container"/> as (BGR, theme index); <paramref name="fallback"/> when none.</summary>
    internal static (int Rgb, int Theme) Read(Presentation p, OpenXmlElement? container, string fallback)
    {
        switch (container?.GetFirstChild<A.SolidFill>()?.FirstChild)
        {
            case A.RgbColorModelHex hex: return (FromHex(hex.Val?.Value ?? "000000"), 0);
            case A.SystemColor sys: return (FromHex(sys.LastColor?.Value ?? "000000"), 0);
            // Any preset colour other than white reads as 0 (black) in this stub, where
            // PowerPoint's RGB reports the preset's own colour.
            case A.PresetColor preset: return (preset.Val?.InnerText == "white" ? 0xFFFFFF : 0, 0);
            case A.SchemeColor scheme:
                var name = scheme.Val?.InnerText ?? fallback;
                return (p.SchemeRgb(name), Math.Max(0, Array.IndexOf(ThemeNames, name)));
            default: return (p.SchemeRgb(fallback), Math.Max(0, Array.IndexOf(ThemeNames, fallback)));
        }
    }

    /// <summary>Makes <paramref name="container"/>'s fill a solid fill of <paramref name="color"/>, keeping its transparency.</summary>
    internal static void Write(OpenXmlCompositeElement container, OpenXmlCompositeElement color)
    {
        if (container.GetFirstChild<A.SolidFill>()?.FirstChild?.GetFirstChild<A.Alpha>() is { } alpha)
            color.AppendChild(alpha.CloneNode(true));
        V.Put(container, new A.SolidFill(color), FillTypes);
    }

    internal static OpenXmlCompositeElement Rgb(int bgr) => new A.RgbColorModelHex { Val = ToHex(bgr) };

    internal static OpenXmlCompositeElement Scheme(int theme)
    {
        var color = new A.SchemeColor();
        color.SetAttr("val", ThemeNames[Math.Clamp(theme, 1, 16)]);
        return color;
    }
}

/// <summary>ForeColor: RGB (BGR int) and ObjectThemeColor, read from the first container and written to each.</summary>
public sealed class ColorFormat
{
    /// <summary>
    /// Only RGB and ObjectThemeColor exist in this stub; PowerPoint's ColorFormat also has Type,
    /// Brightness and TintAndShade.
    /// </summary>
    readonly Presentation presentation;
    readonly Func<OpenXmlElement?> read;
    readonly Action<Action<OpenXmlCompositeElement>> write;
    readonly string fallback;

    internal ColorFormat(Presentation presentation, Func<OpenXmlElement?> read, Action<Action<OpenXmlCompositeElement>> write, string fallback)
    {
        this.presentation = presentation;
        this.read = read;
        this.write = write;
        this.fallback = fallback;
    }

    public object RGB
    {
        get => Colors.Read(presentation, read(), fallback).Rgb;
        set
        {
            int bgr = V.I(value);
            write(c => Colors.Write(c, Colors.Rgb(bgr)));
        }
    }

    public object ObjectThemeColor
    {
        get => Colors.Read(presentation, read(), fallback).Theme;
        set
        {
            int theme = V.I(value);
            if (theme is >= 1 and <= 16) write(c => Colors.Write(c, Colors.Scheme(theme)));
        }
    }
}

/// <summary>
/// Only Visible, Solid, ForeColor, Transparency and Type exist in this stub, so no gradient,
/// pattern or picture fill can be set; PowerPoint's FillFormat also has BackColor,
/// OneColorGradient, TwoColorGradient, Patterned and UserPicture.
/// </summary>
public sealed class FillFormat
{
    readonly Presentation presentation;
    readonly Func<bool, OpenXmlCompositeElement?> container;
    readonly bool visibleByDefault;

    internal FillFormat(Presentation presentation, Func<bool, OpenXmlCompositeElement?> container, bool visibleByDefault)
    {
        this.presentation = presentation;
        this.container = container;
        this.visibleByDefault = visibleByDefault;
    }

    OpenXmlElement? Current => container(false)?.ChildElements.FirstOrDefault(c => Colors.FillTypes.Contains(c.GetType()));
    OpenXmlCompositeElement Writable => container(true) ?? throw V.Fail("This object has no fill.");

    public object Visible
    {
        get => Current switch { A.NoFill => 0, null => visibleByDefault ? -1 : 0, _ => -1 };
        set
        {
            if (!V.On(value)) V.Put(Writable, new A.NoFill(), Colors.FillTypes);
            else if (Current is null or A.NoFill) Colors.Write(Writable, Colors.Scheme(5));
        }
    }

    public void Solid()
    {
        if (Current is not A.SolidFill) Colors.Write(Writable, Colors.Scheme(5));
    }

    public ColorFormat ForeColor => new(presentation, () => container(false), apply => apply(Writable), "accent1");

    public object Transparency
    {
        get => Current is A.SolidFill fill
            ? 1f - (fill.FirstChild?.GetFirstChild<A.Alpha>()?.Val?.Value ?? 100000) / 100000f
            : 0f;
        set
        {
            Solid();
            var color = (OpenXmlCompositeElement)Writable.GetFirstChild<A.SolidFill>()!.FirstChild!;
            float t = V.F(value);
            color.RemoveAllChildren<A.Alpha>();
            if (t > 0) color.AddChild(new A.Alpha { Val = (int)Math.Round((1 - t) * 100000) });
        }
    }

    /// <summary>msoFillType: 1 solid, 2 patterned, 3 gradient, 5 background (none), 6 picture.</summary>
    public int Type => Current switch
    {
        A.BlipFill => 6, A.GradientFill => 3, A.PatternFill => 2, A.SolidFill => 1,
        null when visibleByDefault => 1,
        _ => 5,
    };
}

/// <summary>A line: a shape's a:ln or a table cell's border (a:lnT, a:lnL, a:lnB, a:lnR).</summary>
public sealed class LineFormat
{
    /// <summary>
    /// Keys 10 and 11 write the same presets as 2 and 3, and reading takes the first matching key,
    /// so a style set to 10 or 11 reads back as 2 or 3; PowerPoint tells these styles apart and
    /// returns the one that was set.
    /// </summary>
    static readonly Dictionary<int, string> Dashes = new()
    {
        [1] = "solid", [2] = "sysDash", [3] = "sysDot", [4] = "dash", [5] = "dashDot", [6] = "sysDashDotDot", [7] = "lgDash",
        [8] = "lgDashDot", [9] = "lgDashDotDot", [10] = "sysDash", [11] = "sysDot", [12] = "sysDashDot",
    };

    static readonly string[] Heads = ["", "none", "triangle", "arrow", "stealth", "diamond", "oval"];

    readonly Presentation presentation;
    readonly Func<bool, OpenXmlCompositeElement?> line;
    readonly bool visibleByDefault;

    internal LineFormat(Presentation presentation, Func<bool, OpenXmlCompositeElement?> line, bool visibleByDefault)
    {
        this.presentation = presentation;
        this.line = line;
        this.visibleByDefault = visibleByDefault;
    }

    OpenXmlCompositeElement Writable => line(true) ?? throw V.Fail("This object has no line.");
    OpenXmlElement? Fill => line(false)?.ChildElements.FirstOrDefault(c => Colors.FillTypes.Contains(c.GetType()));

    public object Visible
    {
        get => Fill switch { A.NoFill => 0, null => visibleByDefault ? -1 : 0, _ => -1 };
        set
        {
            if (!V.On(value)) V.Put(Writable, new A.NoFill(), Colors.FillTypes);
            else if (Fill is null or A.NoFill) Colors.Write(Writable, Colors.Scheme(13));
        }
    }

    public ColorFormat ForeColor => new(presentation, () => line(false), apply => apply(Writable), "tx1");

    public object Weight
    {
        get => line(false).LongAttr("w", 9525) / (float)V.Emu;
        set => Writable.SetAttr("w", V.Str(V.ToEmu(V.F(value))));
    }

    public object DashStyle
    {
        get => line(false)?.GetFirstChild<A.PresetDash>()?.Attr("val") is { } name
            ? Dashes.FirstOrDefault(d => d.Value == name).Key is var k and > 0 ? k : 1
            : 1;
        set
        {
            var dash = new A.PresetDash();
            dash.SetAttr("val", Dashes.GetValueOrDefault(V.I(value), "solid"));
            V.Put(Writable, dash);
        }
    }

    public object BeginArrowheadStyle { get => Head<A.HeadEnd>(); set => SetHead(new A.HeadEnd(), value); }
    public object EndArrowheadStyle { get => Head<A.TailEnd>(); set => SetHead(new A.TailEnd(), value); }

    int Head<T>() where T : OpenXmlElement =>
        line(false)?.GetFirstChild<T>()?.Attr("type") is { } type ? Math.Max(1, Array.IndexOf(Heads, type)) : 1;

    void SetHead<T>(T end, object value) where T : OpenXmlElement
    {
        int style = V.I(value);
        end.SetAttr("type", style is >= 1 and <= 6 ? Heads[style] : "none");
        V.Put(Writable, end);
    }
}

/// <summary>
/// Only Visible exists in this stub, and turning it on writes one fixed outer shadow; PowerPoint's
/// ShadowFormat also has Blur, OffsetX, OffsetY, ForeColor and Transparency.
/// </summary>
public sealed class ShadowFormat
{
    readonly Func<bool, OpenXmlCompositeElement?> spPr;
    internal ShadowFormat(Func<bool, OpenXmlCompositeElement?> spPr) => this.spPr = spPr;

    public object Visible
    {
        get => spPr(false)?.GetFirstChild<A.EffectList>()?.GetFirstChild<A.OuterShadow>() != null ? -1 : 0;
        set
        {
            var owner = spPr(true) ?? throw V.Fail("This shape has no shadow.");
            var effects = owner.GetFirstChild<A.EffectList>() ?? V.Put(owner, new A.EffectList());
            effects.RemoveAllChildren<A.OuterShadow>();
            if (V.On(value))
                effects.AddChild(new A.OuterShadow(new A.RgbColorModelHex(new A.Alpha { Val = 40000 }) { Val = "000000" })
                    { BlurRadius = 38100, Distance = 38100, Direction = 2700000, Alignment = A.RectangleAlignmentValues.TopLeft });
        }
    }
}

/// <summary>
/// Only Crop exists in this stub; PowerPoint's PictureFormat also has CropLeft, CropTop, CropRight,
/// CropBottom, Brightness and Contrast.
/// </summary>
public sealed class PictureFormat
{
    readonly Shape shape;
    internal PictureFormat(Shape shape) => this.shape = shape;
    public CropFormat Crop => new(shape);
}

/// <summary>
/// PictureFormat.Crop kept consistent with a:srcRect and the shape's frame: the whole picture's size,
/// its centre's offset from the frame's centre, and the frame.
/// </summary>
public sealed class CropFormat
{
    sealed class State
    {
        public float Pw, Ph, Ox, Oy, W, H, L, T;
    }

    readonly Shape shape;
    internal CropFormat(Shape shape) => this.shape = shape;

    OpenXmlCompositeElement Blip => shape.BlipFill() ?? throw V.Fail("This shape is not a picture.");

    State Read()
    {
        var rect = Blip.GetFirstChild<A.SourceRectangle>();
        double l = rect.LongAttr("l", 0) / 1e5, t = rect.LongAttr("t", 0) / 1e5, r = rect.LongAttr("r", 0) / 1e5, b = rect.LongAttr("b", 0) / 1e5;
        var (left, top, w, h) = shape.Box();
        float pw = (float)(w / Math.Max(1e-6, 1 - l - r)), ph = (float)(h / Math.Max(1e-6, 1 - t - b));
        return new State
        {
            Pw = pw, Ph = ph, Ox = (float)(pw * (r - l) / 2), Oy = (float)(ph * (b - t) / 2), W = w, H = h, L = left, T = top,
        };
    }

    void Write(Action<State> change)
    {
        var s = Read();
        change(s);
        shape.SetBox(s.L, s.T, s.W, s.H);
        double pw = Math.Max(1e-6, s.Pw), ph = Math.Max(1e-6, s.Ph);
        double l = (1 - s.W / pw) / 2 - s.Ox / pw, r = (1 - s.W / pw) / 2 + s.Ox / pw;
        double t = (1 - s.H / ph) / 2 - s.Oy / ph, b = (1 - s.H / ph) / 2 + s.Oy / ph;
        var rect = Blip.GetFirstChild<A.SourceRectangle>();
        if (rect == null) Blip.AddChild(rect = new A.SourceRectangle());
        foreach (var (name, value) in new[] { ("l", l), ("t", t), ("r", r), ("b", b) })
        {
            long n = (long)Math.Round(value * 1e5);
            rect.SetAttr(name, n == 0 ? null : V.Str(n));
        }
    }

    public object PictureWidth { get => Read().Pw; set => Write(s => s.Pw = V.F(value)); }
    public object PictureHeight { get => Read().Ph; set => Write(s => s.Ph = V.F(value)); }
    public object PictureOffsetX { get => Read().Ox; set => Write(s => s.Ox = V.F(value)); }
    public object PictureOffsetY { get => Read().Oy; set => Write(s => s.Oy = V.F(value)); }
    public object ShapeWidth { get => Read().W; set => Write(s => s.W = V.F(value)); }
    public object ShapeHeight { get => Read().H; set => Write(s => s.H = V.F(value)); }
    public object ShapeLeft { get => Read().L; set => Write(s => s.L = V.F(value)); }
    public object ShapeTop { get => Read().T; set => Write(s => s.T = V.F(value)); }
}
