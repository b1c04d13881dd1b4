/*
 * Opens a presentation in PowerPoint and polls until it reports as opened, optionally closing
 * protected view and deleting the download mark first. A file that is already open is reported
 * straight away without launching it again. Text shapes are added to a slide in batches of 20
 * through OnSlide, and shape kinds and alignments map to numeric codes.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public OpenPresentationResult OpenAndWait(string filePath, bool unblock, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        var fullPath = Path.GetFullPath(filePath);
        // Read before any deletion, so the result still reports whether the mark was there at
        // first.
        var hadZoneId = HasDownloadMark(fullPath);
        var zoneIdRemoved = false;

        if (unblock)
        {
            CloseProtectedView(fullPath);
            if (hadZoneId)
            {
                File.Delete(fullPath + ":Zone.Identifier");
                // Removal is confirmed by checking the mark again rather than trusting Delete.
                zoneIdRemoved = !HasDownloadMark(fullPath);
            }
        }

        var probe = ProbeOpened(fullPath);
        // Already open outside protected view: it is brought to the front and returned without a
        // second launch.
        if (probe != null && probe.Value.State != OpenedState.ProtectedView)
        {
            ActivatePresentation(fullPath);
            return new OpenPresentationResult(probe.Value.State, hadZoneId, zoneIdRemoved, sw.Elapsed, probe.Value.SlideCount);
        }

        // Protected view returns at once with a slide count of 0.
        if (probe is { State: OpenedState.ProtectedView })
        {
            return new OpenPresentationResult(OpenedState.ProtectedView, hadZoneId, zoneIdRemoved, sw.Elapsed, 0);
        }

        PptDiagnosticLog.Event("open-and-wait", new
        {
            filePath = fullPath,
            hadZoneId,
            zoneIdRemoved
        });
        OpenPptxInPowerPoint(fullPath);

        // The stopwatch started at entry, so the timeout also covers the unblock and probe steps
        // above.
        while (sw.Elapsed < timeout)
        {
            // Waits up to 500 ms between probes but wakes early on cancellation, which then throws
            // OperationCanceledException.
            if (cancellationToken.WaitHandle.WaitOne(500))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var current = ProbeOpened(fullPath);
            if (current is not null)
            {
                return new OpenPresentationResult(current.Value.State, hadZoneId, zoneIdRemoved, sw.Elapsed, current.Value.SlideCount);
            }
        }

        // Timing out gives NotYet and 0 slides, so callers must check State.
        return new OpenPresentationResult(OpenedState.NotYet, hadZoneId, zoneIdRemoved, sw.Elapsed, 0);
    }

    public string AddTextShape(string presentationPath, int slideIndex, TextShapeRequest request)
        => OnSlide<dynamic>(presentationPath, slideIndex, true, slide => AddTextShapeOn(slide, request), "AddTextShape");

    public IReadOnlyList<string> AddTextShapes(string presentationPath, int slideIndex, IReadOnlyList<TextShapeRequest> requests)
    {
        var names = new List<string>(requests.Count);
        // チャンク単位でスライドに接続して順に追加する。
        foreach (var chunk in requests.Chunk(20))
        {
            // For example, 45 requests make batches of 20, 20 and 5, giving three OnSlide calls
            // with names kept in request order.
            names.AddRange(OnSlide<List<string>>(presentationPath, slideIndex, true, slide =>
                chunk.Select(r => (string)AddTextShapeOn(slide, r)).ToList(), "AddTextShapes"));
        }
        return names;
    }

    /// <summary>
    /// Any kind not listed, including future ones, falls back to 1.
    /// </summary>
    private static int AutoShapeType(TextShapeKind kind) => kind switch
    {
        TextShapeKind.RoundedRectangle => 5,
        TextShapeKind.Diamond => 4,
        TextShapeKind.Ellipse => 9,
        TextShapeKind.Triangle => 7,
        TextShapeKind.Chevron => 52,
        TextShapeKind.Pentagon => 51,
        TextShapeKind.RightArrow => 33,
        _ => 1
    };

    private static int AlignmentOf(TextAlign align) => align switch
    {
        TextAlign.Center => 2,
        TextAlign.Right => 3,
        _ => 1
    };
}
