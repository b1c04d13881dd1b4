/*
 * Builds a one-line PowerPoint diagnostic: each POWERPNT process with its id, UTC start time and
 * window handle, then, if a running instance is found, its owning process id, its visibility and
 * one entry per open presentation. Each read is wrapped in try/catch, so a failure becomes a text
 * entry rather than an exception.
 */
using System.Collections;
using System.Diagnostics;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    /// <summary>
    /// 실행 중인 PowerPoint 프로세스와 ROT 인스턴스, 열린 문서 상태를 한 줄로 요약한다.
    /// </summary>
    private static string DescribePowerPointDiagnostics()
    {
        var processes = new List<string>();
        foreach (Process process in Process.GetProcessesByName("POWERPNT"))
        {
            // Each Process handle is disposed once its entry is recorded.
            using (process)
            {
                try
                {
                    processes.Add($"pid={process.Id},started={process.StartTime.ToUniversalTime():O},hwnd={process.MainWindowHandle}");
                }
                catch (Exception ex)
                {
                    // If reading the start time or window handle throws, the entry keeps the pid
                    // and the innermost error message.
                    processes.Add($"pid={process.Id},error={ex.GetBaseException().Message}");
                }
            }
        }

        string processSummary = $"프로세스={processes.Count} [{string.Join("; ", processes)}]";
        dynamic? app = TryGetActiveInstance();
        if (app is null) return "ROT PowerPoint 없음 " + processSummary;

        var parts = new List<string> { processSummary };
        try
        {
            // Turns the instance's window handle into its process id, so it can be matched against
            // the pids listed above.
            GetWindowThreadProcessId(new IntPtr((int)app.HWND), out int rotPid);
            parts.Add($"rotPid={rotPid} visible={(int)app.Visible == MsoTrue}");
        }
        catch (Exception ex)
        {
            parts.Add("rotIdentityError=" + ex.GetBaseException().Message);
        }

        try
        {
            foreach (object presentation in (IEnumerable)app.Presentations)
            {
                try
                {
                    dynamic doc = presentation;
                    string fullName = (string)doc.FullName;
                    int windowCount = (int)doc.Windows.Count;
                    bool held;
                    lock (HeldOpen)
                    {
                        held = HeldOpen.Contains(fullName);
                    }
                    // Only windowless documents get a tag: "held" if the path is in HeldOpen,
                    // otherwise "owned-pending" if an Owned entry holds this same COM object,
                    // otherwise "hidden-unowned".
                    parts.Add($"{fullName} 창={windowCount} ro={(int)doc.ReadOnly == MsoTrue} saved={(int)doc.Saved == MsoTrue}"
                        + (windowCount == 0
                            ? held ? " held"
                                : Owned.Any(x => x.Presentation == presentation) ? " owned-pending" : " hidden-unowned"
                            : ""));
                }
                catch (Exception ex)
                {
                    parts.Add("(문서 읽기 실패: " + ex.GetBaseException().Message + ")");
                }
            }
        }
        catch (Exception ex)
        {
            // If enumerating the collection fails, the entries already added are kept.
            parts.Add("(목록 실패: " + ex.GetBaseException().Message + ")");
        }

        return string.Join(" | ", parts);
    }
}
