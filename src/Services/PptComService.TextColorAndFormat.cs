using System;
using ValdeVo.Models;

namespace ValdeVo.Services;

/// <summary>
/// PowerPoint COM automation for formatting operations on a single shape.
///
/// Single-character color: a selection like `text:src|find:姓名|color:red`
/// finds every `姓名` as a substring inside the target shape and tints just those
/// characters via TextRange.Characters(start, length).Font.Fill.ForeColor.RGB.
/// All non-overlapping matches get recolored.
///
/// `patch` selections (set size / bold / color / font / spacing): applied to
/// the whole shape via TextFrame2.TextRange.Font; only the values present in the
/// patch are changed.
/// </summary>
public partial class PptComService : IPptComService
{
    public int SetTextColor(string presentationPath, int slideIndex, string address, string find, string color)
    {
        return OnSlide<int>(presentationPath, slideIndex, true, slide =>
        {
            // An empty search string would match at every position, so 0 is returned and the shape
            // is left as is.
            if (string.IsNullOrEmpty(find))
            {
                return 0;
            }

            dynamic range = RequireShape(slide, slideIndex, address).TextFrame2.TextRange;
            string fullText = (string)range.Text;
            int value = OleColor.FromHex(color);
            int count = 0;
            // The search is ordinal and resumes after each match, so overlaps are skipped. E.g.
            // "aaa" with find "aa" colours only characters 1–2.
            int idx = fullText.IndexOf(find, StringComparison.Ordinal);
            while (idx >= 0)
            {
                // Characters is 1-based, so the 0-based string index is shifted by one.
                range.Characters(idx + 1, find.Length).Font.Fill.ForeColor.RGB = value;
                count++;
                idx = fullText.IndexOf(find, idx + find.Length, StringComparison.Ordinal);
            }

            return count;
        }, "SetTextColor");
    }

    public void SetTextFormat(string presentationPath, int slideIndex, string address, TextFormatPatch patch)
    {
        OnSlide<bool>(presentationPath, slideIndex, true, slide =>
        {
            dynamic font = RequireShape(slide, slideIndex, address).TextFrame2.TextRange.Font;

            // Fields left unset in the patch leave the font unchanged.
            if (patch.Size.HasValue)
            {
                font.Size = patch.Size.Value;
            }
            if (patch.Bold.HasValue)
            {
                font.Bold = patch.Bold.Value ? MsoTrue : MsoFalse;
            }
            if (patch.Spacing.HasValue)
            {
                font.Spacing = patch.Spacing.Value;
            }
            if (patch.Color != null)
            {
                font.Fill.ForeColor.RGB = OleColor.FromHex(patch.Color);
            }
            if (!string.IsNullOrEmpty(patch.FontName))
            {
                font.Name = patch.FontName;
                // NameFarEast is set as well, so East Asian characters take the font too.
                font.NameFarEast = patch.FontName;
            }

            return true;
        }, "SetTextFormat");
    }
}
