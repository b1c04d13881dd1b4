/*
 * Applies find-and-replace rules to the text of every shape that has a text frame on every slide
 * of a PowerPoint presentation, inside RunOnSta. It reuses the presentation if it is already open
 * and otherwise opens it itself. Text is edited run by run, and the before and after text of each
 * changed shape is recorded. The file is saved through SaveUnlessKept only when something changed,
 * and it is closed only if this call opened it.
 */
using System;
using System.Collections.Generic;
using ValdeVo.Models;

#nullable enable

namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
        public IReadOnlyList<(int SlideIndex, string Name, string Before, string After)> ApplyRules(
            string presentationPath, IReadOnlyList<ReplaceRule> rules)
        {
            return RunOnSta<IReadOnlyList<(int, string, string, string)>>(() =>
            {
                // With no rules the method returns before PowerPoint is reached at all.
                if (rules.Count == 0) return Array.Empty<(int, string, string, string)>();

                dynamic app = GetOrCreateInstance();
                dynamic? pres = FindOpenPresentation(app, presentationPath);
                // The finally block uses this flag so that it closes only a presentation this call
                // opened, and leaves one the user already had open.
                bool owned = pres == null;
                if (owned) pres = OpenOwned(app, presentationPath, MsoFalse, MsoFalse, MsoFalse);

                try
                {
                    var changes = new List<(int, string, string, string)>();
                    foreach (dynamic slide in (System.Collections.IEnumerable)pres!.Slides)
                    {
                        int slideIdx = (int)slide.SlideIndex;
                        foreach (dynamic shp in (System.Collections.IEnumerable)slide.Shapes)
                        {
                            if ((int)shp.HasTextFrame != MsoTrue) continue;
                            string name = (string)shp.Name;
                            string before = (string)shp.TextFrame2.TextRange.Text;
                            string after = before;

                            foreach (var rule in rules)
                            {
                                // An empty Find is skipped because Contains always matches it and
                                // string.Replace throws on an empty old value.
                                if (string.IsNullOrEmpty(rule.Find)) continue;
                                var cmp = rule.CaseSensitive ? StringComparison.Ordinal
                                                             : StringComparison.OrdinalIgnoreCase;
                                // The rule is tested against the accumulated text, so each rule
                                // sees the results of the rules before it.
                                if (after.Contains(rule.Find, cmp))
                                {
                                    // Run-level replacement to preserve formatting
                                    foreach (dynamic para in (System.Collections.IEnumerable)shp.TextFrame2.TextRange.Paragraphs)
                                    {
                                        try
                                        {
                                            int runs = (int)para.Runs.Count;
                                            // The Runs collection is 1-based, and its count is
                                            // read once before the loop starts.
                                            for (int r = 1; r <= runs; r++)
                                            {
                                                dynamic run = para.Runs[r];
                                                string rt = (string)run.Text;
                                                // Matching happens inside a single run, so a Find
                                                // that spans two runs matches the shape's text but
                                                // is not replaced.
                                                if (rt.Contains(rule.Find, cmp))
                                                    run.Text = rt.Replace(rule.Find, rule.Replace, cmp);
                                            }
                                        }
                                        catch { /* paragraph without accessible runs */ }
                                    }
                                    // The text is read back from the shape so that the next rule
                                    // and the final comparison see the run edits.
                                    after = (string)shp.TextFrame2.TextRange.Text;
                                }
                            }

                            // A shape is reported only if its text really changed. For example,
                            // replacing "a" with "a" adds no entry.
                            if (after != before)
                                changes.Add((slideIdx, name, before, after));
                        }
                    }

                    if (changes.Count > 0) SaveUnlessKept(pres);
                    return changes;
                }
                finally
                {
                    if (owned) SafeClose(pres!);
                }
            }, nameof(ApplyRules));
        }
    }
}
