/*
 * Inserts a range of slides from a source presentation into a target presentation through
 * PowerPoint COM, reusing a target that is already open or opening one and closing it afterwards.
 * The interface's ImportSlides runs this same path through RunOnSta and reorders the result tuple.
 */
using System;
using Microsoft.Win32;
using System.Linq;

namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
        // ── 파일 병합(삽입) ───────────────────────────────────────────
        public (int first, int last) InsertFromFilePartial(
            string targetPath, int insertAfterSlideIndex,
            string sourcePath, int fromSlide, int toSlide)
        {
            var app = GetOrCreateInstance();
            var pres = FindOpenPresentation(app, targetPath);
            // Only a presentation opened here is closed in the finally block; one that was already
            // open stays open.
            bool opened = pres is null;
            if (opened)
                pres = OpenOwned(app, targetPath, MsoFalse, MsoFalse, MsoFalse);
            try
            {
                // 0 inserts before the first slide, and Slides.Count appends after the last one.
                if (insertAfterSlideIndex < 0 ||
                    insertAfterSlideIndex > (int)pres.Slides.Count)
                    throw new ArgumentOutOfRangeException(nameof(insertAfterSlideIndex),
                        $"after는 0~{(int)pres.Slides.Count} 사이여야 합니다.");

                CheckUserActivity(pres);

                int added = (int)pres.Slides.InsertFromFile(
                    sourcePath, insertAfterSlideIndex, fromSlide, toSlide);
                ShowIfWatched(pres, insertAfterSlideIndex + 1);
                SaveUnlessKept(pres);

                // With after=3 and 2 slides inserted, this returns (4, 2), because the second
                // value is the count that InsertFromFile returned.
                return (insertAfterSlideIndex + 1, added);
            }
            finally { if (opened) SafeClose(pres); }
        }

        // 인터페이스의 ImportSlides 는 위의 InsertFromFile 경로(클립보드를 쓰지 않음)를 STA 에서 부른다.
        (int Count, int FirstInsertedIndex) IPptComService.ImportSlides(
            string sourcePath, int fromSlide, int toSlide, string targetPath, int insertAfterSlideIndex)
        {
            var (first, count) = RunOnSta(() => InsertFromFilePartial(targetPath, insertAfterSlideIndex, sourcePath, fromSlide, toSlide), nameof(ImportSlides));
            // Reorders the result into (Count, FirstInsertedIndex).
            return (count, first);
        }
    }
}
