using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using ValdeVo.Models;
using Microsoft.Office.Core;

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
                dynamic font = (count > 0) ? shape.TextFrame2.TextRange.Runs(1, 1).Font : shape.TextFrame2.TextRange.Font;
                string name = "";
                try { name = (string)font.NameFarEast; } catch { }
                if (string.IsNullOrEmpty(name))
                {
                    try { name = (string)font.Name; } catch { }
                }
                float size = 0;
                float spacing = 0;
                bool bold = false;
                string hex = "";
                try { size = (float)Math.Round((float)font.Size, 1); } catch { }
                try { spacing = (float)Math.Round((float)font.Spacing, 1); } catch { }
                try { bold = (int)font.Bold == -1; } catch { }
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
                dynamic app = EnsurePpt();
                dynamic presentations = app.Presentations;
                dynamic presentation = FindOpenPresentation(presentations, presentationPath);
                if (presentation == null)
                {
                    presentation = presentations.Open(presentationPath, ReadOnly: true, Untitled: MsoTriState.msoFalse, WithWindow: MsoTriState.msoFalse);
                }

                dynamic slides = presentation.Slides;
                int count = (int)slides.Count;
                if (slideIndex < 1 || slideIndex > count) throw new ArgumentOutOfRangeException(nameof(slideIndex), $"Slide index out of range: {slideIndex}");
                dynamic slide = slides[slideIndex];

                dynamic shape = FindShapeByName(slide, shapeName);
                if (shape == null)
                {
                    IList<PptShapeInfo> availableShapes = EnumerateSlideShapes(slide, maxItems: 64);
                    string availableText = string.Join(", ", availableShapes.Select(s => $"\"{s.Name}\""));
                    throw new InvalidOperationException($"Shape not found on slide {slideIndex}: '{shapeName}'. Available: [{availableText}]");
                }

                return new PptSlideInfo(
                    (float)shape.Left,
                    (float)shape.Top,
                    (float)shape.Width,
                    (float)shape.Height
                );
            }, nameof(GetShapeInfo));
        }
    }
}
