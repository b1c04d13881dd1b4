using System.Collections.Concurrent;
using System.Collections.Generic;
using ValdeVo.Models;

namespace ValdeVo.Services
{
    /// <summary>
    /// Uses native COM (IDispatch) to drive PowerPoint directly.
    /// </summary>
    public partial class PptComService : IPptComService
    {
        private static void InsertParagraphAfter(
            dynamic tr, ParagraphEdit edit, bool markRed, List<ParagraphColorSnapshot> snapshots)
        {
            dynamic inserted;
            dynamic source;
            int atIndex;

            if (edit.ParagraphIndex == 0)
            {
                // Insert before paragraph 1 - new text gets paragraph 1's original formatting
                dynamic p1 = tr.Paragraphs(1, 1);
                source = p1;
                inserted = p1.InsertBefore(edit.NewText + "\r");
                atIndex = 1;
            }
            else
            {
                dynamic prev = tr.Paragraphs(edit.ParagraphIndex, 1);
                source = prev;
                string prevText = (string)prev.Text;
                if (!prevText.EndsWith('\r'))
                {
                    // Last paragraph has no trailing \r - insert \r before new text
                    inserted = prev.InsertAfter("\r" + edit.NewText);
                }
                else
                {
                    inserted = prev.InsertAfter(edit.NewText + "\r");
                }
                atIndex = edit.ParagraphIndex + 1;
            }

            // Mark the new paragraph red for safe undo
            if (markRed)
            {
                snapshots.Add(ReadColor(source, edit.SlideIndex, edit.ShapeName, atIndex));
                try { inserted.Font.Fill.ForeColor.RGB = 0xFF; } catch { /* ignore */ }
            }
        }
    }
}
