using Runtime = System.Runtime.InteropServices.Marshal;
using Diagnostics = System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;

namespace ValdeVo.Services
{
    /// <summary>Drives PowerPoint.Application via COM interop (.NET 8 ppt-com).</summary>
    public partial class PptComService : IPptComService
    {
        #region Compatibility API

        /// <summary>
        /// Returns the set of presentations PowerPoint has open that have NO window and have been
        /// saved to disk. Read-only: never closes, saves, or otherwise alters anything. Returns an
        /// empty list when PowerPoint isn't running or has no such presentations open.
        /// </summary>
        public IReadOnlyList<Models.OpenPresentationInfo> ListWindowlessPresentations()
            => RunOnSta(() =>
            {
                var result = new List<Models.OpenPresentationInfo>();
                // null when PowerPoint is not running. No instance is started here, so this
                // listing never launches PowerPoint.
                var app = TryGetActiveInstance();
                if (app == null)
                    return result;

                foreach (dynamic p in app.Presentations)
                {
                    try
                    {
                        // Only presentations without any window.
                        if ((int)p.Windows.Count > 0)
                            continue;

                        // Skip any presentation this process currently owns (being built/edited right now).
                        object instance = p;
                        // Matching is by object reference, not by path, so an owned copy is
                        // skipped even if it shares a path with another presentation.
                        if (Owned.Exists(x => ReferenceEquals(x.Presentation, instance)))
                            continue;

                        // For a never-saved presentation, FullName holds only the name. The Path
                        // check below is what excludes such presentations.
                        string path = (string)p.FullName;

                        // Skip presentations that have never been saved to disk.
                        if (((string)p.Path).Length == 0)
                            continue;

                        bool readOnly = false;
                        // A failed ReadOnly read leaves false rather than dropping the whole
                        // entry.
                        try { readOnly = (int)p.ReadOnly == MsoTrue; } catch { }
                        // The arguments are in the same order as the named ones in
                        // ListOpenWindows. IsActive is false because a windowless presentation
                        // cannot be the active window. IsSaved is true because the Path check
                        // above already passed.
                        result.Add(new Models.OpenPresentationInfo(
                            (string)p.Name,
                            path,
                            (int)p.Slides.Count,
                            false,
                            true,
                            readOnly));
                    }
                    catch
                    {
                        // Property read failure on one presentation shouldn't skip the rest — skip it
                        // rather than fail the whole listing.
                    }
                }
                return result;
            }, nameof(ListWindowlessPresentations));
        #endregion
    }
}
