/*
 * Deletes chosen 1-based slide numbers from a presentation via COM inside RunOnSta, reusing an
 * already open presentation or opening one itself and closing it afterwards. It checks the
 * numbers, deletes from the highest number down, saves, and returns each removed slide's old
 * number and title in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
        public IReadOnlyList<(int OldIndex, string Name)> DeleteSlides(
            string presentationPath,
            IReadOnlyCollection<int> slideIndexes)
        {
            return RunOnSta(() =>
            {
                dynamic app = GetOrCreateInstance();
                bool opened = false;

                dynamic presentation = FindOpenPresentation(app, presentationPath);
                if (presentation == null)
                {
                    presentation = OpenOwned(app, presentationPath, MsoFalse, MsoFalse, MsoFalse);
                    opened = true;
                }

                try
                {
                    int slideCount = (int)presentation.Slides.Count;
                    // Deleting in descending order keeps the positions of slides still to be
                    // deleted unchanged; {2,5} deletes 5, then 2.
                    var ordered = slideIndexes.Distinct().OrderByDescending(i => i).ToList();

                    if (ordered.Count == 0 || ordered.Any(i => i < 1 || i > slideCount))
                    {
                        throw new ArgumentOutOfRangeException(
                            nameof(slideIndexes),
                            $"쪽 번호는 1~{slideCount} 사이여야 합니다.");
                    }
                    // Counted after duplicates are dropped, so {1,1,2} on a two-slide deck counts
                    // as 2 and is rejected.
                    if (ordered.Count >= slideCount)
                    {
                        throw new InvalidOperationException("모든 쪽을 지울 수는 없습니다.");
                    }

                    CheckUserActivity(presentation);

                    // 삭제 전에 제목 캡쳐
                    var results = new List<(int, string)>();
                    foreach (int idx in ordered)
                    {
                        dynamic slide = presentation.Slides[idx];
                        results.Add((idx, (string)SlideTitle(slide)));
                        slide.Delete();
                    }

                    SaveUnlessKept(presentation);
                    // Turns descending deletion order back to ascending, e.g. [(5,a),(2,b)]
                    // becomes [(2,b),(5,a)].
                    results.Reverse();
                    return results;
                }
                finally
                {
                    // Only a presentation this call opened is closed; one already open stays open.
                    if (opened)
                    {
                        SafeClose(presentation);
                    }
                }
            }, nameof(DeleteSlides));
        }
    }
}
