/*
 * Reads a PowerPoint presentation through COM late binding in two ways. AnalyzePptAsync walks
 * every slide, caching a preview image and collecting per-shape text metrics and font usage while
 * streaming progress. ExportPresentationToMarkdownAsync writes one Markdown file with a section
 * and a rendered PNG per slide. Both normalize the input path first, then run on a thread-pool
 * task that checks StaDispatcher health and holds the shared SyncRoot lock for all COM work. Each
 * reuses a presentation already open in the application or opens its own, and in a finally block
 * closes only one it opened.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    /// <summary>
    /// Produces a snapshot of all text shapes and fonts in the file, and reports progress as it
    /// goes: a SlideHeader per slide, ShapeBatch chunks during extraction, then one Completed at
    /// the end.
    /// </summary>
    public async Task<PresentationAnalysisSnapshot> AnalyzePptAsync(
        string filePath,
        IProgress<SlideAnalysisProgress>? slideProgress = null,
        CancellationToken cancellationToken = default)
    {
        // Trims whitespace and then surrounding quotes, so an input of "deck.pptx" with its quotes
        // becomes deck.pptx before the existence check.
        string? presentationPath = TryNormalizeExistingPath(filePath?.Trim().Trim('"'), nameof(filePath));
        if (presentationPath == null)
        {
            // A missing or blank path yields an empty snapshot with zero slides instead of an
            // exception, and no progress is reported.
            return new PresentationAnalysisSnapshot(
                TargetFile: Path.GetFileName(filePath?.Trim().Trim('"') ?? string.Empty),
                SlideCount: 0,
                ExtractedSlides: new List<PptSlideInfo>(),
                ExtractedFonts: new List<PptFontInfo>());
        }

        // The token passed to Task.Run only prevents a start that has not yet begun; after that,
        // cancellation relies on the explicit checks inside.
        return await Task.Run(() =>
        {
            EnsureSta();
            lock (SyncRoot)
            {
                if (cancellationToken.IsCancellationRequested)
                    cancellationToken.ThrowIfCancellationRequested();

                dynamic application = GetOrCreateInstance();
                // A presentation the user already has open is reused and left open; only a copy
                // opened here is closed in the finally block.
                dynamic? presentation = FindOpenPresentation(application, presentationPath);
                bool openedByUs = false;

                if (presentation == null)
                {
                    presentation = OpenOwned(application, presentationPath, MsoTrue, MsoFalse, MsoFalse);
                    openedByUs = true;
                }

                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int totalSlides = (int)presentation.Slides.Count;
                    int previewWidth = 960;
                    // Keeps a 16:9 preview, so 960 * 9 / 16 = 540 pixels high.
                    int previewHeight = Math.Max(1, (int)Math.Round(previewWidth * 9.0 / 16.0));

                    // The chunk lists hold shapes not yet reported, while the all lists accumulate
                    // everything for the final snapshot.
                    var chunkShapes = new List<PptSlideInfo>();
                    var chunkFonts = new List<PptFontInfo>();
                    var allShapes = new List<PptSlideInfo>();
                    var allFonts = new List<PptFontInfo>();
                    var sw = new Stopwatch();

                    // Sends pending shapes and fonts as one ShapeBatch, moves them into the
                    // totals, and restarts the 200 ms timer.
                    void FlushShapeChunk(int slideIdx)
                    {
                        // An empty chunk is not reported, so slides with no text shapes produce
                        // only their header.
                        if (chunkShapes.Count == 0 && chunkFonts.Count == 0) return;

                        // ToList copies are sent because the chunk lists are cleared right after
                        // and reused.
                        slideProgress?.Report(new SlideAnalysisProgress(
                            AnalysisProgressKind.ShapeBatch,
                            slideIdx,
                            totalSlides,
                            null,
                            chunkShapes.ToList(),
                            chunkFonts.ToList()));

                        allShapes.AddRange(chunkShapes);
                        allFonts.AddRange(chunkFonts);
                        chunkShapes.Clear();
                        chunkFonts.Clear();
                        sw.Restart();
                    }

                    for (int slideIdx = 1; slideIdx <= totalSlides; slideIdx++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        dynamic slide = presentation.Slides[slideIdx];
                        string slideLayout = string.Empty;
                        try
                        {
                            // A slide with no custom layout gets an empty name, and later the
                            // fallback title "Slide n"; a layout that throws on read is labeled
                            // "Unknown".
                            slideLayout = slide.CustomLayout?.Name ?? string.Empty;
                        }
                        catch
                        {
                            slideLayout = "Unknown";
                        }

                        string? slideImage = null;
                        // Any preview failure is swallowed and the slide keeps a null image. This
                        // includes cancellation thrown inside CachePreviewImage, which is caught
                        // later by the loop's own token checks.
                        try
                        {
                            string previewPath = ExportPreview(slide, previewWidth, previewHeight);
                            slideImage = CachePreviewImage(presentationPath: presentationPath, slideIndex: slideIdx, previewPath: previewPath, cancellationToken: cancellationToken);
                        }
                        catch
                        {
                        }

                        var slideInfo = new PptSlideInfo(
                            slideIdx,
                            slideIdx.ToString(),
                            slideLayout.Length == 0 ? $"Slide {slideIdx}" : slideLayout,
                            slideImage);

                        // The header is reported before the slide's shapes are read, so a listener
                        // can show the slide before its details arrive.
                        slideProgress?.Report(new SlideAnalysisProgress(
                            AnalysisProgressKind.SlideHeader,
                            slideIdx,
                            totalSlides,
                            new SlideListItem(
                                slideInfo.SlideIdx,
                                slideInfo.Index,
                                slideInfo.Title,
                                slideInfo.LayoutName,
                                slideInfo.ImagePath)));

                        // The timer starts fresh for each slide, so a flush happens only after 200
                        // ms of extraction on that slide.
                        sw.Reset();
                        sw.Start();

                        dynamic shapes = slide.Shapes;
                        int shapeCount = (int)shapes.Count;

                        for (int i = 1; i <= shapeCount; i++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            dynamic shape = shapes[i];
                            ExtractShapeRecursively(shape, slideIdx, chunkShapes, chunkFonts);

                            // Batches are time-based, not count-based: a slide whose shapes take
                            // 650 ms sends batches near 200, 400 and 600 ms, plus the final flush.
                            if (sw.ElapsedMilliseconds >= 200)
                            {
                                FlushShapeChunk(slideIdx);
                            }
                        }

                        // 마지막 남은 미니 데이터들도 전송
                        FlushShapeChunk(slideIdx);
                    }

                    slideProgress?.Report(new SlideAnalysisProgress(
                        AnalysisProgressKind.Completed,
                        totalSlides,
                        totalSlides));

                    // The returned lists are the same ones filled by FlushShapeChunk, holding
                    // every flushed item in slide order.
                    return new PresentationAnalysisSnapshot(
                        TargetFile: Path.GetFileName(presentationPath),
                        SlideCount: totalSlides,
                        ExtractedSlides: allShapes,
                        ExtractedFonts: allFonts);
                }
                finally
                {
                    if (openedByUs)
                    {
                        SafeClose(presentation);
                    }
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Writes the Markdown file plus an assets folder of slide PNGs next to it, and returns the
    /// full output path, slide count and warning count.
    /// </summary>
    public async Task<MarkdownExportResult> ExportPresentationToMarkdownAsync(
        string filePath, string outputPath, CancellationToken cancellationToken = default)
    {
        string? presentationPath = TryNormalizeExistingPath(filePath?.Trim().Trim('"'), nameof(filePath));
        if (presentationPath == null)
            return new MarkdownExportResult(Path.GetFullPath(outputPath), 0, 0);

        return await Task.Run(() =>
        {
            EnsureSta();
            lock (SyncRoot)
            {
                // The output path is checked only on the worker thread, so a blank path surfaces
                // as a faulted task.
                if (string.IsNullOrWhiteSpace(outputPath))
                    throw new ArgumentException("Markdown 출력 경로가 없습니다.", nameof(outputPath));

                outputPath = Path.GetFullPath(outputPath);
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

                // Assets go in a sibling folder named after the output file, so out/deck.md puts
                // images in out/deck_assets.
                string assetDirName = Path.GetFileNameWithoutExtension(outputPath) + "_assets";
                string assetDir = Path.Combine(Path.GetDirectoryName(outputPath)!, assetDirName);
                Directory.CreateDirectory(assetDir);

                dynamic application = GetOrCreateInstance();
                dynamic? existing = FindOpenPresentation(application, presentationPath);
                // When existing is null the presentation was opened here, and that same null test
                // later decides whether to close it.
                dynamic presentation = existing ?? OpenOwned(application, presentationPath, MsoTrue, MsoFalse, MsoFalse);

                try
                {
                    var md = new StringBuilder();
                    var warnings = new List<string>();

                    md.AppendLine($"# {Path.GetFileNameWithoutExtension(presentationPath)}");
                    md.AppendLine();
                    md.AppendLine($"- 원본: `{Path.GetFileName(presentationPath)}`");
                    md.AppendLine($"- 슬라이드 수: {presentation.Slides.Count}");
                    md.AppendLine("- 생성: ValdeVo PowerPoint 구조 추출");

                    // Slides.Count is re-read through COM on every iteration.
                    for (int idx = 1; idx <= presentation.Slides.Count; idx++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        dynamic slide = presentation.Slides[idx];
                        var parts = new List<MarkdownPart>();
                        // Parts are collected first so the slide title can be chosen from them
                        // before the heading is written.
                        CollectMarkdownParts(slide.Shapes, parts, warnings, idx, cancellationToken);
                        string title = FindMarkdownTitle(parts, idx);

                        md.AppendLine();
                        md.AppendLine("---");
                        md.AppendLine();
                        // Slide numbers are zero-padded to two digits, for example "## 슬라이드 03.
                        // Title".
                        md.AppendLine($"## 슬라이드 {idx:00}. {EscapeMarkdown(title)}");
                        md.AppendLine();

                        string pngName = $"slide-{idx:00}.png";
                        string pngPath = Path.Combine(assetDir, pngName);
                        try
                        {
                            slide.Export(pngPath, "PNG", 1920, 1080);
                            // The angle-bracket link target lets the relative asset path contain
                            // spaces.
                            md.AppendLine($"![슬라이드 {idx:00} 미리보기](<{assetDirName}/{pngName}>)");
                            md.AppendLine();
                        }
                        catch (Exception ex)
                        {
                            // A failed render is recorded as a warning and the slide still gets
                            // its text parts.
                            warnings.Add($"슬라이드 {idx:00}: 렌더 이미지 생성 실패 ({ex.Message})");
                        }

                        AppendMarkdownParts(md, parts, title);
                    }

                    if (warnings.Count > 0)
                    {
                        md.AppendLine();
                        md.AppendLine("---");
                        md.AppendLine();
                        md.AppendLine("## 추출 경고");
                        md.AppendLine();
                        // Identical warnings are listed once here, but the returned count includes
                        // duplicates.
                        foreach (string warning in warnings.Distinct())
                            md.AppendLine($"- {EscapeMarkdown(warning)}");
                    }

                    // UTF-8 is written without a byte-order mark.
                    File.WriteAllText(outputPath, md.ToString(), new UTF8Encoding(false));
                    return new MarkdownExportResult(outputPath, (int)presentation.Slides.Count, warnings.Count);
                }
                finally
                {
                    if (existing == null)
                        SafeClose(presentation);
                }
            }
        }, cancellationToken);
    }

    // 분석과 Markdown 내보내기의 COM 작업은 Task.Run 위에서 SyncRoot 로 하나씩 돈다.
    private static readonly object SyncRoot = new();

    // STA 디스패처가 멈춰 있으면(이전 작업이 시간 초과) COM 을 부르지 않는다.
    private static void EnsureSta()
    {
        if (!StaDispatcher.Instance.IsHealthy)
            throw new PptComUnavailableException("이전 PowerPoint 작업이 아직 끝나지 않았습니다. 잠시 뒤 다시 시도해 주세요.");
    }

    // 있는 파일이면 전체 경로, 없으면 null(진단 로그에 남김).
    private static string? TryNormalizeExistingPath(string? path, string paramName)
    {
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) return Path.GetFullPath(path);
        PptDiagnosticLog.Event("path-not-found", new { paramName, path });
        return null;
    }

    // 쪽 미리보기를 임시 PNG 로 내보낸다.
    private static string ExportPreview(dynamic slide, int width, int height)
    {
        // A GUID name keeps concurrent or repeated exports from colliding in the temp folder.
        string path = Path.Combine(Path.GetTempPath(), $"valdevo_preview_{Guid.NewGuid():N}.png");
        slide.Export(path, "PNG", width, height);
        return path;
    }

    // 임시 PNG 를 문서 경로 해시별 캐시 폴더(%LOCALAPPDATA%\ZalreRel\ValdeVo\previews)로 옮기고 그 경로를 돌려준다.
    private static string? CachePreviewImage(string presentationPath, int slideIndex, string previewPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(previewPath)) return null;
        // The folder key is the first 16 hex characters of the SHA-256 of the lowercased full
        // path, so paths differing only in letter case share one cache folder.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(presentationPath.ToLowerInvariant())))[..16];
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "ValdeVo", "previews", key);
        Directory.CreateDirectory(dir);
        // Three-digit names such as slide-007.png are overwritten on each analysis of the same
        // file.
        string cached = Path.Combine(dir, $"slide-{slideIndex:000}.png");
        File.Move(previewPath, cached, overwrite: true);
        return cached;
    }

    // 도형(그룹이면 그 안까지)의 글 정보와 글꼴을 모은다.
    private static void ExtractShapeRecursively(dynamic shape, int slideIndex, List<PptSlideInfo> shapes, List<PptFontInfo> fonts)
    {
        int type = 0;
        // If Type cannot be read it stays 0 and the shape is treated as an ordinary shape.
        try { type = (int)shape.Type; } catch { }
        // Type 6 is handled as a container: each item in GroupItems is extracted recursively and
        // the group itself adds no entry.
        if (type == 6)
        {
            foreach (dynamic child in shape.GroupItems)
                ExtractShapeRecursively(child, slideIndex, shapes, fonts);
            return;
        }
        try
        {
            // Shapes without a text frame, or with blank text, add nothing.
            if ((int)shape.HasTextFrame != MsoTrue) return;
            var rules = PptRules.Current;
            dynamic range = shape.TextFrame2.TextRange;
            string text = (string)range.Text;
            string name = (string)shape.Name;
            if (string.IsNullOrWhiteSpace(text)) return;
            // Heights and size are rounded to one decimal before comparison.
            float boundHeight = (float)Math.Round((float)range.BoundHeight, 1);
            float boxHeight = (float)Math.Round((float)shape.Height, 1);
            float fontSize = (float)Math.Round((float)range.Font.Size, 1);
            // The preview is the first 60 characters with carriage returns and line feeds turned
            // into spaces; the font entry uses the first 40 of that preview.
            string preview = text[..Math.Min(60, text.Length)].Replace('\r', ' ').Replace('\n', ' ');
            // A shape counts as overflowing when its text height exceeds the box height plus
            // OverflowTolerance; with a tolerance of 2, a bound height of 105.3 in a 100.0 box is
            // flagged.
            shapes.Add(new PptSlideInfo(slideIndex, name, text, preview, boundHeight, boxHeight, (int)range.Lines.Count,
                boundHeight > boxHeight + rules.OverflowTolerance, fontSize));
            string fontName = (string)range.Font.Name;
            // Only the range-level font name, size and bold state are recorded, and the name is
            // checked against the rules' allowed set.
            fonts.Add(new PptFontInfo(slideIndex, name, preview[..Math.Min(40, preview.Length)], fontName, fontSize,
                (int)range.Font.Bold == MsoTrue, rules.AllowedFontsSet.Contains(fontName)));
        }
        catch { /* 읽을 수 없는 도형은 건너뛴다 */ }
    }
}

/// <summary>AnalyzePptAsync 의 결과: 예전 형식의 PresentationAnalysis.</summary>
public record PresentationAnalysisSnapshot(
    string TargetFile,
    int SlideCount,
    IReadOnlyList<PptSlideInfo> ExtractedSlides,
    IReadOnlyList<PptFontInfo> ExtractedFonts);
