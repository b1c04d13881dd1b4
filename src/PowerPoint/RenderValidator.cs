using ValdeVo.Infrastructure;
using ValdeVo.PowerPoint;
using ValdeVo.Services;

namespace ValdeVo.PowerPoint;

public sealed class RenderValidator
{
    private IPptComService ppt;
    private TemporaryArtifactStore artifacts;
    private const int MaxAutomaticCorrections = 5;

    public RenderValidator(IPptComService pptService, TemporaryArtifactStore artifacts)
    {
        ppt = pptService;
        this.artifacts = artifacts;
    }

    /// <summary>
    /// Fixes at most five issues, then analyzes once more; CorrectedCount counts fix calls, not
    /// confirmed fixes.
    /// </summary>
    public async Task<LayoutValidationResult> ValidateAndCorrectAsync(string presentationPath, IReadOnlySet<int> targetSlides, CancellationToken cancellationToken)
    {
        var before = await AnalyzeIssuesAsync(presentationPath, targetSlides, cancellationToken);
        IReadOnlyList<LayoutIssue> remaining;
        var corrected = 0;
        // Issues past the fifth are never fixed here and show up in RemainingIssues.
        foreach (var issue in before.Take(MaxAutomaticCorrections))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await ppt.FixShapeAsync(presentationPath, issue.SlideIndex, issue.ShapeName);
            corrected++;
        }

        // With no fix attempted the file is unchanged, so the first analysis is reused.
        remaining = corrected == 0 ? before : await AnalyzeIssuesAsync(presentationPath, targetSlides, cancellationToken);
        return new LayoutValidationResult(before, remaining, corrected);
    }

    public async Task<IReadOnlyList<string>> RenderSlidesAsync(string presentationPath, IReadOnlySet<int> targetSlides, CancellationToken cancellationToken)
    {
        var paths = new List<string>();
        foreach (var slideIndex in targetSlides.Order())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = await ppt.GetSlideThumbnailAsync(presentationPath, slideIndex);
            // Blank thumbnail paths are skipped, so the list can be shorter than targetSlides.
            if (!string.IsNullOrWhiteSpace(path)) paths.Add(artifacts.Track(path));
        }
        return paths;
    }

    private async Task<IReadOnlyList<LayoutIssue>> AnalyzeIssuesAsync(string path, IReadOnlySet<int> slides, CancellationToken cancellationToken)
    {
        // Analysis is synchronous, so it runs on the thread pool; shapes outside the target slides
        // are ignored.
        var analysis = await Task.Run(() => ppt.AnalyzePresentation(path, null, cancellationToken), cancellationToken);
        return analysis.Shapes
            .Where(shape => slides.Contains(shape.SlideIndex) && shape.IsOverflow)
            .Select(shape => new LayoutIssue(shape.SlideIndex, shape.ShapeName, shape.OverflowAmount, shape.LineCount))
            .ToList();
    }
}

public sealed record LayoutIssue(int SlideIndex, string ShapeName, float OverflowAmount, int LineCount);

public sealed record LayoutValidationResult(
    IReadOnlyList<LayoutIssue> BeforeCorrection,
    IReadOnlyList<LayoutIssue> RemainingIssues,
    int CorrectedCount)
{
    /// <summary>
    /// Only overflow on the target slides counts.
    /// </summary>
    public bool IsValid => RemainingIssues.Count == 0;
}
