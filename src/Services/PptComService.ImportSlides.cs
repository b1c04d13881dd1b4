/*
 * Copies slides from one PowerPoint presentation into another through late-bound COM calls run by
 * RunOnSta, reusing presentations already open in the running instance and opening the rest
 * through OpenOwned. Each method checks indices against the live slide counts, copies and pastes
 * the slides, moves them into place, and calls SaveUnlessKept on the target. It then closes, in
 * finally blocks, only the presentations it opened itself, so they are released even when a step
 * throws.
 */
using System;
using System.Linq;

namespace ValdeVo.Services;

/// <summary>
/// Late-bound PowerPoint automation.
/// </summary>
public partial class PptComService : IPptComService
{
    public int ImportSlide(string sourcePath, int sourceSlideIndex, string targetPath, int insertAfterSlideIndex) =>
        RunOnSta(() =>
        {
            var app = GetOrCreateInstance();
            var source = FindOpenPresentation(app, sourcePath);
            var target = FindOpenPresentation(app, targetPath);
            // These flags record which presentations this call opened, so the ones the user
            // already had open stay open.
            bool appOpenedSource = source == null;
            bool appOpenedTarget = target == null;

            // The source is opened before the try, so if that open throws, there is nothing to
            // close yet.
            if (appOpenedSource) source = OpenOwned(app, sourcePath, MsoTrue, MsoFalse, MsoFalse);
            try
            {
                if (appOpenedTarget) target = OpenOwned(app, targetPath, MsoFalse, MsoFalse, MsoFalse);

                // Slide indices are 1-based; an insertAfterSlideIndex of 0 places the slide first,
                // and Count appends it.
                if (sourceSlideIndex < 1 || sourceSlideIndex > (int)source.Slides.Count) throw new ArgumentOutOfRangeException(nameof(sourceSlideIndex));
                if (insertAfterSlideIndex < 0 || insertAfterSlideIndex > (int)target.Slides.Count) throw new ArgumentOutOfRangeException(nameof(insertAfterSlideIndex));

                source.Slides[sourceSlideIndex].Copy();
                dynamic pasted = target.Slides.Paste();
                // For example, an insertAfterSlideIndex of 3 moves the pasted slide to position 4,
                // which is returned.
                int newPosition = insertAfterSlideIndex + 1;
                pasted.MoveTo(newPosition);
                SaveUnlessKept(target);
                return newPosition;
            }
            finally
            {
                if (appOpenedTarget) SafeClose(target);
                if (appOpenedSource) SafeClose(source);
            }
        }, nameof(ImportSlide));

    public (int FirstInsertedIndex, int LastInsertedIndex) ImportSlides(
        string sourcePath, int fromSlide, int toSlide, string targetPath, int insertAfterSlideIndex) =>
        RunOnSta(() =>
        {
            var app = GetOrCreateInstance();
            // The flags are taken before anything is opened, so a presentation this call opens is
            // not mistaken for one the user had open.
            bool appOpenedSource = FindOpenPresentation(app, sourcePath) == null;
            bool appOpenedTarget = FindOpenPresentation(app, targetPath) == null;

            var source = FindOpenPresentation(app, sourcePath)
                         ?? OpenOwned(app, sourcePath, MsoTrue, MsoFalse, MsoFalse);
            try
            {
                var target = FindOpenPresentation(app, targetPath)
                             ?? OpenOwned(app, targetPath, MsoFalse, MsoFalse, MsoFalse);
                try
                {
                    int sourceCount = (int)source.Slides.Count;
                    if (fromSlide < 1 || toSlide < fromSlide || toSlide > sourceCount)
                        throw new ArgumentOutOfRangeException(nameof(fromSlide));
                    if (insertAfterSlideIndex < 0 || insertAfterSlideIndex > (int)target.Slides.Count)
                        throw new ArgumentOutOfRangeException(nameof(insertAfterSlideIndex));

                    // For example, fromSlide 2 and toSlide 4 copy slides [2, 3, 4] in a single
                    // range.
                    source.Slides.Range(Enumerable.Range(fromSlide, toSlide - fromSlide + 1).ToArray()).Copy();
                    // The slides are pasted at the end first and then moved into place below.
                    dynamic pasted = target.Slides.Paste(target.Slides.Count + 1);
                    int firstNewPosition = insertAfterSlideIndex + 1;
                    int pastedCount = (int)pasted.Count;
                    // Moving the last pasted slide first keeps the source order. For example, A,
                    // B, C moved to 2 in reverse each push the earlier ones down, so they end up
                    // at 2, 3, 4.
                    for (int offset = pastedCount - 1; offset >= 0; offset--)
                        pasted[offset + 1].MoveTo(firstNewPosition);
                    int lastNewPosition = firstNewPosition + pastedCount - 1;
                    SaveUnlessKept(target);
                    return (firstNewPosition, lastNewPosition);
                }
                finally
                {
                    // The nested finally closes the target before the source, and it still closes
                    // the source if opening the target throws.
                    if (appOpenedTarget) SafeClose(target);
                }
            }
            finally
            {
                if (appOpenedSource) SafeClose(source);
            }
        }, nameof(ImportSlides));
}
