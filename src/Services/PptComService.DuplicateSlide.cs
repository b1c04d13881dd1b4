/*
 * Duplicates one slide of a presentation and moves the copy to a chosen position, returning the
 * copy's new 1-based index. The presentation is reused if it is already open in the running
 * instance. Otherwise it is opened for this call and closed afterwards.
 */
using System;

namespace ValdeVo.Services
{
    /// <summary>
    /// Wszystkie operacje na PowerPoint przez COM.
    /// </summary>
    public partial class PptComService : IPptComService
    {
        /// <summary>
        /// Duplikuje slajd sourceSlideIndex i wstawia kopię za slajdem insertAfterSlideIndex.
        /// </summary>
        public int DuplicateSlide(string presentationPath, int sourceSlideIndex, int insertAfterSlideIndex)
        {
            return RunOnSta(() =>
            {
                var app = GetOrCreateInstance();
                var pres = FindOpenPresentation(app, presentationPath);
                // Only a presentation opened here is closed in the finally block, so one the user
                // already had open stays open.
                bool weOpened = pres == null;
                if (weOpened)
                    pres = OpenOwned(app, presentationPath, MsoFalse, MsoFalse, MsoFalse);
                try
                {
                    int count = (int)pres.Slides.Count;
                    if (sourceSlideIndex < 1 || sourceSlideIndex > count)
                        throw new ArgumentOutOfRangeException(nameof(sourceSlideIndex));
                    // Zero is allowed so the copy can become the first slide. The count is taken
                    // before duplicating, so an insert position equal to the count puts the copy
                    // last: with 5 slides, it gets index 6.
                    if (insertAfterSlideIndex < 0 || insertAfterSlideIndex > count)
                        throw new ArgumentOutOfRangeException(nameof(insertAfterSlideIndex));

                    CheckUserActivity(pres);
                    var duplicated = pres.Slides[sourceSlideIndex].Duplicate();
                    int newSlideIndex = insertAfterSlideIndex + 1;
                    duplicated.MoveTo(newSlideIndex);
                    ShowIfWatched(pres, newSlideIndex);
                    SaveUnlessKept(pres);
                    return newSlideIndex;
                }
                finally
                {
                    if (weOpened)
                        SafeClose(pres);
                }
            }, "DuplicateSlide");
        }
    }
}
