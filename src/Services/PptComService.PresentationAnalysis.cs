/*
 * Walks every slide of a PowerPoint presentation through late-bound COM, reusing a presentation
 * that is already open or opening one itself, and builds three lists: per-slide summaries, shape
 * records with text and overflow data, and font records. Table cells, pictures, empty text boxes
 * and text shapes are turned into shape records. Text counts as overflowing when its bound height
 * exceeds the container height plus the rule tolerance. Progress goes through the optional
 * callback as SlideStart, ShapeBatch and SlideCompleted reports, with records flushed in batches.
 * A presentation opened here is closed in the finally block, even when cancellation throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using ValdeVo.Models;

namespace ValdeVo.Services
{
    /// <summary>
    /// PPT 분석 서비스
    /// </summary>
    public partial class PptComService : IPptComService
    {
        /// <summary>
        /// 현재 열린 발표 분석
        /// </summary>
        /// <param name="presentationPath">열린 발표 경로</param>
        /// <param name="slideProgress">슬라이드 분석 중 실시간 진행 콜백 (null이면 진행 보고 안 함)</param>
        /// <param name="cancellationToken">분석 취소 토큰</param>
        public PresentationAnalysis GetCurrentPresentationAnalysis(string presentationPath, IProgress<SlideAnalysisProgress>? slideProgress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // The rules are read once, so every check in this run uses the same AllowedFontsSet
            // and OverflowTolerance, even if PptRules.Current changes midway.
            var rules = PptRules.Current;
            dynamic app = GetOrCreateInstance();

            var presentation = FindOpenPresentation(app, presentationPath);
            // Records whether this method opened the presentation, so the finally block closes
            // only what it opened.
            bool ownsPresentation = false;
            if (presentation == null)
            {
                // A presentation that was not already open is opened here and becomes owned by
                // this call.
                presentation = OpenOwned(app, presentationPath, MsoTrue, MsoFalse, MsoFalse);
                ownsPresentation = true;
            }

            // The try starts only after the open succeeds, so the finally block never tries to
            // close a presentation that does not exist.
            try
            {
                var slideList = new List<SlideListItem>();
                var slidesInfo = new List<PptSlideInfo>();
                var fontsInfo = new List<PptFontInfo>();

                // Read once and passed unchanged in every progress report as the denominator.
                int totalSlides = (int)presentation.Slides.Count;

                // 점진 통지를 위한 배치 list. 매 batch마다 UI/캐시에 push.
                var batchShapes = new List<PptSlideInfo>(20);
                // The same record objects go into both the full result lists and these batch
                // lists; the batch lists hold only what has not been reported yet.
                var batchFonts  = new List<PptFontInfo>(20);
                // Measures the time since the last flush, not since the analysis began.
                var sw          = System.Diagnostics.Stopwatch.StartNew();

                // 모인 배치를 ShapeBatch로 통지하고 새 list와 타이머로 다시 시작.
                void FlushBatch(int slideNo, ref List<PptSlideInfo> shapes, ref List<PptFontInfo> fonts, ref System.Diagnostics.Stopwatch timer)
                {
                    // An empty batch is not reported, but the lists are still replaced and the
                    // timer restarted below.
                    if (shapes.Count > 0 || fonts.Count > 0)
                        slideProgress?.Report(new SlideAnalysisProgress(AnalysisProgressKind.ShapeBatch, slideNo, totalSlides, null, shapes, fonts));
                    // New lists are created rather than cleared because the report just sent keeps
                    // references to the old ones, and a progress consumer may read them later on
                    // another thread.
                    shapes = new List<PptSlideInfo>(20);
                    fonts = new List<PptFontInfo>(20);
                    // Restarting here makes the 33 ms limit count from the last flush.
                    timer = System.Diagnostics.Stopwatch.StartNew();
                }

                foreach (var slide in presentation.Slides)
                {
                    // 매 슬라이드 시작 시 취소 토큰 검사 — OperationCanceledException으로 즉시 중단.
                    cancellationToken.ThrowIfCancellationRequested();

                    // The slide number comes from PowerPoint's SlideIndex, not from a loop
                    // counter, so reports and records use the deck's own numbering.
                    int slideNumber = (int)slide.SlideIndex;
                    // These four values are reset for each slide and end up in that slide's
                    // SlideListItem.
                    string slideTitle = "";
                    string firstLine = "";
                    int overflowCount = 0;
                    int shapeCount = 0;

                    // 슬라이드 시작 시점에 즉시 진행 보고
                    slideProgress?.Report(new SlideAnalysisProgress(
                        AnalysisProgressKind.SlideStart,
                        slideNumber,
                        totalSlides,
                        null,
                        null,
                        null));

                    // Shapes are enumerated through FlattenShapes rather than read directly from
                    // slide.Shapes.
                    foreach (var shape in FlattenShapes(slide.Shapes))
                    {
                        // Cancellation is also checked per shape, so a long slide can stop
                        // partway. The exception propagates, so no partial result is returned.
                        cancellationToken.ThrowIfCancellationRequested();

                        // 표 처리 중 COM 예외는 무시하고 일반 도형 처리로 진행
                        try
                        {
                            // Any COM error in this table block falls through to the general shape
                            // handling below, so the shape is then treated by its text-frame
                            // status.
                            if ((int)shape.HasTable == MsoTrue)
                            {
                                string tableName = shape.Name;
                                var tbl = shape.Table;
                                // COM table indexes are 1-based, which is why both loops run from
                                // 1 up to and including the count.
                                int rows = (int)tbl.Rows.Count;
                                int cols = (int)tbl.Columns.Count;

                                for (int r = 1; r <= rows; r++)
                                {
                                    for (int c = 1; c <= cols; c++)
                                    {
                                        try
                                        {
                                            var cell = tbl.Cell(r, c);
                                            var cellShape = cell.Shape;
                                            var cellFrame = cellShape.TextFrame2;
                                            var cellText = cellFrame.TextRange;
                                            string cellContent = cellText.Text;
                                            // Each cell gets a name like "Table 3 [R2C1]" for row
                                            // 2, column 1, so cells of one table stay
                                            // distinguishable in the lists.
                                            string cellFullName = $"{tableName} [R{r}C{c}]";

                                            // 폰트 분석 (기본 폰트 아니어도 일단 결과 목록에 추가)
                                            try
                                            {
                                                // The font is read from the cell's whole text range.
                                                // If reading fails, the cell simply gets no font
                                                // record, and the shape record below is still made.
                                                string fontName = cellText.Font.Name;
                                                float fontSize = (float)cellText.Font.Size;
                                                bool bold = (int)cellText.Font.Bold == MsoTrue;
                                                // The preview is at most 40 characters with line
                                                // breaks turned into spaces, so a 50-character cell
                                                // shows its first 40 on one line.
                                                string cellPreview = string.IsNullOrWhiteSpace(cellContent) ? "(빈 셀)" : cellContent.Substring(0, Math.Min(40, cellContent.Length)).Replace('\r', ' ').Replace('\n', ' ');
                                                bool isAllowed = rules.AllowedFontsSet.Contains(fontName);

                                                var fInfo = new PptFontInfo(slideNumber, cellFullName, cellPreview, fontName, (float)Math.Round(fontSize, 1), bold, isAllowed);
                                                fontsInfo.Add(fInfo);
                                                batchFonts.Add(fInfo);
                                            }
                                            catch { }

                                            // 셀이 비어 있어도 도형 목록에 포함
                                            if (string.IsNullOrWhiteSpace(cellContent))
                                            {
                                                // A blank cell gets a zero-valued record marked
                                                // IsEmpty. The continue skips the overflow check,
                                                // the shapeCount increment and also the batch check
                                                // after this try, so the record waits for a later
                                                // flush.
                                                PptSlideInfo blankCellInfo = new PptSlideInfo(
                                                    slideNumber,
                                                    cellFullName,
                                                    "",
                                                    "(빈 셀)",
                                                    0, 0, 0, false, 0
                                                )
                                                {
                                                    IsEmpty = true
                                                };
                                                slidesInfo.Add(blankCellInfo);
                                                batchShapes.Add(blankCellInfo);
                                                continue;
                                            }

                                            // 넘침 검사
                                            float boundH = 0, textH = 0;
                                            int lines = 0;
                                            float fontSz = 0;

                                            // Each metric is read in its own try and stays 0 if
                                            // the read fails. A failed metric does not drop the
                                            // whole cell.
                                            try { boundH = (float)Math.Round((float)cellText.BoundHeight, 1); } catch { }
                                            try { textH = (float)Math.Round((float)cellShape.Height, 1); } catch { }
                                            try { lines = (int)cellText.Lines.Count; } catch { }
                                            try { fontSz = (float)Math.Round((float)cellText.Font.Size, 1); } catch { }

                                            // For example, with bound height 52.3, cell height
                                            // 48.0 and a tolerance of 2, 52.3 > 50.0 marks
                                            // overflow. A cell whose height failed to read (0) is
                                            // flagged once its bound height exceeds the tolerance
                                            // alone.
                                            bool hasOverflow = boundH > textH + rules.OverflowTolerance;
                                            if (hasOverflow)
                                            {
                                                overflowCount++;
                                            }

                                            // The snippet allows 60 characters, longer than the
                                            // 40-character font preview, and also flattens line
                                            // breaks.
                                            string contentSnippet = cellContent.Substring(0, Math.Min(60, cellContent.Length)).Replace('\r', ' ').Replace('\n', ' ');

                                            var info = new PptSlideInfo(
                                                slideNumber,
                                                cellFullName,
                                                cellContent,
                                                contentSnippet,
                                                (float)Math.Round(boundH, 1),
                                                (float)Math.Round(textH, 1),
                                                lines,
                                                hasOverflow,
                                                (float)Math.Round(fontSz, 1)
                                            );
                                            // These two fields are set after construction from the
                                            // full cell text and the cell's text frame.
                                            info.MaxLineHw = CalcMaxLineHw(cellContent);
                                            info.HasBullet = ReadHasBullet(cellFrame);
                                            slidesInfo.Add(info);
                                            batchShapes.Add(info);
                                            // Only non-blank cells that got this far count toward
                                            // the slide's shape count.
                                            shapeCount++;
                                        }
                                        catch
                                        {
                                            // 개별 셀 COM 에러는 건너뜀
                                        }

                                        // 셀 단위 배치 — 매 20셀 또는 33ms 경과 시 즉시 통지
                                        if (batchShapes.Count >= 20 || sw.ElapsedMilliseconds >= 33)
                                            FlushBatch(slideNumber, ref batchShapes, ref batchFonts, ref sw);
                                    }
                                }
                                // After its cells are processed, the table shape itself gets no
                                // record of its own.
                                continue; // 표 처리 완료 — 다음 shape로
                            }
                        }
                        catch { }

                        // 일반 도형 처리 (Type 조회 실패해도 진행)
                        int shapeType = 0;
                        // If Type cannot be read it stays 0, which matches neither picture
                        // constant, so such a shape is never recorded as an image.
                        try { shapeType = (int)shape.Type; } catch { }

                        // Unlike Type, this read has no local try, so a COM error here propagates
                        // out of the method, and the finally block still runs.
                        if ((int)shape.HasTextFrame != MsoTrue)
                        {
                            // 이미지(PICTURE)는 "도형 목록"에만 추가하고 목차 페이지 수 카운트에서 제외
                            if (shapeType == MsoPicture || shapeType == MsoLinkedPicture)
                            {
                                // Pictures get a record with the image height in both height
                                // fields, no lines and no overflow. They get no font record and do
                                // not count toward shapeCount. Other shapes without text frames
                                // are dropped entirely.
                                string imgName = shape.Name;
                                float imgHeight = 0;
                                try
                                {
                                    imgHeight = (float)Math.Round((float)shape.Height, 1);
                                }
                                catch { }

                                PptSlideInfo imageInfo = new PptSlideInfo(
                                    slideNumber,
                                    imgName,
                                    "",
                                    "(이미지)",
                                    imgHeight,
                                    imgHeight,
                                    0,
                                    false,
                                    0
                                )
                                {
                                    IsImage = true
                                };

                                slidesInfo.Add(imageInfo);
                                batchShapes.Add(imageInfo);
                            }
                            // This path skips the batch check at the end of the loop, so a picture
                            // record is reported with the next flush.
                            continue;
                        }

                        var textFrame = shape.TextFrame2;
                        string text = textFrame.TextRange.Text;
                        string shapeName = shape.Name;
                        // Whitespace-only text counts as empty here, the same rule used for table
                        // cells.
                        bool isEmptyText = string.IsNullOrWhiteSpace(text);

                        // 폰트 분석 (빈 도형 포함)
                        try
                        {
                            string fName = textFrame.TextRange.Font.Name;
                            float fSize = (float)textFrame.TextRange.Font.Size;
                            bool bold = (int)textFrame.TextRange.Font.Bold == MsoTrue;
                            bool isAllowed = rules.AllowedFontsSet.Contains(fName);
                            // Empty boxes still get a font record, with the placeholder preview
                            // "(빈 상자)" instead of text.
                            string textPreview = isEmptyText ? "(빈 상자)" : text.Substring(0, Math.Min(40, text.Length)).Replace('\r', ' ').Replace('\n', ' ');

                            var fInfo = new PptFontInfo(slideNumber, shapeName, textPreview, fName, (float)Math.Round(fSize, 1), bold, isAllowed);
                            fontsInfo.Add(fInfo);
                            batchFonts.Add(fInfo);
                        }
                        catch { }

                        if (isEmptyText)
                        {
                            // 텍스트가 없는 도형도 "빈 도형"으로 목록에 추가
                            PptSlideInfo emptyInfo = new PptSlideInfo(
                                slideNumber,
                                shapeName,
                                "",
                                "(빈 상자)",
                                0,
                                (float)Math.Round((float)shape.Height, 1),
                                0,
                                false,
                                0
                            )
                            {
                                IsEmpty = true
                            };
                            slidesInfo.Add(emptyInfo);
                            batchShapes.Add(emptyInfo);
                            continue;
                        }

                        // Only non-empty text shapes reach this point, so empty boxes and pictures
                        // are never counted.
                        shapeCount++;

                        // 슬라이드 제목 확인
                        if (string.IsNullOrEmpty(slideTitle))
                        {
                            // The title is taken from the first non-empty shape whose name
                            // contains "Title" (any case) or "제목". If that text starts with a line
                            // break, the first line is "", so a later matching shape can still
                            // supply the title.
                            if (shapeName.Contains("Title", StringComparison.OrdinalIgnoreCase) ||
                                shapeName.Contains("제목", StringComparison.Ordinal))
                            {
                                slideTitle = text.Split(new[] { '\r', '\n' })[0];
                            }
                        }

                        // 제목 후보가 없을 때 쓸 첫 글 도형의 첫 줄
                        if (string.IsNullOrEmpty(firstLine))
                        {
                            // Set from the first non-empty text shape, whatever its name. It is
                            // used below only when no named title was found.
                            firstLine = text.Split(new[] { '\r', '\n' })[0];
                        }

                        // 넘침 검사
                        float shapeBoundH = (float)textFrame.TextRange.BoundHeight;
                        // Here the container is the shape's own height. These reads are unguarded,
                        // unlike the per-cell metrics.
                        float shapeTextH = (float)shape.Height;
                        int shapeLines = (int)textFrame.TextRange.Lines.Count;
                        float shapeFontSz = 0;

                        // The same comparison as for cells, so the tolerance means the same thing
                        // in both paths.
                        bool shapeOverflow = shapeBoundH > shapeTextH + rules.OverflowTolerance;
                        if (shapeOverflow)
                        {
                            overflowCount++;
                        }

                        // Only the font size is guarded here and stays 0 if it cannot be read.
                        try { shapeFontSz = (float)Math.Round((float)textFrame.TextRange.Font.Size, 1); } catch { }

                        // Uses the same 60-character single-line snippet as the cell path.
                        string shapeSnippet = text.Substring(0, Math.Min(60, text.Length)).Replace('\r', ' ').Replace('\n', ' ');

                        var shapeInfo = new PptSlideInfo(
                            slideNumber,
                            shapeName,
                            text,
                            shapeSnippet,
                            (float)Math.Round(shapeBoundH, 1),
                            (float)Math.Round(shapeTextH, 1),
                            shapeLines,
                            shapeOverflow,
                            shapeFontSz
                        );
                        // As with cells, these fields are filled after construction from the full
                        // text and the shape's text frame.
                        shapeInfo.MaxLineHw = CalcMaxLineHw(text);
                        shapeInfo.HasBullet = ReadHasBullet(textFrame);
                        slidesInfo.Add(shapeInfo);
                        batchShapes.Add(shapeInfo);

                        // 도형 단위 배치 — 매 20도형 또는 33ms 경과 시 즉시 통지
                        if (batchShapes.Count >= 20 || sw.ElapsedMilliseconds >= 33)
                            FlushBatch(slideNumber, ref batchShapes, ref batchFonts, ref sw);
                    }

                    // 슬라이드 종료 시 잔여 배치 flush (next slide로 넘어가기 전)
                    FlushBatch(slideNumber, ref batchShapes, ref batchFonts, ref sw);

                    // 제목이 비었으면 첫 줄 사용
                    if (string.IsNullOrEmpty(slideTitle))
                        slideTitle = firstLine;

                    // 길면 자름
                    if (slideTitle.Length > 30)
                    {
                        // A title longer than 30 characters becomes its first 27 plus "...". A
                        // 45-character title, for example, ends up exactly 30 characters long.
                        slideTitle = slideTitle.Substring(0, 27) + "...";
                    }

                    // Built after the final flush, so every batch for this slide has already been
                    // reported before SlideCompleted.
                    var slideItem = new SlideListItem(slideNumber, slideTitle, shapeCount, overflowCount, false);

                    slideList.Add(slideItem);

                    // 슬라이드 완료 진행 보고 (UI 진행 라벨 갱신용)
                    slideProgress?.Report(new SlideAnalysisProgress(
                        AnalysisProgressKind.SlideCompleted,
                        slideNumber,
                        totalSlides,
                        slideItem,
                        null,
                        null));
                }

                // Reached only when every slide finishes; cancellation or an unguarded COM error
                // leaves through an exception instead. The lists are in traversal order: slides,
                // then shapes within each slide.
                return new PresentationAnalysis(slideList, slidesInfo, fontsInfo);
            }
            finally
            {
                // A presentation that was already open stays open, so the user's window is left as
                // it was.
                if (ownsPresentation)
                {
                    // 직접 연 발표만 닫음
                    SafeClose(presentation);
                }
            }
        }

    }
}
