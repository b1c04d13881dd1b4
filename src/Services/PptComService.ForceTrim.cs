/*
 * Shrinks an overflowing shape's text by deleting trailing paragraphs, then cutting the last
 * remaining paragraph and adding an ellipsis. It returns true only if the shape still overflowed
 * once paragraph deletion stopped.
 */
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    private static bool ForceTrim(dynamic shape, PptRules rules)
    {
        dynamic paragraphs = shape.TextFrame2.TextRange.Paragraphs;
        while (IsOverflowing(shape, rules) && (int)paragraphs.Count > 1)
        {
            paragraphs[(int)paragraphs.Count].Delete();
        }

        if (IsOverflowing(shape, rules) && (int)paragraphs.Count >= 1)
        {
            dynamic last = paragraphs[(int)paragraphs.Count];
            string text = ((string)last.Text).TrimEnd('\r', '\n', ' ');
            while (IsOverflowing(shape, rules) && text.Length > 5)
            {
                // Cutting two characters also removes the earlier ellipsis, so each pass shortens
                // the text by one: "abcdefg" becomes "abcde…", then "abcd…".
                text = text.Substring(0, text.Length - 2) + "…";
                if ((int)last.Runs.Count > 0)
                    last.Text = text;
            }
            return true;
        }
        return false;
    }
}
