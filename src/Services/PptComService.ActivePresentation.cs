/*
 * Reads PowerPoint's active window through late-bound COM inside RunOnSta, returning its
 * presentation's name, path, slide count and current slide, or null if there is no instance or
 * window or any call fails.
 */
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public ActivePresentationInfo? GetActivePresentation() => RunOnSta(() =>
    {
        dynamic? app = TryGetActiveInstance();
        if (app is null) return (ActivePresentationInfo?)null;

        try
        {
            // ActiveWindow is read only after this check confirms at least one window is open.
            if ((int)app.Windows.Count == 0)
                return null;

            dynamic window = app.ActiveWindow;
            dynamic pres = window.Presentation;
            int? currentSlide = null;
            try
            {
                dynamic slide = window.View.Slide;
                if (slide != null) currentSlide = (int)slide.SlideIndex;
            }
            catch { }
            // If View.Slide threw or was null, the selection's first slide is tried instead;
            // currentSlide can still stay null.
            if (currentSlide is null)
            {
                try { currentSlide = (int)window.Selection.SlideRange[1].SlideIndex; } catch { }
            }
            string name = (string)pres.Name;
            string full = (string)pres.FullName;
            int slideCount = (int)pres.Slides.Count;

            return new ActivePresentationInfo(name, full, slideCount, currentSlide);
        }
        catch
        {
            return null;
        }
    }, "GetActivePresentation");
}
