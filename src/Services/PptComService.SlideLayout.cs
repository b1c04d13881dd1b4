/*
 * Builds a layout snapshot of one PowerPoint slide: its size, plus each shape's bounds, name,
 * rotation and a category of Image, Text, Decoration or Other. Text shapes also get per-line
 * metrics: how much of the usable width each line fills, its alignment, font size, bullet flag and
 * the kind of break ending it. All COM work runs inside the delegate given to RunOnSta. A
 * presentation already open is reused; otherwise one is opened and closed again in the finally
 * block. Many optional property reads fall back to defaults instead of aborting the slide.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    /// <summary>
    /// slideIndex goes straight into pres.Slides[...] with no conversion, so it follows that
    /// collection's own indexing.
    /// </summary>
    public SlideLayout GetSlideLayout(string presentationPath, int slideIndex)
    {
        return RunOnSta(() =>
        {
            var ppt = GetOrCreateInstance();
            dynamic? pres = FindOpenPresentation(ppt, presentationPath);

            // Ownership is recorded before pres is reassigned, so only a presentation opened here
            // is closed afterwards and one already open stays as it was.
            bool weOpened = pres == null;
            if (pres == null)
            {
                pres = OpenOwned(ppt, presentationPath, MsoTrue, MsoFalse, MsoFalse);
            }

            try
            {
                float slideWidth = (float)pres.PageSetup.SlideWidth;
                float slideHeight = (float)pres.PageSetup.SlideHeight;

                var shapeInfos = new List<ShapeLayoutInfo>();
                dynamic slide = pres.Slides[slideIndex];

                foreach (dynamic shape in FlattenShapes(slide.Shapes))
                {
                    // These reads are unguarded, so a shape lacking any of them throws out of the
                    // loop and out of the whole call.
                    float left = (float)shape.Left;
                    float top = (float)shape.Top;
                    float width = (float)shape.Width;
                    float height = (float)shape.Height;
                    string name = (string)shape.Name;
                    int type = (int)shape.Type;

                    ShapeCategory category;
                    IReadOnlyList<TextLineLayout>? lineMetrics = null;
                    float boundHeight = 0f;

                    // Pictures are classified by shape type alone and skip text inspection
                    // entirely.
                    if (type == MsoPicture || type == MsoLinkedPicture)
                    {
                        category = ShapeCategory.Image;
                    }
                    else if ((int)shape.HasTextFrame == MsoTrue)
                    {
                        string textContent = "";
                        try
                        {
                            // A failed text read leaves the empty string, which makes the shape
                            // Decoration rather than Text.
                            textContent = (string)shape.TextFrame2.TextRange.Text;
                        }
                        catch { }

                        // Whitespace-only text counts as empty, so a frame holding only spaces or
                        // line breaks is Decoration.
                        category = string.IsNullOrWhiteSpace(textContent)
                            ? ShapeCategory.Decoration
                            : ShapeCategory.Text;

                        if (category == ShapeCategory.Text)
                        {
                            // If anything in this block throws, the outer catch leaves lineMetrics
                            // null and boundHeight 0 while the shape stays Text.
                            try
                            {
                                dynamic tf = shape.TextFrame2;
                                float ml = 0f;
                                float mr = 0f;
                                try { ml = (float)tf.MarginLeft; } catch { }
                                try { mr = (float)tf.MarginRight; } catch { }

                                // Usable width excludes the side insets, e.g. width 200 with
                                // margins 7.2 each gives 185.6; if the insets leave less than 1,
                                // the full width is used instead.
                                float targetWidth = width - ml - mr;
                                if (targetWidth < 1f) targetWidth = width;

                                // Bullet flags are collected per paragraph first because lines are
                                // walked separately and mapped back to paragraphs by counting
                                // paragraph breaks.
                                int paraCount = (int)tf.TextRange.Paragraphs.Count;
                                var hasBulletParaList = new List<bool>(paraCount);
                                for (int i = 1; i <= paraCount; i++)
                                {
                                    bool hasBullet = false;
                                    try
                                    {
                                        dynamic para = tf.TextRange.Paragraphs(i, 1);
                                        hasBullet = (int)para.ParagraphFormat.Bullet.Type >= 1;
                                    }
                                    catch { }
                                    hasBulletParaList.Add(hasBullet);
                                }

                                int lineCount = (int)tf.TextRange.Lines.Count;
                                var lineList = new List<TextLineLayout>(lineCount);
                                int currentParaIdx = 0;
                                bool firstLine = true;

                                for (int i = 1; i <= lineCount; i++)
                                {
                                    dynamic line = tf.TextRange.Lines(i, 1);

                                    float lineWidth = 0f;
                                    try { lineWidth = (float)line.BoundWidth; } catch { }

                                    int alignment = 1;
                                    try { alignment = (int)line.ParagraphFormat.Alignment; } catch { }

                                    float fontSize = 12f;
                                    try { fontSize = (float)line.Font.Size; } catch { }

                                    float ratio = targetWidth > 0
                                        ? System.Math.Clamp(lineWidth / targetWidth, 0f, 1f)
                                        : 1f;

                                    string lineText = (string)line.Text;
                                    int breakType = 0;
                                    // The last line, and any empty line, keeps breakType 0; others
                                    // get 2 when ending in a carriage return, 3 when ending in a
                                    // vertical tab and 1 for any other ending.
                                    if (i < lineCount && lineText.Length > 0)
                                    {
                                        char lastChar = lineText[lineText.Length - 1];
                                        breakType = lastChar == '\r'
                                            ? 2
                                            : (lastChar == '\v'
                                                ? 3
                                                : 1);
                                    }

                                    // Only the first line of a paragraph carries that paragraph's
                                    // bullet flag; the count check stops a mismatch between line
                                    // and paragraph counts from indexing past the list.
                                    bool hasBullet = firstLine
                                        && currentParaIdx < hasBulletParaList.Count
                                        && hasBulletParaList[currentParaIdx];

                                    lineList.Add(new TextLineLayout(
                                        ratio, alignment, hasBullet, fontSize, breakType));

                                    // A carriage-return break moves on to the next paragraph's
                                    // flag and marks the next line as first; any other break stays
                                    // in the current paragraph.
                                    if (breakType == 2)
                                    {
                                        currentParaIdx++;
                                        firstLine = true;
                                    }
                                    else
                                    {
                                        firstLine = false;
                                    }
                                }

                                lineMetrics = lineList;

                                try
                                {
                                    // Stays 0 when the read fails, as it does for every non-text
                                    // shape.
                                    boundHeight = (float)tf.TextRange.BoundHeight;
                                }
                                catch { }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        category = ShapeCategory.Other;
                    }

                    // Placeholders not already Image are rechecked by fill type, so one whose fill
                    // type is 6 becomes Image even if it holds text.
                    if (category != ShapeCategory.Image && type == MsoPlaceholder)
                    {
                        try
                        {
                            if ((int)shape.Fill.Type == 6)
                                category = ShapeCategory.Image;
                        }
                        catch { }
                    }

                    float rotation = 0f;
                    try
                    {
                        // Rotation stays 0 when it cannot be read.
                        rotation = (float)shape.Rotation;
                    }
                    catch { }

                    shapeInfos.Add(new ShapeLayoutInfo(
                        left, top, width, height, category, name, lineMetrics, boundHeight, rotation));
                }

                return new SlideLayout(slideWidth, slideHeight, shapeInfos);
            }
            finally
            {
                // Runs whether the loop finishes or throws, so a presentation opened here is
                // closed on both paths.
                if (weOpened) SafeClose(pres);
            }
        }, "GetSlideLayout");
    }
}
