using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public async Task<PresentationAnalysisSnapshot> AnalyzePptAsync(
        string filePath,
        IProgress<SlideAnalysisProgress>? slideProgress = null,
        CancellationToken cancellationToken = default)
    {
        string? presentationPath = TryNormalizeExistingPath(filePath?.Trim().Trim('"'), nameof(filePath));
        if (presentationPath == null)
        {
            return new PresentationAnalysisSnapshot(
                StargetFile: Path.GetFileName(filePath?.Trim().Trim('"') ?? string.Empty),
                SlideCount: 0,
                ExtractedSlides: new List<PptSlideInfo>(),
                ExtractedFonts: new List<PptFontInfo>());
        }

        return await Task.Run(() =>
        {
            EnsureSta();
            lock (SyncRoot)
            {
                if (cancellationToken.IsCancellationRequested)
                    cancellationToken.ThrowIfCancellationRequested();

                dynamic application = GetOrCreateInstance();
                dynamic? existingPresentation = FindOpenPresentation(application, presentationPath);
                bool openedByUs = false;
                dynamic? presentation = existingPresentation;

                if (presentation == null)
                {
                    presentation = OpenOwned(application, presentationPath, -1, 0, 0);
                    openedByUs = true;
                }

                dynamic finalPresentation = presentation;

                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int totalSlides = (int)finalPresentation.Slides.Count;
                    int previewWidth = 960;
                    int previewHeight = Math.Max(1, (int)Math.Round(previewWidth * 9.0 / 16.0));

                    var chunkShapes = new List<PptSlideInfo>();
                    var chunkFonts = new List<PptFontInfo>();
                    var sw = new Stopwatch();

                    void FlushShapeChunk(int slideIdx)
                    {
                        if (chunkShapes.Count == 0 && chunkFonts.Count == 0) return;

                        slideProgress?.Report(new SlideAnalysisProgress(
                            AnalysisProgressKind.ShapeBatch,
                            slideIdx,
                            totalSlides,
                            null,
                            chunkShapes.ToList(),
                            chunkFonts.ToList()));

                        chunkShapes.Clear();
                        chunkFonts.Clear();
                        sw.Restart();
                    }

                    for (int slideIdx = 1; slideIdx <= totalSlides; slideIdx++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        dynamic slide = finalPresentation.Slides[slideIdx];
                        string slideLayout = string.Empty;
                        try
                        {
                            slideLayout = slide.CustomLayout?.Name ?? string.Empty;
                        }
                        catch
                        {
                            slideLayout = "Unknown";
                        }

                        string? slideImage = null;
                        try
                        {
                            string finalPreviewPath = SaveAndCachePreview(slide, previewWidth, previewHeight);
                            slideImage = LoadPreviewImage(finalPptPath: presentationPath, slideIndex: slideIdx, outputPath: finalPreviewPath, cancellationToken: cancellationToken);
                        }
                        catch
                        {
                        }

                        var slideInfo = new PptSlideInfo(
                            slideIdx,
                            slideIdx.ToString(),
                            slideLayout.Length == 0 ? $"Slide {slideIdx}" : slideLayout,
                            slideImage);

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

                        sw.Reset();
                        sw.Start();

                        dynamic shapes = slide.Shapes;
                        int shapeCount = (int)shapes.Count;

                        for (int i = 1; i <= shapeCount; i++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            dynamic shape = shapes[i];
                            ExtractShapeRecursively(shape, slideIdx, chunkShapes, chunkFonts);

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

                    return new PresentationAnalysisSnapshot(
                        StargetFile: Path.GetFileName(presentationPath),
                        SlideCount: 0,
                        ExtractedSlides: new List<PptSlideInfo>(),
                        ExtractedFonts: new List<PptFontInfo>());
                }
                finally
                {
                    if (openedByUs)
                    {
                        SafeClose(finalPresentation);
                    }
                }
            }
        }, cancellationToken);
    }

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
                if (string.IsNullOrWhiteSpace(outputPath))
                    throw new ArgumentException("Markdown 출력 경로가 없습니다.", nameof(outputPath));

                outputPath = Path.GetFullPath(outputPath);
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

                string assetDirName = Path.GetFileNameWithoutExtension(outputPath) + "_assets";
                string assetDir = Path.Combine(Path.GetDirectoryName(outputPath)!, assetDirName);
                Directory.CreateDirectory(assetDir);

                dynamic application = GetOrCreateInstance();
                dynamic? existing = FindOpenPresentation(application, presentationPath);
                dynamic presentation = existing ?? OpenOwned(application, presentationPath, -1, 0, 0);

                try
                {
                    var md = new StringBuilder();
                    var warnings = new List<string>();

                    md.AppendLine($"# {Path.GetFileNameWithoutExtension(presentationPath)}");
                    md.AppendLine();
                    md.AppendLine($"- 원본: `{Path.GetFileName(presentationPath)}`");
                    md.AppendLine($"- 슬라이드 수: {presentation.Slides.Count}");
                    md.AppendLine("- 생성: ValdeVo PowerPoint 구조 추출");

                    for (int idx = 1; idx <= presentation.Slides.Count; idx++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        dynamic slide = presentation.Slides[idx];
                        var parts = new List<MarkdownPart>();
                        CollectMarkdownParts(slide.Shapes, parts, warnings, idx, cancellationToken);
                        string title = FindMarkdownTitle(parts, idx);

                        md.AppendLine();
                        md.AppendLine("---");
                        md.AppendLine();
                        md.AppendLine($"## 슬라이드 {idx:00}. {EscapeMarkdown(title)}");
                        md.AppendLine();

                        string pngName = $"slide-{idx:00}.png";
                        string pngPath = Path.Combine(assetDir, pngName);
                        try
                        {
                            slide.Export(pngPath, "PNG", 1920, 1080);
                            md.AppendLine($"![슬라이드 {idx:00} 미리보기](<{assetDirName}/{pngName}>)");
                            md.AppendLine();
                        }
                        catch (Exception ex)
                        {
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
                        foreach (string warning in warnings.Distinct())
                            md.AppendLine($"- {EscapeMarkdown(warning)}");
                    }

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
}
