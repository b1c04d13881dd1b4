/*
 * Derives a one-line slide title and takes a lease that keeps a presentation open across calls.
 * KeepOpen runs on the STA thread, opens or reuses an owned presentation, raises its lease count
 * and adds its path to HeldOpen and, for writable leases, to KeptOpen; the lease is tied to the
 * returned handle.
 */
namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    /// <summary>The title placeholder's text, or, when the layout hides the
    /// placeholder, the topmost text shape standing in for it.</summary>
    private static string SlideTitle(dynamic slide)
    {
        string title = "";
        try
        {
            if ((int)slide.Shapes.HasTitle == MsoTrue)
            {
                title = (string)slide.Shapes.Title.TextFrame2.TextRange.Text ?? "";
            }
        }
        catch { }
        if (string.IsNullOrWhiteSpace(title))
        {
            // Only text shapes whose top is above 80 points count, and each match lowers the bar,
            // so the topmost non-empty one wins.
            float bestTop = 80f;
            foreach (dynamic sh in slide.Shapes)
            {
                try
                {
                    if ((int)sh.HasTextFrame != MsoTrue) continue;
                    if ((float)sh.Top >= bestTop) continue;
                    string t = (string)sh.TextFrame2.TextRange.Text ?? "";
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    title = t;
                    bestTop = (float)sh.Top;
                }
                catch { }
            }
        }
        // Carriage returns and vertical tabs, PowerPoint's paragraph and line breaks, become
        // spaces so the title stays on one line before it is cut to 80 characters.
        title = title.Replace('\r', ' ').Replace('\u000B', ' ').Trim();
        return title.Length <= 80 ? title : title[..80];
    }

    public IDisposable KeepOpen(string presentationPath, bool readOnly)
    {
        var handle = new OpenHandle();
        try
        {
            RunOnSta(() =>
            {
                dynamic instance = GetOrCreateInstance();
                dynamic prs = OpenOwned(
                    instance, Path.GetFullPath(presentationPath),
                    readOnly ? MsoTrue : MsoFalse, MsoFalse, MsoFalse);
                OwnedPresentation? owned = Owned.Find(x => ReferenceEquals(x.Presentation, (object)prs));
                // When the presentation is not in Owned, no lease is counted and the handle is
                // returned with Owned unset.
                if (owned == null) return;
                owned.Leases++;
                owned.Pending = false;
                // The OR keeps a save requested by an earlier writable lease even when a later
                // lease is read-only.
                owned.DeferredSave |= !readOnly;
                handle.Owned = owned;
                LogOwned("lease-acquired", owned, $"handle={handle.Id} readOnly={readOnly}");
                lock (HeldOpen) HeldOpen.Add(owned.Path);
                if (!readOnly) lock (KeptOpen) KeptOpen.Add(owned.Path);
            }, "KeepOpen");
            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>True when the presentation's path is watched for user activity (WatchUserActivity).</summary>
    private static bool IsWatched(dynamic prs)
    {
        string full = "";
        try { full = (string)prs.FullName; } catch { }
        lock (Watched)
            return Watched.Contains(full);
    }
}
