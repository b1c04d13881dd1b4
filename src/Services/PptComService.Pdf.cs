/*
 * Exports a presentation to PDF by driving PowerPoint through COM. Paths and the overwrite rule
 * are checked first, and then the COM work runs inside RunOnStaLong under a timeout. It reuses a
 * running PowerPoint and an already open copy of the file when it finds them, and otherwise starts
 * or opens them itself. It closes only what it opened, both on success and on failure. The result
 * records the selection counts, the file size, the elapsed time and what was reused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService
{
    /// <summary>PowerPoint에 PDF를 만들게 한다. request.Slides(1부터)가 있으면 그 쪽만 발행한다.</summary>
    public PdfExportResult ExportPdf(PdfExportRequest request)
    {
        // 인자 검증은 COM 전에.
        string source = Path.GetFullPath(request.PresentationPath);
        string output = Path.GetFullPath(request.OutputPath);
        // The extension check ignores case, so "Out.PDF" passes.
        if (!string.Equals(Path.GetExtension(output), ".pdf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("PDF 경로는 .pdf로 끝나야 합니다.");
        // This check runs before COM starts, so a refusal here never launches PowerPoint.
        if (File.Exists(output) && !request.Overwrite)
            throw new IOException("같은 이름의 PDF가 이미 있습니다: " + output + ". 덮어쓰려면 overwrite=true를 주세요.");
        // The null-forgiving operator assumes a full path always has a parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);

        return RunOnStaLong<PdfExportResult>(delegate
        {
            Stopwatch sw = Stopwatch.StartNew();
            // A running instance is preferred, and startedByUs stays false for it.
            dynamic? app = TryGetActiveInstance();
            bool startedByUs = false;
            if (app == null)
            {
                Type? prog = Type.GetTypeFromProgID("PowerPoint.Application");
                app = Activator.CreateInstance(prog ?? throw new InvalidOperationException("PowerPoint가 설치되어 있지 않습니다."));
                startedByUs = true;
                PptDiagnosticLog.Event("pdf-started-powerpoint", new { file = source });
            }

            bool quitPowerPoint = false;
            string? note = null;
            dynamic? prs = null;
            bool openedHere = false;
            try
            {
                // 이미 열린 문서가 있으면 그것을 쓰고, 없으면 우리가 연다.
                dynamic? prsFound = FindOpenPresentation(app, source);
                // Both values are read only for a presentation that was already open; if either
                // read throws, it stays at 0 or false.
                int windowCount = 0;
                bool hadUnsavedChanges = false;
                if (prsFound != null)
                {
                    prs = prsFound;
                    try { windowCount = (int)prsFound.Windows.Count; } catch { }
                    try { hadUnsavedChanges = (int)prsFound.Saved != MsoTrue; } catch { }
                }
                else
                {
                    prs = OpenOwned(app, source, MsoTrue, MsoFalse, MsoFalse);
                    // openedHere marks ownership, and only a presentation opened here is ever
                    // closed.
                    openedHere = true;
                }

                // 고르기.
                int total = (int)prs.Slides.Count;
                // Duplicates are removed and the numbers are sorted, so [3, 1, 3] becomes [1, 3];
                // a null or empty list selects every slide.
                List<int> sel = request.Slides is { Count: > 0 }
                    ? request.Slides.Distinct().OrderBy(i => i).ToList()
                    : Enumerable.Range(1, total).ToList();
                // The range check runs before hidden filtering, so a bad number fails even if that
                // slide is hidden.
                var missing = sel.Where(i => i < 1 || i > total).ToList();
                if (missing.Count > 0)
                    throw new ArgumentException($"없는 쪽 번호입니다: {string.Join(", ", missing)} (문서는 {total}쪽).");
                List<int> chosen = sel;
                if (!request.IncludeHidden)
                {
                    chosen = sel.Where(i =>
                    {
                        // If the Hidden flag cannot be read, the slide is kept.
                        try { return (int)prs.Slides[i].SlideShowTransition.Hidden != MsoTrue; }
                        catch { return true; }
                    }).ToList();
                }
                // For example, if five slides are selected and two are hidden, then skippedHidden
                // is 2 and deckSize is 3.
                int skippedHidden = sel.Count - chosen.Count;
                int deckSize = chosen.Count;
                if (deckSize == 0)
                    throw new ArgumentException("고른 쪽이 모두 숨긴 쪽입니다. include_hidden=true로 다시 부르세요.");

                // 발행 — 전체면 한 번에, 일부면 쪽 묶음별로.
                if (request.Slides == null || request.Slides.Count <= 0 || sel.Count == total)
                    ExportFixedFormat(prs, output, request.IncludeHidden, null, PpPrintAll);
                else
                    ExportPdfRuns(prs, output, chosen, request.IncludeHidden);

                // If the file is missing after export, it counts as a failure even when PowerPoint
                // raised no error.
                var outInfo = new FileInfo(output);
                if (!outInfo.Exists)
                    throw new IOException("PowerPoint가 PDF를 만들지 않았습니다.");

                // 닫기: 우리가 연 문서만 닫는다.
                if (openedHere)
                {
                    SafeClose(prs);
                    prs = null;
                    if (!startedByUs)
                    {
                        // 사용자가 띄운 PowerPoint에 문서가 아직 남아 있는지 확인한다.
                        if (FindOpenPresentation(app, source) != null)
                            note = "PowerPoint가 내보내려고 연 문서를 아직 닫지 않았습니다(창 없이 남음). 다음 valdevo 작업 때 다시 닫습니다.";
                    }
                }
                // The note is only set earlier when PowerPoint was not started here, so this
                // assignment never overwrites it.
                if (startedByUs)
                {
                    (bool, string?) quit = QuitStartedPowerPoint(app);
                    quitPowerPoint = quit.Item1;
                    note = quit.Item2;
                }

                return new PdfExportResult(output, deckSize, total, skippedHidden, outInfo.Length, sw.Elapsed, !openedHere,
                    windowCount, hadUnsavedChanges, startedByUs, quitPowerPoint, note);
            }
            catch
            {
                // 문서가 남지 않도록 정리한 뒤 던진다.
                if (openedHere && prs != null)
                    try { SafeClose(prs); } catch { }
                // 방금 띄운 PowerPoint를 정리해 창/프로세스가 남지 않게 한다.
                if (startedByUs) try { QuitStartedPowerPoint(app); } catch { }
                // A bare throw keeps the original exception, and any errors from cleanup are
                // swallowed so they do not replace it.
                throw;
            }
        }, request.Timeout ?? DefaultPdfTimeout, "ExportPdf");
    }
}
