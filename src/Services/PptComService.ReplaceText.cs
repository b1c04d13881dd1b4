/*
 * Replaces text in a PowerPoint presentation through COM automation, on an STA thread supplied by
 * RunOnSta. A copy of the file that is already open is edited in place; otherwise the file is
 * opened here and closed in the finally block. Text shapes are filtered by the optional targets
 * list and a case-insensitive match, then edited run by run, and the count of changed runs is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public int ReplaceText(string presentationPath, string find, string replace, IReadOnlyList<(int SlideIndex, string Name)>? targets = null)
        => RunOnSta(() =>
        {
            dynamic app = GetOrCreateInstance();

            // Reuse a presentation that is already open in the instance; only a presentation
            // opened here is closed again afterwards.
            object? openPresentation = FindOpenPresentation(app, presentationPath);
            bool opened = openPresentation is null;
            dynamic presentation = openPresentation ?? OpenOwned(app, presentationPath, MsoFalse, MsoFalse, MsoFalse);

            try
            {
                int total = 0;
                foreach (dynamic slide in (System.Collections.IEnumerable)presentation.Slides)
                {
                    foreach (dynamic shape in (System.Collections.IEnumerable)slide.Shapes)
                    {
                        // HasTextFrame is MsoTriState: 0 = none, -1 = present.
                        if ((int)shape.HasTextFrame != MsoTrue) continue;
                        int index = (int)slide.SlideIndex;
                        string name = (string)shape.Name;
                        // A null targets list makes every text shape eligible; otherwise a shape
                        // must match both the slide index and the name of some entry.
                        if (targets != null && !targets.Any(t => t.SlideIndex == index && t.Name == name)) continue;
                        // Whole-shape check so shapes without any match skip the paragraph walk.
                        if (!((string)shape.TextFrame2.TextRange.Text).Contains(find, StringComparison.OrdinalIgnoreCase)) continue;

                        foreach (dynamic para in (System.Collections.IEnumerable)shape.TextFrame2.TextRange.Paragraphs)
                        {
                            // An exception inside a paragraph abandons its remaining runs and
                            // moves on to the next paragraph.
                            try
                            {
                                int runCount = (int)para.Runs.Count;
                                // Runs are indexed from 1. Replacement works within one run only,
                                // so a match split across differently formatted runs passes the
                                // shape check but stays unchanged.
                                for (int r = 1; r <= runCount; r++)
                                {
                                    dynamic run = para.Runs[r];
                                    string txt = (string)run.Text;
                                    if (txt.Contains(find, StringComparison.OrdinalIgnoreCase))
                                    {
                                        run.Text = txt.Replace(find, replace, StringComparison.OrdinalIgnoreCase);
                                        // Counts changed runs, not occurrences: a run "a a" with
                                        // find "a" adds 1.
                                        total++;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }

                // Saving comes before the finally block, so an opened presentation is closed only
                // after its edits are written.
                SaveUnlessKept(presentation);
                return total;
            }
            finally
            {
                if (opened) SafeClose(presentation);
            }
        }, "ReplaceText");
}
