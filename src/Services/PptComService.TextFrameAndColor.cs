/*
 * Finds the TextFrame2 of a named slide shape, or of one table cell when the name ends in a
 * row/column suffix, and captures a paragraph's font colours, leaving unreadable values at zero.
 */
using ValdeVo.Models;
using System.Text.RegularExpressions;

namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
        private static dynamic? ResolveTextFrame(dynamic slide, string shapeName)
        {
            // A name such as "Table 3 [R2C1]" selects the table cell at row 2, column 1.
            Match cellMatch = Regex.Match(shapeName, @"^(.+)\s+\[R(\d+)C(\d+)\]$");
            if (cellMatch.Success)
            {
                int row = int.Parse(cellMatch.Groups[2].Value);
                int col = int.Parse(cellMatch.Groups[3].Value);
                foreach (dynamic shape in MatchingShape(slide, shapeName))
                {
                    // Only the first matching shape is tried; if it has no table, the loop ends
                    // and null is returned.
                    if ((int)shape.HasTable != MsoTrue)
                        break;
                    return shape.Table.Cell(row, col).Shape.TextFrame2;
                }
                return null;
            }
            foreach (dynamic shape in MatchingShape(slide, shapeName))
            {
                if ((int)shape.HasTextFrame != MsoTrue)
                    break;
                return shape.TextFrame2;
            }
            return null;
        }

        private static ParagraphColorSnapshot ReadColor(dynamic para, int slideIndex, string shapeName, int paragraphIndex)
        {
            int fore = 0, objTheme = 0;
            // Each colour is read separately, so if one read fails it stays 0 and the other is
            // still read.
            try { fore = (int)para.Font.Fill.ForeColor.RGB; } catch { }
            try { objTheme = (int)para.Font.Fill.ForeColor.ObjectThemeColor; } catch { }
            return new ParagraphColorSnapshot(slideIndex, shapeName, paragraphIndex, fore, objTheme);
        }
    }
}
