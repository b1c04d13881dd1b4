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
        /// <summary>
        /// ParagraphIndex 0 inserts before paragraph 1. Any other value inserts after that
        /// paragraph, so the new one becomes paragraph ParagraphIndex + 1.
        /// </summary>
        private static void InsertParagraphAfter(
            dynamic tr, ParagraphEdit edit, bool markRed, List<ParagraphColorSnapshot> snapshots)
        {
            dynamic inserted;
            dynamic source;
            int atIndex;

            if (edit.ParagraphIndex == 0)
            {
                // Insert before paragraph 1 - new text gets paragraph 1's original formatting
                source = tr.Paragraphs(1, 1);
                inserted = source.InsertBefore(edit.NewText + "\r");
                atIndex = 1;
            }
            else
            {
                source = tr.Paragraphs(edit.ParagraphIndex, 1);
                string prevText = (string)source.Text;
                // Where the \r goes keeps the new text its own paragraph. After a \r-ended
                // paragraph it trails the text, and after the last paragraph it leads it.
                if (!prevText.EndsWith('\r'))
                {
                    // Last paragraph has no trailing \r - insert \r before new text
                    inserted = source.InsertAfter("\r" + edit.NewText);
                }
                else
                {
                    inserted = source.InsertAfter(edit.NewText + "\r");
                }
                atIndex = edit.ParagraphIndex + 1;
            }

            // Mark the new paragraph red for safe undo
            if (markRed)
            {
                // The snapshot is recorded even when setting the colour below fails.
                snapshots.Add(ReadColor(source, edit.SlideIndex, edit.ShapeName, atIndex));
                // 0xFF is red because Office packs RGB as 0xBBGGRR.
                try { inserted.Font.Fill.ForeColor.RGB = 0xFF; } catch { /* ignore */ }
            }
        }
    }
}
