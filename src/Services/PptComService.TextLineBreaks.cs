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
            bool weOpened = false;

            if (pres == null)
            {
                pres = OpenOwned(app, presentationPath, -1, 0, 0);
                weOpened = true;
            }

            try
            {
                dynamic slide = pres.Slides[slideIndex];

                // Find matching shape
                dynamic? table = null;
                var tableMatch = Regex.Match(shapeName, @"^(.+)\s+\[R(\d+)C(\d+)\]$");
                if (tableMatch.Success)
                {
                    int r = int.Parse(tableMatch.Groups[2].Value);
                    int c = int.Parse(tableMatch.Groups[3].Value);
                    foreach (dynamic sh in (System.Collections.IEnumerable)MatchingShape(slide, shapeName))
                    {
                        if ((int)sh.HasTable == -1)
                        {
                            table = sh.Table.Cell(r, c).Shape.TextFrame2;
                        }
                        break;
                    }
                }
                else
                {
                    foreach (dynamic sh in (System.Collections.IEnumerable)MatchingShape(slide, shapeName))
                    {
                        if ((int)sh.HasTextFrame == -1)
                        {
                            table = sh.TextFrame2;
                        }
                        break;
                    }
                }

                if (table == null) return Array.Empty<TextLineInfo>();

                int lineCount = (int)table.TextRange.Lines.Count;
                if (lineCount == 0) return Array.Empty<TextLineInfo>();

                // 1. Attributes Snapshot
                var custAttrs = new List<(string text, int indentLevel, float fontSize)>();
                int paraCount = (int)table.TextRange.Paragraphs.Count;
                for (int i = 1; i <= paraCount; i++)
                {
                    string ptxt = "";
                    int lvl = 1;
                    float fsize = 12f;
                    try
                    {
                        dynamic para = table.TextRange.Paragraphs(i, 1);
                        try
                        {
                            lvl = (int)para.ParagraphFormat.IndentLevel;
                        }
                        catch { }

                        try
                        {
                            float f = (float)para.Font.Size;
                            if (f > 0) fsize = f;
                        }
                        catch { }

                        int t = (int)para.ParagraphFormat.Bullet.Type;
                        if (t == 1) // Unnumbered Bullet
                        {
                            try
                            {
                                int charCode = (int)para.ParagraphFormat.Bullet.Character;
                                ptxt = charCode > 0 ? ((char)charCode).ToString() : "•";
                            }
                            catch { ptxt = "•"; }
                        }
                        else if (t == 2) // Numbered List
                        {
                            try
                            {
                                int num = (int)para.ParagraphFormat.Bullet.Number;
                                ptxt = $"{num}.";
                            }
                            catch { ptxt = "#."; }
                        }
                        else if (t == 3) // Picture Bullet
                        {
                            ptxt = "■";
                        }
                    }
                    catch { }
                    custAttrs.Add((ptxt, lvl, fsize));
                }

                // Parse native PowerPoint manual breaks
                int paraIndex = 0;
                bool firstLineOfPara = true;
                var lines = new List<TextLineInfo>(lineCount);
                for (int i = 1; i <= lineCount; i++)
                {
                    dynamic line = table.TextRange.Lines(i, 1);
                    string raw = (string)line.Text;
                    LineBreakType bt = LineBreakType.None;

                    string displayText = raw;
                    // Determine if last character is a native break
                    if (i < lineCount && raw.Length > 0)
                    {
                        char last = raw[raw.Length - 1];
                        if (last == '\r')
                        {
                            bt = LineBreakType.Enter;
                            displayText = raw.Substring(0, raw.Length - 1);
                        }
                        else if (last == '\x0b')
                        {
                            bt = LineBreakType.ShiftEnter;
                            displayText = raw.Substring(0, raw.Length - 1);
                        }
                        else
                        {
                            bt = LineBreakType.AutoWrap;
                        }
                    }
                    else
                    {
                        displayText = raw.TrimEnd('\r');
                    }

                    // Paragraph attributes apply to each of its lines;
                    // the bullet prefix only to its first line.
                    string prefix = "";
                    int indentLevel = 1;
                    float fontSize = 12f;
                    if (paraIndex < custAttrs.Count)
                    {
                        indentLevel = custAttrs[paraIndex].indentLevel;
                        fontSize = custAttrs[paraIndex].fontSize;
                        if (firstLineOfPara)
                        {
                            prefix = custAttrs[paraIndex].text;
                        }
                    }

                    lines.Add(new TextLineInfo(i, displayText, bt, prefix, indentLevel, fontSize));

                    if (bt == LineBreakType.Enter)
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
