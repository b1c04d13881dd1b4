/*
 * Exposes three PowerPoint automation operations, each run through RunOnSta with a name label:
 * listing the presentations open in a running instance, analysing one presentation with optional
 * progress and cancellation, and exporting one to Markdown.
 */
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using System.Threading;
using Path = System.IO.Path;
using DrawingImage = System.Windows.Media.Imaging.BitmapSource;
using ValdeVo.Models;
using Microsoft.CSharp.RuntimeBinder;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public IReadOnlyList<PptPresentation> GetOpenPresentations()
    {
        return RunOnSta(() =>
        {
            dynamic? application = TryGetActiveInstance();
            // With no running instance, an empty list is returned rather than an error.
            if (application is null)
            {
                // The cast gives this branch the same return type as the List below, so the lambda
                // has a single result type.
                return (IReadOnlyList<PptPresentation>)Array.Empty<PptPresentation>();
            }

            List<PptPresentation> presentations = new();

            foreach (dynamic presentation in application.Presentations)
            {
                // A presentation whose name, path or slide count cannot be read is skipped, so one
                // failure does not empty the whole list.
                try
                {
                    presentations.Add(new PptPresentation((string)presentation.Name, (string)presentation.FullName, (int)presentation.Slides.Count));
                }
                catch
                {
                    // Ignore presentations that cannot be queried.
                }
            }

            return presentations;
        }, "GetOpenPresentations");
    }

    public PresentationAnalysis AnalyzePresentation(string presentationPath, IProgress<SlideAnalysisProgress>? slideProgress = null, CancellationToken cancellationToken = default)
    {
        return RunOnSta(() => GetCurrentPresentationAnalysis(presentationPath, slideProgress, cancellationToken), "AnalyzePresentation");
    }

    public MarkdownExportResult ExportMarkdown(string presentationPath, string outputPath, CancellationToken cancellationToken = default)
    {
        // GetAwaiter().GetResult() blocks until the async export finishes and rethrows its
        // exception directly, not wrapped in an AggregateException.
        return RunOnSta(() => ExportPresentationToMarkdownAsync(presentationPath, outputPath, cancellationToken).GetAwaiter().GetResult(), "ExportMarkdown");
    }
}
