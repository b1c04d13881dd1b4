/*
 * Fixes overflowing shapes and moves PowerPoint windows to a given slide or shape, using
 * late-bound COM calls that each run through RunOnSta. FixShapeAsync reuses a presentation that is
 * already open, or opens one itself and closes only that one. It edits the first shape with a
 * matching name, but only if IsOverflowing reports it. Navigation acts only on presentations shown
 * in a window of the active instance, matched by full path ignoring case.
 */
using System;
using System.Threading.Tasks;

namespace ValdeVo.Services
{
    /// <summary>
    /// PowerPoint COM(late binding) 을 통해 경고 도형을 프레젠테이션 설정에
    /// 맞게 축소·재이동하는 서비스. PowerPoint/.NET 버전 불일치를 피하려고
    /// dynamic 으로 접근한다.
    /// </summary>
    public partial class PptComService : IPptComService
    {
        public Task FixShapeAsync(string presentationPath, int slideIndex, string shapeName, IProgress<string>? progress = null)
        {
            return Task.Run(() => RunOnSta(() =>
            {
                var rules = PptRules.Current;
                dynamic app = GetOrCreateInstance();
                dynamic? pres = FindOpenPresentation(app, presentationPath);
                bool opened = false;
                // The opened flag lets the finally block close only a presentation this call
                // opened, so a document the user already has open stays open.
                if (pres == null) { pres = OpenOwned(app, presentationPath, MsoFalse, MsoFalse, MsoFalse); opened = true; }
                try
                {
                    dynamic slide = pres.Slides[slideIndex];
                    foreach (var shp in slide.Shapes)
                    {
                        if ((string)shp.Name != shapeName) continue;
                        // The first name match ends the loop whether or not it was fixed, so any
                        // later shapes with the same name are never checked.
                        if (!IsOverflowing(shp, rules)) break;
                        progress?.Report($"슬라이드 {slideIndex} · {shapeName} 수정 중...");
                        ApplyAutoFit(shp, rules);
                        break;
                    }
                    // Saving happens even when no shape matched or nothing was changed.
                    SaveUnlessKept(pres);
                }
                finally
                {
                    if (opened) SafeClose(pres);
                }
            }, "FixShapeAsync"));
        }

        public Task NavigateToShapeAsync(string presentationPath, int slideIndex, string shapeName)
        {
            return Task.Run(async () =>
            {
                // This returns at once if a window already shows the file.
                if (RunOnSta(() => TryNavigate(presentationPath, slideIndex, shapeName), "NavigateToShapeAsync")) return;
                OpenPptxInPowerPoint(presentationPath);
                // The fixed 2.5-second wait gives PowerPoint time to show the file; the retry's
                // result is ignored, so if no window exists yet, nothing more happens.
                await Task.Delay(2500);
                RunOnSta(() => TryNavigate(presentationPath, slideIndex, shapeName), "NavigateToShapeAsync");
            });
        }

        public void NavigateToSlide(string presentationPath, int slideIndex)
        {
            RunOnSta(() =>
            {
                // With no running instance this returns quietly; unlike NavigateToShapeAsync, it
                // never opens the file.
                dynamic? app = TryGetActiveInstance();
                if (app == null) return;
                foreach (var win in app.Windows)
                {
                    string path;
                    // Windows whose presentation path cannot be read are skipped, not treated as
                    // errors.
                    try { path = (string)win.Presentation.FullName; } catch { continue; }
                    if (string.Equals(path, presentationPath, StringComparison.OrdinalIgnoreCase))
                    {
                        app.Activate();
                        win.Activate();
                        win.View.GotoSlide(slideIndex);
                        return;
                    }
                }
            }, "NavigateToSlide");
        }

        public void GoToSlide(string presentationPath, int slideIndex) => NavigateToSlide(presentationPath, slideIndex);

        // 창으로 열린 문서면 그 쪽으로 가서 도형을 선택하고 true, 창이 없으면 false.
        private static bool TryNavigate(string presentationPath, int slideIndex, string shapeName)
        {
            dynamic? app = TryGetActiveInstance();
            if (app == null) return false;
            foreach (var win in app.Windows)
            {
                string path;
                try { path = (string)win.Presentation.FullName; } catch { continue; }
                if (!string.Equals(path, presentationPath, StringComparison.OrdinalIgnoreCase)) continue;
                app.Activate();
                win.Activate();
                win.View.GotoSlide(slideIndex);
                // Each shape yielded by MatchingShape is selected in turn.
                foreach (dynamic shape in MatchingShape(win.Presentation.Slides[slideIndex], shapeName))
                {
                    try { shape.Select(); } catch { /* 선택할 수 없는 도형이면 쪽 이동만 */ }
                }
                return true;
            }
            return false;
        }
    }
}
