/*
 * Reads the text of one PowerPoint shape, or of one table cell, through COM and returns one entry
 * per rendered line. Each entry holds the line's text without its trailing break character, how
 * the line ended, and its paragraph's bullet prefix, indent level and font size. Attributes for
 * every paragraph are read first. The line walk then moves to the next paragraph only after a line
 * that ends with Enter. A presentation this call had to open is closed at the end, and one that
 * was already open stays open.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public IReadOnlyList<TextLineInfo> GetTextLineBreaks(string presentationPath, int slideIndex, string shapeName)
    {
        return RunOnSta<IReadOnlyList<TextLineInfo>>(() =>
        {
            var app = GetOrCreateInstance();
            dynamic? pres = FindOpenPresentation(app, presentationPath);
            // Records ownership so that the finally block closes only a presentation opened here
            // and never one the user already has open.
            bool weOpened = false;

            if (pres == null)
            {
                pres = OpenOwned(app, presentationPath, MsoTrue, MsoFalse, MsoFalse);
                weOpened = true;
            }

            try
            {
                // The slide index goes straight to the COM Slides collection, which counts from 1.
                dynamic slide = pres.Slides[slideIndex];

                // Find matching shape
                dynamic? textFrame = null;
                // A name such as "Table 1 [R2C3]" matches, giving row 2 and column 3, and the
                // whole name is still passed to MatchingShape.
                var tableMatch = Regex.Match(shapeName, @"^(.+)\s+\[R(\d+)C(\d+)\]$");
                if (tableMatch.Success)
                {
                    int r = int.Parse(tableMatch.Groups[2].Value);
                    int c = int.Parse(tableMatch.Groups[3].Value);
                    // Only the first yielded shape is examined because the loop breaks after one
                    // pass. If that shape has no table, textFrame stays null and the result is
                    // empty.
                    foreach (dynamic sh in (System.Collections.IEnumerable)MatchingShape(slide, shapeName))
                    {
                        if ((int)sh.HasTable == MsoTrue)
                        {
                            textFrame = sh.Table.Cell(r, c).Shape.TextFrame2;
                        }
                        break;
                    }
                }
                else
                {
                    foreach (dynamic sh in (System.Collections.IEnumerable)MatchingShape(slide, shapeName))
                    {
                        if ((int)sh.HasTextFrame == MsoTrue)
                        {
                            textFrame = sh.TextFrame2;
                        }
                        break;
                    }
                }

                if (textFrame == null) return Array.Empty<TextLineInfo>();

                // TextRange.Lines reflects line wrapping as rendered, so the count includes
                // automatic wraps as well as manual breaks.
                int lineCount = (int)textFrame.TextRange.Lines.Count;
                if (lineCount == 0) return Array.Empty<TextLineInfo>();

                // Attributes snapshot
                var paragraphAttrs = new List<(string text, int indentLevel, float fontSize)>();
                int paraCount = (int)textFrame.TextRange.Paragraphs.Count;
                // Reads paragraphs by 1-based index. Failed reads keep the defaults of indent 1,
                // size 12 and no prefix, so each paragraph still adds exactly one entry and
                // paragraph positions stay aligned.
                for (int i = 1; i <= paraCount; i++)
                {
                    string bulletText = "";
                    int lvl = 1;
                    float fsize = 12f;
                    try
                    {
                        dynamic para = textFrame.TextRange.Paragraphs(i, 1);
                        try
                        {
                            lvl = (int)para.ParagraphFormat.IndentLevel;
                        }
                        catch { }

                        try
                        {
                            float f = (float)para.Font.Size;
                            // A non-positive size is ignored and the 12-point default is kept.
                            if (f > 0) fsize = f;
                        }
                        catch { }

                        // A failure reading the bullet type falls through to the outer catch,
                        // keeping any indent and size already read. Types other than 1, 2 and 3
                        // leave the prefix empty.
                        int bulletType = (int)para.ParagraphFormat.Bullet.Type;
                        if (bulletType == 1) // Unnumbered Bullet
                        {
                            try
                            {
                                int charCode = (int)para.ParagraphFormat.Bullet.Character;
                                // A character code of 0 falls back to "•".
                                bulletText = charCode > 0 ? ((char)charCode).ToString() : "•";
                            }
                            catch { bulletText = "•"; }
                        }
                        else if (bulletType == 2) // Numbered List
                        {
                            try
                            {
                                int num = (int)para.ParagraphFormat.Bullet.Number;
                                // For example, Number 3 gives the prefix "3.".
                                bulletText = $"{num}.";
                            }
                            catch { bulletText = "#."; }
                        }
                        else if (bulletType == 3) // Picture Bullet
                        {
                            bulletText = "■";
                        }
                    }
                    catch { }
                    paragraphAttrs.Add((bulletText, lvl, fsize));
                }

                // Parse native PowerPoint manual breaks
                int paraIndex = 0;
                bool firstLineOfPara = true;
                var lines = new List<TextLineInfo>(lineCount);
                for (int i = 1; i <= lineCount; i++)
                {
                    dynamic line = textFrame.TextRange.Lines(i, 1);
                    string raw = (string)line.Text;
                    LineBreakType breakType = LineBreakType.None;

                    string displayText = raw;
                    // Determine if last character is a native break
                    if (i < lineCount && raw.Length > 0)
                    {
                        char last = raw[raw.Length - 1];
                        if (last == '\r')
                        {
                            breakType = LineBreakType.Enter;
                            displayText = raw.Substring(0, raw.Length - 1);
                        }
                        else if (last == '\x0b')
                        {
                            breakType = LineBreakType.ShiftEnter;
                            displayText = raw.Substring(0, raw.Length - 1);
                        }
                        else
                        {
                            breakType = LineBreakType.AutoWrap;
                        }
                    }
                    else
                    {
                        // The last line may still carry a trailing '\r', which is trimmed here
                        // without counting it as a break.
                        displayText = raw.TrimEnd('\r');
                    }

                    // Paragraph attributes apply to each of its lines;
                    // the bullet prefix only to its first line.
                    string prefix = "";
                    int indentLevel = 1;
                    float fontSize = 12f;
                    // Guards against more Enter breaks than recorded paragraphs. Such extra lines
                    // get the defaults and no prefix.
                    if (paraIndex < paragraphAttrs.Count)
                    {
                        indentLevel = paragraphAttrs[paraIndex].indentLevel;
                        fontSize = paragraphAttrs[paraIndex].fontSize;
                        if (firstLineOfPara)
                        {
                            prefix = paragraphAttrs[paraIndex].text;
                        }
                    }

                    lines.Add(new TextLineInfo(i, displayText, breakType, prefix, indentLevel, fontSize));

                    // Example: a paragraph that wraps once and then ends with Enter gives
                    // AutoWrap, then Enter. Its second line has no prefix, and the line after it
                    // takes paragraph 2's bullet. A ShiftEnter keeps the same paragraph, so the
                    // following line has no bullet.
                    if (breakType == LineBreakType.Enter)
                    {
                        paraIndex++;
                        firstLineOfPara = true;
                    }
                    else
                    {
                        firstLineOfPara = false;
                    }
                }

                return lines;
            }
            finally
            {
                if (weOpened) SafeClose(pres);
            }
        }, "GetTextLineBreaks");
    }
}
