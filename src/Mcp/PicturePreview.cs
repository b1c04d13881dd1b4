using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ValdeVo.Models;

namespace ValdeVo.Mcp;

/// <summary>
/// output image = source scaled so its long side is <see cref="LongSide"/>, drawn inside fixed margins,
/// with the current crop darkened outside and outlined, the proposed crop dashed,
/// plus an axis-ruler overlay. The ruler exists so the model does not have to eyeball
/// fractions — it can read the visible ink edge off the grid and copy that number.
/// </summary>
public static class PicturePreview
{
    public const int LongSide = 900;   // long edge of the source inside the canvas
    /// <summary>
    /// The wider left and top margins hold the ruler labels.
    /// </summary>
    public const int MarginLeft = 34;
    public const int MarginTop = 22;
    public const int MarginRight = 12;
    public const int MarginBottom = 12;

    public static (byte[] Png, int SourceW, int SourceH) Render(
        byte[] image, CropFractions? current, CropFractions? proposed)
    {
        Image loaded;
        try { loaded = Image.FromStream(new MemoryStream(image)); }   // FromStream keeps the stream open: must outlive the bitmap
        catch (ArgumentException) { throw new InvalidOperationException("이 그림 형식은 미리보기를 그릴 수 없습니다(png·jpg·gif·bmp·tif·emf·wmf만)."); }
        using var source = loaded;
        int sw = source.Width, sh = source.Height;
        // The long side maps to LongSide, so 1800×1200 gives scale 0.5 and a 900×600 drawing area.
        float scale = LongSide / (float)Math.Max(sw, sh);
        // The floor of 1 keeps a very thin source from yielding a zero-size area.
        int w = Math.Max(1, (int)Math.Round(sw * scale));
        int h = Math.Max(1, (int)Math.Round(sh * scale));

        using var canvas = new Bitmap(MarginLeft + w + MarginRight, MarginTop + h + MarginBottom, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(canvas))
        {
            g.Clear(Color.FromArgb(245, 245, 245));
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            var area = new RectangleF(MarginLeft, MarginTop, w, h);
            g.DrawImage(source, area);
            // The shading goes before the ruler so the grid stays readable over the darkened part.
            if (current is { IsNone: false } cur)
            {
                var ins = Inner(cur, w, h, area);
                using var outside = new Region(area);
                outside.Exclude(ins);
                using var shade = new SolidBrush(Color.FromArgb(120, 0, 0, 0));
                g.FillRegion(shade, outside);              // everything PowerPoint will crop is darkened
            }

            // ruler: a line every tenth, labelled along the top and left edges
            using var labelFont = new Font("Malgun Gothic", 8.5f);
            // Each white line is drawn over a wider dark one so it stays visible on light images.
            using var rulerShadow = new Pen(Color.FromArgb(90, 0, 0, 0), 3f);
            using var rulerGrey = new Pen(Color.FromArgb(150, 255, 255, 255), 1f);
            using var rulerStrong = new Pen(Color.FromArgb(220, 255, 255, 255), 1.6f);
            for (int k = 0; k <= 10; k++)
            {
                float x = area.Left + w * k / 10f, y = area.Top + h * k / 10f;
                var pen = (k == 5) ? rulerStrong : rulerGrey;   // the bisector is the strong line
                if (k > 0 && k < 10)                       // the 0/1 borders already are the frame itself
                {
                    g.DrawLine(rulerShadow, x, area.Top, x, area.Bottom);
                    g.DrawLine(pen, x, area.Top, x, area.Bottom);
                    g.DrawLine(rulerShadow, area.Left, y, area.Right, y);
                    g.DrawLine(pen, area.Left, y, area.Right, y);
                }
                string label = (k == 10) ? "1" : (k == 0 ? "0" : "." + k);
                var size = g.MeasureString(label, labelFont);
                g.DrawString(label, labelFont, Brushes.Black, x - size.Width / 2, area.Top - size.Height - 2);
                g.DrawString(label, labelFont, Brushes.Black, area.Left - size.Width - 3, y - size.Height / 2);
            }

            // The outlines go after the ruler so they sit on top of the grid.
            if (current is { IsNone: false } c1)
            {
                using var red = new Pen(Color.FromArgb(230, 30, 30), 3f);
                var r = Inner(c1, w, h, area);
                g.DrawRectangle(red, r.X, r.Y, r.Width, r.Height);
            }
            if (proposed is { } c2)
            {
                using var amber = new Pen(Color.FromArgb(255, 200, 0), 3f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                var r = Inner(c2, w, h, area);
                g.DrawRectangle(amber, r.X, r.Y, r.Width, r.Height);
            }

            using var border = new Pen(Color.FromArgb(120, 120, 120));
            g.DrawRectangle(border, area.X, area.Y, area.Width, area.Height);
        }
        using var ms = new MemoryStream();
        canvas.Save(ms, ImageFormat.Png);
        // This returns the source size, not the canvas size.
        return (ms.ToArray(), sw, sh);
    }

    /// <summary>
    /// crop fractions → the visible centre as a focus point, plus the zoom relative to the
    /// default fill crop for the box ratio, measured on the horizontal axis.
    /// </summary>
    public static (FocusPoint Focus, float Zoom) AsFocus(CropFractions crop, float sourceWidth, float sourceHeight, float boxRatio)
    {
        var fit = PictureFitter.FocusCrop(sourceWidth, sourceHeight, null, boxRatio, null, 1f);
        // Zoom compares the visible width of the default fill crop with that of the given crop. If
        // the fill keeps 0.8 and the crop keeps 0.4, zoom is 2. The floor keeps a crop that
        // removes the full width from dividing by zero.
        float zoom = (1 - fit.Left - fit.Right) / Math.Max(0.0001f, 1 - crop.Left - crop.Right);
        // The focus is the midpoint of the visible range on each axis: Left 0.2 and Right 0.3 give
        // x = (0.2 + 0.7) / 2 = 0.45.
        return (new FocusPoint((crop.Left + 1 - crop.Right) / 2, (crop.Top + 1 - crop.Bottom) / 2), zoom);
    }

    /// <summary>the same numbers on the 0–1 ruler the image is drawn against</summary>
    public static string Range(CropFractions c)
        => $"x {c.Left:0.00}~{1 - c.Right:0.00}, y {c.Top:0.00}~{1 - c.Bottom:0.00}";

    /// <summary>
    /// Fractions apply to the drawn size w×h, not the source pixels, so the boxes line up with the
    /// ruler.
    /// </summary>
    private static RectangleF Inner(CropFractions c, int w, int h, RectangleF area)
        => new(area.Left + c.Left * w, area.Top + c.Top * h,
               (1 - c.Left - c.Right) * w, (1 - c.Top - c.Bottom) * h);
}
