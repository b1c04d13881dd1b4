using ValdeVo.Models;
using ValdeVo.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace ValdeVo.Rag
{
    public sealed class LayoutDecisionRouter
    {
        private const double CurrentDocumentThreshold = 0.42;
        private const double LibraryThreshold = 0.32;
        private readonly IPptComService pptService;
        private readonly TemplateRetriever retriever;

        public LayoutDecisionRouter(IPptComService pptService, TemplateRetriever retriever)
        {
            this.pptService = pptService;
            this.retriever = retriever;
        }

        public async Task<LayoutDecision> DecideAsync(
            string query,
            string currentDocumentPath,
            CancellationToken cancellationToken)
        {
            var analysis = await Task.Run(
                () => pptService.AnalyzePresentation(currentDocumentPath, null, cancellationToken),
                cancellationToken);

            var currentMatch = SearchCurrent(
                    query,
                    currentDocumentPath,
                    analysis)
                .FirstOrDefault();

            // The current document wins first and needs about 43% token overlap ((0.42 - 0.08) /
            // 0.80) to clear its threshold. The library is only consulted after that fails,
            // against the lower 0.32 bar.
            if (currentMatch is not null && currentMatch.Score >= CurrentDocumentThreshold)
            {
                return new LayoutDecision(
                    LayoutDecisionKind.CurrentDocument,
                    currentMatch,
                    currentMatch.Score,
                    "현재 문서의 디자인 문법과 내용 구조를 우선 재사용합니다.");
            }

            // Only the single top library hit is compared against the threshold.
            var libraryMatch = retriever.Search(query, 1).FirstOrDefault();
            if (libraryMatch is not null && libraryMatch.Score >= LibraryThreshold)
            {
                return new LayoutDecision(
                    LayoutDecisionKind.TemplateLibrary,
                    libraryMatch,
                    libraryMatch.Score,
                    "개인 라이브러리에서 더 적합한 슬라이드를 찾았습니다.");
            }

            // No candidate is returned here, but the best score seen is still reported so callers
            // can tell how close reuse came.
            return new LayoutDecision(
                LayoutDecisionKind.NewLayout,
                null,
                Math.Max(
                    currentMatch?.Score ?? 0,
                    libraryMatch?.Score ?? 0),
                "재사용 기준 점수 미달로 신규 레이아웃이 필요합니다.");
        }

        private static IReadOnlyList<TemplateCandidate> SearchCurrent(
            string query,
            string path,
            PresentationAnalysis analysis)
        {
            var queryTokens = TemplateRetriever.Tokenize(query);

            return analysis.Shapes
                .GroupBy(shape => shape.SlideIndex)
                .Select(group =>
                {
                    var aggregateText = string.Join(
                        "\n",
                        group.Select(shape => shape.FullText));
                    var tokens = TemplateRetriever.Tokenize(aggregateText);
                    var overlap = queryTokens.Count == 0
                        ? 0
                        : queryTokens.Count(token => tokens.Contains(token));
                    // Score is overlap share times 0.80 plus a 0.08 floor, so 2 of 4 query tokens
                    // gives 0.48 and 1 of 4 gives 0.28. Full overlap tops out at 0.88, so the cap
                    // at 1 never applies; an empty query scores 0.
                    var score = queryTokens.Count == 0
                        ? 0
                        : Math.Min(
                            1,
                            (double)overlap / queryTokens.Count * 0.80 + 0.08);

                    return new TemplateCandidate(
                        path,
                        group.Key,
                        "current",
                        group.FirstOrDefault()?.TextPreview ?? "",
                        aggregateText,
                        score,
                        $"현재 문서 키워드 {overlap}/{queryTokens.Count} 일치");
                })
                .OrderByDescending(candidate => candidate.Score)
                .ToList();
        }
    }

    public sealed class PptIndexer
    {
        private readonly TemplateRepository repository;

        public PptIndexer(TemplateRepository repository)
        {
            this.repository = repository;
        }

        public async Task<(int IndexedFiles, int IndexedSlides, int Skipped)> IndexFolderAsync(
            string folder,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            if (!Directory.Exists(folder))
            {
                throw new DirectoryNotFoundException(folder);
            }

            // The match is on the whole path, so any folder or file containing "~$" is excluded,
            // not just Office lock files.
            var files = Directory.EnumerateFiles(folder, "*.pptx", SearchOption.AllDirectories)
                .Where(path => !path.Contains("~$", StringComparison.Ordinal))
                .ToList();

            int indexedFiles = 0;
            int indexedSlides = 0;
            int skipped = 0;

            foreach (var path in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report("인덱싱: " + Path.GetFileName(path));

                // Every file is read in full to hash it, even when it turns out unchanged.
                string hash = await ComputeHashAsync(path, cancellationToken);
                // Convert.ToHexString yields uppercase hex, and the stored hash is compared
                // exactly, so a changed file is re-read while an identical one counts as skipped.
                if (string.Equals(repository.GetFileHash(path), hash, StringComparison.Ordinal))
                {
                    skipped++;
                    continue;
                }

                var slides = await Task.Run(() => ReadSlides(path, hash), cancellationToken);
                // All slides of a file are handed over together, after the whole file has been
                // read.
                repository.ReplaceFile(path, slides);
                indexedFiles++;
                indexedSlides += slides.Count;
            }

            return (indexedFiles, indexedSlides, skipped);
        }

        private static IReadOnlyList<IndexedSlide> ReadSlides(string path, string hash)
        {
            using var document = PresentationDocument.Open(path, false);
            var presentationPart = document.PresentationPart
                ?? throw new InvalidDataException("PresentationPart가 없습니다.");

            // Read once per file, so every slide of the file carries the same timestamp.
            var lastWrite = File.GetLastWriteTimeUtc(path);
            var slideIds = presentationPart.Presentation.SlideIdList?.Elements<SlideId>()
                ?? Enumerable.Empty<SlideId>();

            var slides = new List<IndexedSlide>();
            int index = 0;

            foreach (var slideId in slideIds)
            {
                // The index is incremented before any skip, so indices stay the slide's 1-based
                // position in the slide list even when a slide is dropped.
                index++;
                var relationshipId = slideId.RelationshipId?.Value;
                if (relationshipId is null)
                {
                    continue;
                }

                if (presentationPart.GetPartById(relationshipId) is not SlidePart slidePart)
                {
                    continue;
                }

                // Empty runs are dropped, so the preview is the first non-empty run and the text
                // count counts runs, not paragraphs.
                var texts = slidePart.Slide.Descendants<Drawing.Text>()
                    .Select(text => text.Text ?? "")
                    .Where(text => text.Length > 0)
                    .ToList();

                var preview = texts.FirstOrDefault() ?? "";
                var aggregate = string.Join("\n", texts);
                int shapeCount = slidePart.Slide.Descendants<Shape>()
                    .Count(shape => shape.Descendants<Drawing.Text>().Any());
                int pictures = slidePart.Slide.Descendants<Picture>().Count();
                int tables = slidePart.Slide.Descendants<Drawing.Table>().Count();
                int paragraphs = slidePart.Slide.Descendants<Drawing.Paragraph>().Count();

                slides.Add(new IndexedSlide(
                    path,
                    index,
                    hash,
                    lastWrite,
                    Classify(index, texts.Count, pictures, tables),
                    preview,
                    aggregate,
                    paragraphs,
                    shapeCount,
                    pictures,
                    tables));
            }

            return slides;
        }

        private static string Classify(int index, int textCount, int images, int tables)
        {
            // Rules are checked in order and the first match wins. A first slide with at most 5
            // runs is a cover even if it holds a table.
            if (index == 1 && textCount <= 5)
            {
                return "cover";
            }

            if (tables > 0)
            {
                return "table";
            }

            if (images >= 2 && textCount <= 8)
            {
                return "visual";
            }

            if (textCount >= 12)
            {
                return "content-dense";
            }

            return "content";
        }

        private static async Task<string> ComputeHashAsync(string path, CancellationToken token)
        {
            await using var stream = File.OpenRead(path);
            var hash = await SHA256.HashDataAsync(stream, token);
            return Convert.ToHexString(hash);
        }
    }

    public sealed record SourcePage(int Page, string Heading, string Text);

    public sealed record SourceDocument(
        string Name,
        string Path,
        int PageCount,
        string Alias = "")
    {
        /// <summary>
        /// Without an alias the label is just the name.
        /// </summary>
        public string Label => Alias.Length == 0
            ? Name
            : Alias + " " + Name;
    }
}
