/*
 * Exports a presentation to PDF through a late-bound PowerPoint COM call, then closes PowerPoint
 * only if no presentations remain open; otherwise it makes PowerPoint visible and returns a note
 * for the caller.
 */
#pragma warning disable CS1060 // PowerPoint COM members are intentionally dynamic (late-bound).
using System.Runtime.InteropServices;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    private static void ExportFixedFormat(
        dynamic prs,
        string output,
        bool includeHidden,
        object? printRange,
        int rangeType)
    {
        // Arguments are positional, so their order must match the COM method's parameter list.
        prs.ExportAsFixedFormat(
            output,
            PpFixedFormatTypePdf,
            PpFixedFormatIntentPrint,
            MsoFalse,
            1,
            PpPrintOutputSlides,
            includeHidden ? MsoTrue : MsoFalse,
            printRange ?? new DispatchWrapper(null),
            rangeType,
            "",
            true,
            true,
            true,
            true,
            false);
    }

    /// <summary>
    /// Visible 조작으로 띄운 PowerPoint만 종료한다. 이미 사용자가 열어 둔 인스턴스
    /// (문서가 1개 이상 남음)는 건드리지 않아 PPT가 사라지는 부작용을 막는다.
    /// </summary>
    private static (bool quitPerformed, string? note) QuitStartedPowerPoint(dynamic app)
    {
        int remainingDocuments = 0;
        try
        {
            // If reading Count throws, the count stays 0 and PowerPoint is quit.
            remainingDocuments = (int)app.Presentations.Count;
        }
        catch
        {
        }

        if (remainingDocuments > 0)
        {
            try { app.Visible = MsoTrue; } catch { /* PowerPoint 표시가 실패해도 안내는 남긴다. */ }
            PptDiagnosticLog.Event("pdf-powerpoint-kept", new { remainingDocuments });
            return (false, $"내보내는 동안 PowerPoint에 다른 문서 {remainingDocuments}개가 열려 PowerPoint를 끄지 않고 창을 보이게 했습니다.");
        }

        // This is reached only when zero documents were counted.
        app.Quit();
        PptDiagnosticLog.Event("pdf-powerpoint-quit", new { });
        return (true, null);
    }
}
