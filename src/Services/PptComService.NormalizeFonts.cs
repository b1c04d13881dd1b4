/*
 * Replaces disallowed fonts in a PowerPoint presentation through COM automation, with the work run
 * on an STA thread. Every text run in each shape that has a text frame is checked against the
 * allowed-font set from the current rules, and a disallowed name is swapped for its mapped
 * fallback or the default. The presentation is then saved unless kept, closed in a finally block,
 * and the number of changed runs is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Drawing;
using Drawing = System.Drawing;
using RgbColor = System.Drawing.Color;

namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
        #region NormalizeFonts (COM)

        public int NormalizeFonts(string presentationPath)
        {
            return RunOnSta(() =>
            {
                var rules = PptRules.Current;

                dynamic ppApp = GetOrCreateInstance();
                dynamic pres  = OpenOwned(ppApp, presentationPath, MsoFalse, MsoFalse, MsoFalse);

                try
                {
                    int count = 0;

                    foreach (dynamic? slide in (System.Collections.IEnumerable)pres.Slides)
                    {
                        foreach (dynamic? shape in (System.Collections.IEnumerable)slide.Shapes)
                        {
                            // HasTextFrame comes back as an Office tri-state value rather than a
                            // bool, so it is compared as an int.
                            if ((int)shape.HasTextFrame == MsoTrue)
                            {
                                foreach (dynamic? para in (System.Collections.IEnumerable)shape.TextFrame2.TextRange.Paragraphs)
                                {
                                    // A failure on any run abandons the rest of that paragraph
                                    // only; runs already renamed stay counted and the next
                                    // paragraph continues.
                                    try
                                    {
                                        // COM collections are 1-based, so the loop runs from 1 to
                                        // Count inclusive.
                                        int n = (int)para.Runs.Count;
                                        for (int i = 1; i <= n; i++)
                                        {
                                            dynamic run = para.Runs[i];
                                            string font = (string)run.Font.Name;
                                            if (!rules.AllowedFontsSet.Contains(font))
                                            {
                                                // Uses the mapped replacement when the map has an
                                                // entry for this font, otherwise the default
                                                // fallback.
                                                run.Font.Name = rules.FallbackMapCI.GetValueOrDefault(
                                                                   font, rules.DefaultFontFallback);
                                                count++;
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    SaveUnlessKept(pres);
                    return count;
                }
                finally
                {
                    // Closing in finally releases the presentation even when enumeration or saving
                    // throws.
                    SafeClose(pres);
                }
            }, nameof(NormalizeFonts));
        }

        #endregion

    }
}
