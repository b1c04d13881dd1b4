/*
 * Reads font formatting from one shape's text and looks up a named shape's details through
 * PowerPoint automation. GetTextFormat works inside OnSlide, while GetShapeInfo runs on the STA
 * thread, uses an already open presentation or opens one read-only without a window, checks the
 * slide and shape, and then delegates to GetSlideShapeInfo. When the shape cannot be found,
 * EnumerateSlideShapes collects shape names for the error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using ValdeVo.Models;

namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
        public TextFormatInfo GetTextFormat(string presentationPath, int slideIndex, string address)
        {
            return OnSlide(presentationPath, slideIndex, false, slide =>
            {
                dynamic shape = RequireShape(slide, slideIndex, address);
                int count = (int)shape.TextFrame2.TextRange.Runs.Count;
                // The first character's run stands in for the whole shape; a frame with no runs
                // falls back to the range's own font.
                dynamic font = (count > 0) ? shape.TextFrame2.TextRange.Runs(1, 1).Font : shape.TextFrame2.TextRange.Font;
                string name = "";
                // The East Asian font name is tried first, and Name is used only when that read
                // fails or gives an empty string.
                try { name = (string)font.NameFarEast; } catch { }
                if (string.IsNullOrEmpty(name))
                {
                    try { name = (string)font.Name; } catch { }
                }
                float size = 0;
                float spacing = 0;
                bool bold = false;
                string hex = "";
                // Each property is read in its own try, so one failing read keeps its default (0,
                // false or "") without losing the others; a size of 10.96 becomes 11.0.
                try { size = (float)Math.Round((float)font.Size, 1); } catch { }
                try { spacing = (float)Math.Round((float)font.Spacing, 1); } catch { }
                // Only a value equal to MsoTrue counts as bold; any other value reads as false.
                try { bold = (int)font.Bold == MsoTrue; } catch { }
                try
                {
                    int rgb = (int)font.Fill.ForeColor.RGB;
                    hex = OleColor.ToHex(rgb);
                }
                catch { }
                return new TextFormatInfo(name, size, spacing, bold, hex);
            }, nameof(GetTextFormat));
        }

        public PptSlideInfo GetShapeInfo(string presentationPath, int slideIndex, string shapeName)
        {
            return RunOnSta(() =>
            {
                dynamic app = GetOrCreateInstance();
                dynamic presentations = app.Presentations;
                dynamic presentation = FindOpenPresentation(app, presentationPath);
                // Remembers whether this call opened the presentation, so the finally block closes
                // only what it opened.
                bool opened = presentation == null;
                if (presentation == null)
                {
                    presentation = presentations.Open(presentationPath, ReadOnly: true, Untitled: MsoFalse, WithWindow: MsoFalse);
                }

                try
                {
                dynamic slides = presentation.Slides;
                int count = (int)slides.Count;
                // Slide indexes are 1-based: with 5 slides, 0 and 6 throw, while 1 through 5 pass.
                if (slideIndex < 1 || slideIndex > count) throw new ArgumentOutOfRangeException(nameof(slideIndex), $"Slide index out of range: {slideIndex}");
                dynamic slide = slides[slideIndex];

                dynamic shape = ResolveShape(slide, ShapeAddress.Parse(shapeName));
                if (shape == null)
                {
                    // At most 64 names go into the message, which keeps it short on crowded
                    // slides.
                    IList<PptShapeInfo> availableShapes = EnumerateSlideShapes(slide, maxItems: 64);
                    string availableText = string.Join(", ", availableShapes.Select(s => $"\"{s.Name}\""));
                    throw new InvalidOperationException($"Shape not found on slide {slideIndex}: '{shapeName}'. Available: [{availableText}]");
                }

                // The text figures (FullText, BoundHeight, BoxHeight, FontSize, table cells) come from GetSlideShapeInfo.
                return GetSlideShapeInfo(presentationPath, slideIndex, shapeName)!;
                }
                finally
                {
                    if (opened) presentation.Close();
                }
            }, nameof(GetShapeInfo));
        }

        /// <summary>Names of the slide's shapes (groups flattened), at most maxItems, for error messages.</summary>
        private static IList<PptShapeInfo> EnumerateSlideShapes(dynamic slide, int maxItems)
        {
            var shapes = new List<PptShapeInfo>();
            foreach (dynamic shape in FlattenShapes(slide.Shapes))
            {
                // The check comes before Add, so the list never exceeds maxItems, and a maxItems
                // of 0 yields an empty list.
                if (shapes.Count >= maxItems) break;
                shapes.Add(new PptShapeInfo((string)shape.Name));
            }
            return shapes;
        }

        private sealed record PptShapeInfo(string Name);
    }
}
