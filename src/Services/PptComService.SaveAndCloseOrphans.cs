/*
 * Helpers for a PowerPoint automation class: jump a watched presentation to a slide, close owned
 * presentations that are no longer leased, and save a presentation unless it is watched or kept
 * open. CloseOrphanedPresentations normalizes its paths first, then runs the scan on the STA
 * thread through RunOnSta.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ValdeVo.Services
{
    /// <summary>
    /// PowerPoint COM 自動化服務實作。
    /// </summary>
    public partial class PptComService : IPptComService
    {
        /// <summary>
        /// 只對受監看的簡報動作：若其有開啟中的視窗，將第一個視窗跳到指定投影片。
        /// </summary>
        private static void ShowIfWatched(dynamic prs, int slideIndex)
        {
            if (!IsWatched(prs)) return;
            try
            {
                // Windows is a 1-based COM collection, so the count is checked before reading item
                // 1.
                if ((int)prs.Windows.Count > 0)
                    prs.Windows[1].View.GotoSlide(slideIndex);
            }
            catch { }
        }

        public IReadOnlyList<string> CloseOrphanedPresentations(string workDirectory, IEnumerable<string> alsoPaths)
        {
            // Listed paths are made absolute and matched case-insensitively against each entry's
            // path.
            var extra = new HashSet<string>(alsoPaths.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
            // The appended separator stops "C:\work" from matching "C:\work2\a.pptx".
            var work = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workDirectory)) + Path.DirectorySeparatorChar;
            return RunOnSta(() =>
            {
                var closed = new List<string>();
                // 只關閉沒有任何租用中、且位於工作資料夾或額外指定路徑的檔案。
                foreach (var e in Owned.ToArray())
                    if (e.Leases <= 0
                        && (e.Path.StartsWith(work, StringComparison.OrdinalIgnoreCase) || extra.Contains(e.Path)))
                    {
                        e.Pending = true;
                        // Only files whose close reports success appear in the returned list.
                        if (CloseOwned(e)) closed.Add(Path.GetFileName(e.Path));
                    }
                return closed;
            }, "CloseOrphanedPresentations");
        }

        private static void SaveUnlessKept(dynamic prs)
        {
            // 受監看的簡報不存檔，只檢查使用者活動。
            if (IsWatched(prs))
            {
                CheckUserActivity(prs);
                return;
            }
            string full = "";
            try
            {
                full = (string)prs.FullName;
            }
            catch { }
            // 保留開啟的檔案不由我們存檔。
            lock (KeptOpen)
            {
                // KeptOpen is read under its lock because other code shares it.
                if (KeptOpen.Contains(full)) return;
            }
            prs.Save();
        }
    }
}
