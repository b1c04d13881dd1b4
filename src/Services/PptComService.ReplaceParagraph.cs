/*
 * Replaces the text of one paragraph in a PowerPoint text range through late-bound COM while
 * keeping its bullet, indent and font, and can colour the new text red. When it does, the colour
 * read before the edit is added to the caller's snapshot list.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using ValdeVo.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;


namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
        private static void ReplaceParagraph(
            dynamic tr, ParagraphEdit edit, bool markRed, List<ParagraphColorSnapshot> snapshots)
        {
            dynamic para  = tr.Paragraphs(edit.ParagraphIndex, 1);
            string oldText = ((string)para.Text).TrimEnd('\r');
            // Unchanged text with no marking needs no work, so the color is not even read.
            if (oldText == edit.NewText && !markRed) return;

            dynamic snapshot = ReadColor(para, edit.SlideIndex, edit.ShapeName, edit.ParagraphIndex);

            // These are captured before the text assignment so they can be written back
            // afterwards.
            dynamic bulletVisible = para.ParagraphFormat.Bullet.Visible;
            dynamic bulletChar    = para.ParagraphFormat.Bullet.Character;
            dynamic bulletLvl     = para.ParagraphFormat.IndentLevel;
            dynamic fontName      = para.Font.Name;
            dynamic fontSize      = para.Font.Size;

            // Keeps the trailing paragraph mark; dropping it would merge this paragraph with the
            // next one.
            para.Text = ((string)para.Text).EndsWith('\r') ? edit.NewText + "\r" : edit.NewText;

            para.ParagraphFormat.Bullet.Visible = bulletVisible;

            if ((int)bulletVisible == MsoTrue)
            {
                try
                {
                    para.ParagraphFormat.Bullet.Character = bulletChar;
                }
                catch { }
            }

            para.ParagraphFormat.IndentLevel = bulletLvl;
            try { para.Font.Name = fontName; } catch { }
            try { para.Font.Size = fontSize; } catch { }

            if (markRed)
            {
                snapshots.Add(snapshot);
                // The range is fetched again after the edit; 255 is pure red because Office RGB
                // values keep red in the low byte.
                try { tr.Paragraphs(edit.ParagraphIndex, 1).Font.Fill.ForeColor.RGB = 255; } catch { }
            }
        }
    }
}
