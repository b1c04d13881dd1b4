/*
 * Holds a table's row and column geometry, and converts between #RRGGBB strings and OLE color
 * integers, which keep red in the low byte and blue in the third byte.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValdeVo.Models
{
    public record TableLayout(string Name, IReadOnlyList<float> RowTops, IReadOnlyList<float> RowHeights, IReadOnlyList<float> ColumnLefts, IReadOnlyList<float> ColumnWidths);

    public static class OleColor
    {
        public static int FromHex(string hex)
        {
            string text = hex.Trim().TrimStart('#');
            // Whitespace and a leading '#' are removed first, and only exactly six hex digits
            // pass.
            if (text.Length != 6 || !int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            {
                throw new FormatException($"색은 #RRGGBB 형식이어야 합니다: '{hex}'");
            }
            int red = (rgb >> 16) & 0xFF;
            int green = (rgb >> 8) & 0xFF;
            int blue = rgb & 0xFF;
            // For example, #1A2B3C parses to 0x1A2B3C and is returned as 0x3C2B1A.
            return red | (green << 8) | (blue << 16);
        }

        public static string ToHex(int ole)
        {
            int red = ole & 0xFF;
            int green = (ole >> 8) & 0xFF;
            int blue = (ole >> 16) & 0xFF;
            return $"#{red:X2}{green:X2}{blue:X2}";
        }
    }
}
