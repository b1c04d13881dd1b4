/*
 * Detects a user interfering with a watched PowerPoint presentation through COM. WatchUserActivity
 * normalizes the path, clears any current selection, adds the path to the shared Watched set and
 * returns a handle. CheckUserActivity then throws PptUserInterventionException when shapes or text
 * are selected in a watched presentation's first window.
 */
using System;
using System.IO;

namespace ValdeVo.Services
{
    // COM-реализация контроля открытой в окне PowerPoint презентации.
    public partial class PptComService : IPptComService
    {
        // Если для отслеживаемой презентации выделены фигуры или текст,
        // считается, что пользователь вмешался в работу.
        private static void CheckUserActivity(dynamic prs)
        {
            // Presentations that are not being watched are never checked.
            if (!IsWatched(prs)) return;

            int selectionType = 0;
            try
            {
                // PowerPoint window collections are 1-based, and checking the count first avoids
                // indexing a presentation that has no window.
                if ((int)prs.Windows.Count > 0)
                    selectionType = (int)prs.Windows[1].Selection.Type;
            }
            catch { return; }

            if (selectionType == 2 || selectionType == 3)
                throw new PptUserInterventionException();
        }

        public bool IsOpenInWindow(string presentationPath)
        {
            return RunOnSta(() =>
            {
                dynamic? app = TryGetActiveInstance();
                if (app is null) return false;

                dynamic? target = FindOpenPresentation(app, presentationPath);
                if (target is null) return false;
                // A presentation that is open but has no window counts as not open in a window.
                return (int)target.Windows.Count > 0;
            }, nameof(IsOpenInWindow));
        }

        // IPptComService
        public IDisposable WatchUserActivity(string presentationPath)
        {
            string key = Path.GetFullPath(presentationPath);
            // The selection is cleared before the key is added, so a selection made beforehand is
            // not reported as intervention.
            ClearSelection(key);

            lock (Watched) Watched.Add(key);
            return new WatchHandle(key);
        }

        public void ClearSelection(string presentationPath)
        {
            RunOnSta(() =>
            {
                dynamic? app = TryGetActiveInstance();
                if (app is null) return;

                dynamic? target = FindOpenPresentation(app, presentationPath);
                if (target is null || (int)target.Windows.Count <= 0) return;

                try
                {
                    dynamic selection = target.Windows[1].Selection;
                    int selectionType = (int)selection.Type;
                    if (selectionType == 2 || selectionType == 3) // фигуры, текст
                        selection.Unselect();
                }
                catch { /* выделение не зафиксировано — действия не требуется */ }
            }, nameof(ClearSelection));
        }
    }
}
