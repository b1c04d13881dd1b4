/*
 * Records that describe a picture and its placement, plus a text round-trip for the placed state.
 * PlacedState.Format writes "l,t,w,h;L,T,R,B", and Parse reverses it by splitting on ';' and
 * handing each half to ParseNums. Any malformed part makes Parse return null rather than a partial
 * state. Differences compares a saved PlacedState with current values within fixed tolerances and
 * names which groups changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ValdeVo.Models
{
    /// <summary>배치된 그림 — 이미지 파일 + 자리·자르기.</summary>
    public record PlacedPicture(string Name, string Address, float Left, float Top,
        float Width, float Height, CropFractions Crop, int? PixelWidth = null, int? PixelHeight = null);

    /// <summary>원본 그림 정보 — 크롭 비율 + 풀사이즈 + 원본 픽셀 크기 + 배치 상태(dirty 감지용).</summary>
    public record PictureInfo(
        CropFractions Crop, float FullWidth, float FullHeight,
        int? PixelWidth = null, int? PixelHeight = null, string? SourcePath = null)
    {
        public PlacedState? Placed { get; init; }
        public string? Credit { get; init; }
        public string? License { get; init; }
    }

    /// <summary>잘랐을 때의 자리·자르기 + 텍스트로 저장되는 라운드트립 형식.</summary>
    public record PlacedState(BoxF Box, CropFractions Crop)
    {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark, so the ',' field separator cannot
        /// collide with a locale's decimal comma.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        // "left,top,width,height;L,T,R,B" — 상자는 소수 둘째 자리, 자르기는 넷째 자리까지 보존.
        public string Format()
            => string.Join(",", new[] { Box.Left, Box.Top, Box.Width, Box.Height }.Select(v => v.ToString("0.##", Inv)))
             + ";" + string.Join(",", new[] { Crop.Left, Crop.Top, Crop.Right, Crop.Bottom }.Select(v => v.ToString("0.####", Inv)));

        public static PlacedState? Parse(string? text)
        {
            // Null text or any count of ';' other than exactly one gives null.
            var halves = text?.Split(';');
            if (halves == null || halves.Length != 2) return null;
            var box = ParseNums(halves[0]);
            // The crop half is parsed only when the box half succeeded.
            var crop = box != null ? ParseNums(halves[1]) : null;
            return box != null && crop != null
                ? new PlacedState(new BoxF(box[0], box[1], box[2], box[3]), new CropFractions(crop[0], crop[1], crop[2], crop[3]))
                : null;
        }

        /// <summary>
        /// Requires exactly four invariant floats, e.g. "10,20.5,100,50" gives [10,20.5,100,50] and
        /// "1,2,3" gives null.
        /// </summary>
        internal static float[]? ParseNums(string s)
        {
            var parts = s.Split(',');
            if (parts.Length != 4) return null;
            var nums = new float[4];
            for (int i = 0; i < 4; i++)
                if (!float.TryParse(parts[i], System.Globalization.NumberStyles.Float, Inv, out nums[i])) return null;
            return nums;
        }

        /// <summary>현재 자리·자르기와 달라진 항목 이름들(반올림 오차는 무시), 같으면 null.</summary>
        public string? Differences(BoxF now, CropFractions crop)
        {
            var changed = new List<string>();
            // A box edge must move by more than 0.75 to count, e.g. saved Left 10 with current
            // 10.6 is unchanged but 10.8 adds "자리".
            if (Math.Abs(now.Left - Box.Left) > 0.75f || Math.Abs(now.Top - Box.Top) > 0.75f) changed.Add("자리");
            if (Math.Abs(now.Width - Box.Width) > 0.75f || Math.Abs(now.Height - Box.Height) > 0.75f) changed.Add("크기");
            // Crop fractions use a 0.005 tolerance, so 0.100 against 0.104 is ignored.
            if (Math.Abs(crop.Left - Crop.Left) > 0.005f || Math.Abs(crop.Top - Crop.Top) > 0.005f
                || Math.Abs(crop.Right - Crop.Right) > 0.005f || Math.Abs(crop.Bottom - Crop.Bottom) > 0.005f)
                changed.Add("자르기");
            // Names join with "·", e.g. "자리·자르기".
            return changed.Count > 0 ? string.Join("·", changed) : null;
        }
    }
}
