/*
 * Exports one slide of a PowerPoint file to a temporary PNG and rewrites one marked paragraph of a
 * slide's speaker notes, both through COM. Rendering runs on an STA thread via RunOnSta inside
 * Task.Run. It reuses a presentation already open at that path, otherwise opens its own and closes
 * it in finally. Notes editing goes through OnSlide and treats the notes body as carriage-return
 * separated paragraphs keyed by a marker prefix.
 */
using System.Runtime.InteropServices;
using ValdeVo.Models;

namespace ValdeVo.Services;

/// <summary>
/// PowerPoint COM으로 슬라이드를 이미지로 내보내고 발표자 메모 문단을 고친다.
/// 이미 열린 문서가 있으면 그것을 쓰고, 없으면 직접 열었다가 작업 뒤에 닫는다.
/// </summary>
public partial class PptComService : IPptComService {
    public Task<RenderedSlide?> RenderSlideAsync(string presentationPath, int slideIndex, float pixelsPerPoint) {
        return Task.Run(() => RunOnSta(() => {
            dynamic app = GetOrCreateInstance();
            dynamic? presentation = FindOpenPresentation(app, presentationPath);
            // Only a presentation this call opened itself is closed afterwards; a user's open
            // document stays open.
            var owned = presentation is null;
            if (presentation is null)
                presentation = OpenOwned(app, presentationPath, MsoTrue, MsoFalse, MsoFalse);

            try {
                float slideWidthPoints = (float)presentation.PageSetup.SlideWidth;
                float slideHeightPoints = (float)presentation.PageSetup.SlideHeight;

                var outputPath = Path.Combine(Path.GetTempPath(), $"valdevo_region_{slideIndex}_{Guid.NewGuid():N}.png");
                // 긴 변이 8000픽셀을 넘지 않도록 배율을 줄인다.
                var effectivePixelsPerPoint = Math.Min(pixelsPerPoint, 8000f / Math.Max(slideWidthPoints, slideHeightPoints));
                // For a 960 by 540 point slide and pixelsPerPoint 10, the cap gives 8000/960 ≈
                // 8.33, so the PNG is 8000 by 4500 pixels.
                presentation.Slides[slideIndex].Export(outputPath, "PNG",
                    (int)Math.Round(slideWidthPoints * effectivePixelsPerPoint),
                    (int)Math.Round(slideHeightPoints * effectivePixelsPerPoint));

                return new RenderedSlide(outputPath, slideWidthPoints, slideHeightPoints);
            } catch {
                // Any COM or export failure returns null instead of throwing, so the caller gets
                // no reason.
                return null;
            } finally {
                if (owned) {
                    // 직접 연 문서는 바로 닫아 PowerPoint에 남기지 않는다.
                    SafeClose(presentation);
                }
            }
        }, "RenderSlideAsync"));
    }

    public void SetNotesParagraph(string presentationPath, int slideIndex, string marker, string text) {
        OnSlide(presentationPath, slideIndex, true, slide => {
            dynamic? notesBody = null;
            foreach (dynamic shape in slide.NotesPage.Shapes) {
                try {
                    // 2: 본문(메모) 자리 표시자
                    if ((int)shape.PlaceholderFormat.Type == 2) {
                        notesBody = shape;
                        break;
                    }
                } catch {
                    // 플레이스홀더가 아닌 도형은 PlaceholderFormat에서 예외가 난다.
                }
            }

            if (notesBody is null)
                throw new InvalidOperationException($"{slideIndex}쪽에 발표자 메모 칸이 없습니다.");

            var textRange = notesBody.TextFrame.TextRange;
            string existingText = (string)textRange.Text;

            // Empty notes become an empty list, because splitting an empty string would yield one
            // empty paragraph.
            var paragraphs = existingText.Length == 0 ? [] : existingText.Split('\r').ToList();

            // Only the first paragraph starting with the marker, compared ordinally, is replaced
            // or removed; later matches stay.
            int targetIndex = paragraphs.FindIndex(p => p.StartsWith(marker, StringComparison.Ordinal));
            if (text.Length == 0) {
                if (targetIndex >= 0)
                    paragraphs.RemoveAt(targetIndex);
            } else if (targetIndex >= 0) {
                paragraphs[targetIndex] = text;
            } else {
                paragraphs.Add(text);
            }

            // 마지막 문단이 비어 있으면 그것만 뺀다.
            var joined = string.Join(
                "\r",
                paragraphs.Where((p, i) => p.Length > 0 || i < paragraphs.Count - 1)
            );

            // Assigning only on change leaves identical notes untouched.
            if (joined != existingText)
                textRange.Text = joined;

            return true;
        }, "SetNotesParagraph");
    }
}
