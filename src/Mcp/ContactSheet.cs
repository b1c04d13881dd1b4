/*
 * Joins several images into one PNG grid, with a label strip above each cell. Compose loads images
 * from file paths, sizes every cell from the first image's aspect ratio and stretches each image
 * into that cell. ComposeImages takes raw bytes instead, fits each image inside a fixed cell while
 * keeping its own ratio, and writes a notice in any cell it cannot decode. Both methods place
 * cells with the same Gap-based row and column arithmetic and return the encoded PNG bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace ValdeVo.Mcp;

/// <summary>
/// 여러 장의 이미지를 한 장에 번호표와 함께 모은다. 보는 창 기능은
/// 두지 않는 채로, 살펴볼 쪽을 추린 뒤 기존의 보기를 한 번만 쓰게 하는 부품이다. 그림에
/// 번호가 적혀 있어 검사 결과와도 바로 이어진다.
/// </summary>
public static class ContactSheet
{
    public const int CellWidth = 320;
    public const int Gap = 8;
    public const int LabelHeight = 20;

    /// <summary>번호가 있는 이미지들을 columns열의 격자로 붙여 PNG 바이트로 돌려준다</summary>
    public static byte[] Compose(IReadOnlyList<(int Page, string Path)> pages, int columns)
    {
        if (pages.Count == 0) throw new ArgumentException("모을 쪽이 없습니다.");

        var loaded = new List<(int Page, Image Image)>();
        try
        {
            // If a load throws partway through, the finally block still disposes the images
            // already added to loaded.
            foreach (var p in pages) loaded.Add((p.Page, Image.FromFile(p.Path)));
            var first = loaded[0].Image;
            // Cell height follows the first image only, for example 1280x720 gives
            // round(320*720/1280) = 180.
            int cellH = (int)Math.Round(CellWidth * (double)first.Height / first.Width);
            // With fewer pages than columns the sheet shrinks to the page count, so no empty
            // columns are left on the right.
            columns = Math.Min(columns, loaded.Count);
            // Ceiling division, for example 5 pages in 3 columns gives 2 rows.
            int rows = (loaded.Count + columns - 1) / columns;
            // Each column adds one cell plus its trailing gap after a leading gap, for example 3
            // columns gives 8 + 3*328 = 992 pixels.
            int width = Gap + columns * (CellWidth + Gap);
            int height = Gap + rows * (LabelHeight + cellH + Gap);

            using var sheet = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(sheet))
            {
                g.Clear(Color.FromArgb(232, 232, 232));
                // 원본을 한 번에 크게 줄이므로 기본 보간으론 뭉개진다
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                using var font = new Font("Malgun Gothic", 10, FontStyle.Bold);
                using var pen = new Pen(Color.FromArgb(160, 160, 160));
                for (int i = 0; i < loaded.Count; i++)
                {
                    // Index i fills row by row, for example i=4 with 3 columns lands in column 1,
                    // row 1, at x = 8 + 328 = 336.
                    int x = Gap + i % columns * (CellWidth + Gap);
                    int y = Gap + i / columns * (LabelHeight + cellH + Gap);
                    g.DrawString($"{loaded[i].Page}쪽", font, Brushes.Black, x, y + 2);
                    var area = new Rectangle(x, y + LabelHeight, CellWidth, cellH);
                    g.DrawImage(loaded[i].Image, area); // 비율은 첫 쪽에 맞췄다
                    g.DrawRectangle(pen, area);
                }
            }
            using var ms = new MemoryStream();
            sheet.Save(ms, ImageFormat.Png);
            // The PNG bytes are copied out here, before the sheet and the source images are
            // disposed.
            return ms.ToArray();
        }
        finally
        {
            // Runs after the return value is built as well as on failure, releasing the
            // file-backed images.
            foreach (var l in loaded) l.Image.Dispose();
        }
    }

    /// <summary>
    /// 바이트로 이미 들고 있는 그림들을 이름표와 함께 격자로 붙인다. 파일에서
    /// 읽는 Compose와 달리 원본 바이트를 그대로 받는다. 열지 못한 그림은 그 칸에
    /// "읽지 못함"으로 적는다.
    /// </summary>
    public static byte[] ComposeImages(IReadOnlyList<(string Name, string Caption, byte[]? Data)> items,
        int columns, int cellWidth = 300, int cellHeight = 225)
    {
        if (items.Count == 0) throw new ArgumentException("모을 그림이 없습니다.");
        // The column count is first capped at the item count and then held to the range 1..8, for
        // example 0 requested with 5 items gives 1.
        columns = Math.Clamp(Math.Min(columns, items.Count), 1, 8);
        int rows = (items.Count + columns - 1) / columns;
        int labelH = 34;

        using var sheet = new Bitmap(Gap + columns * (cellWidth + Gap),
            Gap + rows * (labelH + cellHeight + Gap), PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(sheet))
        {
            g.Clear(Color.FromArgb(232, 232, 232));
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            using var nameFont = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
            using var capFont = new Font("Malgun Gothic", 8.5f);
            using var pen = new Pen(Color.FromArgb(160, 160, 160));
            using var unknown = new SolidBrush(Color.White);
            var trimmed = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            for (int i = 0; i < items.Count; i++)
            {
                int x = Gap + i % columns * (cellWidth + Gap);
                int y = Gap + i / columns * (labelH + cellHeight + Gap);
                g.DrawString(items[i].Name, nameFont, Brushes.Black, new RectangleF(x, y, cellWidth, 17), trimmed);
                g.DrawString(items[i].Caption, capFont, Brushes.DimGray, new RectangleF(x, y + 16, cellWidth, 16), trimmed);
                var area = new Rectangle(x, y + labelH, cellWidth, cellHeight);
                // The white fill shows the cell's extent behind letterboxed images and behind the
                // "읽지 못함" notice.
                g.FillRectangle(unknown, area);
                Image? img = null;
                try
                {
                    // A null Data skips decoding, so img stays null and the cell gets the notice.
                    if (items[i].Data is { } bytes)
                        img = Image.FromStream(new MemoryStream(bytes)); // 형식은 바이트에서 읽는다
                }
                catch (ArgumentException) { } // .NET이 열지 못하는 형식(PDF의 JBIG2 등)
                if (img == null)
                {
                    g.DrawString("읽지 못함", capFont, Brushes.Firebrick, x + 8, y + labelH + 8);
                }
                else using (img)
                {
                    // Uses the smaller ratio so the whole image fits, for example 600x300 in
                    // 300x225 gives scale 0.5, drawn 300x150 with a vertical offset of (225-150)/2
                    // = 37.5.
                    float scale = Math.Min((float)cellWidth / img.Width, (float)cellHeight / img.Height);
                    float dw = img.Width * scale, dh = img.Height * scale;
                    g.DrawImage(img, x + (cellWidth - dw) / 2, y + labelH + (cellHeight - dh) / 2, dw, dh);
                }
                // The border is drawn last so it stays on top of the image edges.
                g.DrawRectangle(pen, area);
            }
        }
        using var ms = new MemoryStream();
        sheet.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
