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
            if (text.Length != 6 || !int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var result))
            {
                throw new FormatException($"색은 #RRGGBB 형식이어야 합니다: '{hex}'");
            }
            int num = (result >> 16) & 0xFF;
            int num2 = (result >> 8) & 0xFF;
            int num3 = result & 0xFF;
            return num | (num2 << 8) | (num3 << 16);
        }

        public static string ToHex(int ole)
        {
            int num = ole & 0xFF;
            int num2 = (ole >> 8) & 0xFF;
            int num3 = (ole >> 16) & 0xFF;
            return $"#{num:X2}{num2:X2}{num3:X2}";
        }
    }
}
