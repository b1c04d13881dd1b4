/*
 * Replaces one picture on a slide, found by its position, with a new image file at the same place
 * and size, using PowerPoint automation run through RunOnSta. A presentation that is not already
 * open is opened for this call and closed afterward, while one that is already open is edited in
 * place.
 */
using System;
using System.IO;

namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
        public void ReplaceImage(string presentationPath, int slideIndex, float targetLeft, float targetTop, string newImagePath)
        {
            RunOnSta(() =>
            {
                newImagePath = Path.GetFullPath(newImagePath);
                dynamic app = GetOrCreateInstance();
                var pres = FindOpenPresentation(app, presentationPath);
                // Only a presentation opened here is closed in finally, so one that is already
                // open stays open.
                var opened = pres == null;
                if (opened)
                    pres = OpenOwned(app, presentationPath, MsoFalse, MsoFalse, MsoFalse);
                try
                {
                    var slide = pres.Slides[slideIndex];
                    dynamic match = null;
                    foreach (var s in slide.Shapes)
                    {
                        int type = (int)s.Type;
                        // Only embedded or linked pictures qualify, and the first match in shape
                        // order wins.
                        if (type != MsoPicture && type != MsoLinkedPicture) continue;
                        float left = (float)s.Left, top = (float)s.Top;
                        // The difference must be under 2 points, so a target of (100, 50) matches
                        // a picture at (101.5, 49) but not one at (102, 50).
                        if (Math.Abs(left - targetLeft) < 2 && Math.Abs(top - targetTop) < 2)
                        {
                            match = s;
                            break;
                        }
                    }
                    // With no match nothing is saved, and finally still closes an owned
                    // presentation.
                    if (match == null)
                        return;
                    // The box is read before Delete, and the new image is stretched to that same
                    // width and height.
                    float l = (float)match.Left, t = (float)match.Top;
                    float w = (float)match.Width, h = (float)match.Height;
                    match.Delete();
                    // The picture is embedded rather than linked, as LinkToFile is false and
                    // SaveWithDocument is true.
                    slide.Shapes.AddPicture(newImagePath, MsoFalse, MsoTrue, l, t, w, h);
                    SaveUnlessKept(pres);
                }
                finally
                {
                    if (opened)
                        SafeClose(pres);
                }
            }, "ReplaceImage");
        }
    }
}
