/*
 * Replaces the text of one named shape on a slide of a PowerPoint presentation through COM,
 * running the work on an STA thread. It reuses a presentation that is already open, or opens one
 * itself, then writes the text, calls SaveUnlessKept and closes only what it opened. A name ending
 * in "[RnCm]" targets a single table cell. Any other name updates the shape's text frame paragraph
 * by paragraph, so bullets, indent and font are kept when the paragraph count is unchanged.
 */
using System.Collections;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public void SetShapeText(string presentationPath, int slideIndex, string shapeName, string newText)
    {
        RunOnSta(() =>
        {
            dynamic ppt = GetOrCreateInstance();
            dynamic pres = FindOpenPresentation(ppt, presentationPath);
            // ownedHere records whether this call opened the presentation, so the finally block
            // closes only that one and leaves a presentation that was already open untouched.
            bool ownedHere = pres == null;
            if (ownedHere)
                pres = OpenOwned(ppt, presentationPath, MsoFalse, MsoFalse, MsoFalse);
            try
            {
                dynamic slide = pres.Slides[slideIndex];
                // Example: "Table 3 [R2C4]" matches with row 2 and column 4, and the full name,
                // suffix included, is still passed to MatchingShape.
                var tableMatch = System.Text.RegularExpressions.Regex.Match(shapeName,
                    @"^(.+)\s+\[R(\d+)C(\d+)\]$");
                if (tableMatch.Success)
                {
                    int row = int.Parse(tableMatch.Groups[2].Value);
                    int col = int.Parse(tableMatch.Groups[3].Value);
                    foreach (dynamic s in (IEnumerable)MatchingShape(slide, shapeName))
                    {
                        // Only the first matching shape is considered; if it has no table, nothing
                        // is written and the loop ends.
                        if ((int)s.HasTable != MsoTrue) break;
                        dynamic table = s.Table;
                        table.Cell(row, col).Shape.TextFrame2.TextRange.Text = newText;
                        break;
                    }
                }
                else
                {
                    foreach (dynamic s in (IEnumerable)MatchingShape(slide, shapeName))
                    {
                        if ((int)s.HasTextFrame != MsoTrue) break;
                        dynamic textRange = s.TextFrame2.TextRange;
                        string current = textRange.Text;
                        // Only adjust the literal example text, keep the shape's formatting.
                        string[] newLines = newText.Split('\r');
                        int paraCount = (int)textRange.Paragraphs.Count;
                        // When the text contains a vertical tab or the paragraph count differs,
                        // the whole text is replaced at once and per-paragraph formatting is not
                        // carried over.
                        if (current.Contains('\v') || newLines.Length != paraCount)
                        {
                            textRange.Text = newText; // structure changed
                            break;
                        }
                        for (int i = 1; i <= paraCount; i++)
                        {
                            dynamic p = textRange.Paragraphs(i, 1);
                            string old = p.Text;
                            // The trailing carriage return is reattached to keep paragraph
                            // boundaries, and unchanged paragraphs are skipped: old "Item\r"
                            // equals the new line "Item" plus "\r".
                            string mark = old.EndsWith('\r') ? "\r" : "";
                            if (old != newLines[i - 1] + mark)
                            {
                                // Formatting is captured before the text assignment and reapplied
                                // after it; restoring the bullet character and the font is allowed
                                // to fail silently.
                                dynamic visBullet = p.ParagraphFormat.Bullet.Visible;
                                dynamic bulletChar = p.ParagraphFormat.Bullet.Character;
                                dynamic indent = p.ParagraphFormat.IndentLevel;
                                dynamic pFont = p.Font.Name;
                                dynamic pSize = p.Font.Size;
                                p.Text = newLines[i - 1] + mark;
                                p.ParagraphFormat.Bullet.Visible = visBullet;
                                if ((int)visBullet == MsoTrue)
                                {
                                    try { p.ParagraphFormat.Bullet.Character = bulletChar; } catch { }
                                }
                                p.ParagraphFormat.IndentLevel = indent;
                                try { p.Font.Name = pFont; } catch { }
                                try { p.Font.Size = pSize; } catch { }
                            }
                        }
                        break;
                    }
                }
                // Saving happens inside the try block, so the owned presentation is still closed
                // if saving throws.
                SaveUnlessKept(pres);
            }
            finally
            {
                if (ownedHere)
                    SafeClose(pres);
            }
        }, "SetShapeText");
    }
}
