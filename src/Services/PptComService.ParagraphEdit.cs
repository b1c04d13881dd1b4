/*
 * Applies a batch of paragraph replacements, inserts and deletions to a presentation's text shapes
 * through PowerPoint automation on an STA thread. A presentation that is already open is reused;
 * otherwise it is opened and closed again afterwards. Edits are grouped per slide and shape and
 * applied in an index-safe order, then each shape's trailing paragraph marks are trimmed. Per-edit
 * problems are collected as messages instead of aborting the batch, and are returned together with
 * the colour snapshots gathered by the insert and replace helpers.
 */
using ValdeVo.Models;

namespace ValdeVo.Services;

/// <summary>
/// 단락 텍스트 쓰기 — PowerPoint를 COM으로 조종한다.
///
/// 직접 XML을 편집하지 않고 PowerPoint 자신에게 편집을 시킨다. 그래서 서식,
/// 여러 줄 단락, PowerPoint가 돌려주는 단락 수는 PowerPoint가 처리하는 것이 맞다.
/// </summary>
public partial class PptComService
{
    public ParagraphEditResult SetParagraphTexts(
        string presentationPath,
        IReadOnlyList<ParagraphEdit> edits,
        bool markRed)
    {
        return RunOnSta(() =>
        {
            var colorSnapshots = new List<ParagraphColorSnapshot>();
            var failures = new List<string>();

            dynamic app = GetOrCreateInstance();
            dynamic? pres = FindOpenPresentation(app, presentationPath);
            // Only a presentation this call opened itself is closed in the finally block; one the
            // user already has open stays open.
            bool closeAfter = pres == null;

            pres ??= OpenOwned(app, presentationPath, MsoFalse, MsoFalse, MsoFalse);

            try
            {
                CheckUserActivity(pres);

                // Edits to the same slide and shape share one resolved text range and one
                // trailing-mark trim.
                var byTarget = edits.GroupBy(e => (e.SlideIndex, e.ShapeName));
                foreach (var target in byTarget)
                {
                    // Slide indices are 1-based; with 5 slides, index 0 or 6 adds a failure
                    // message and skips the whole group.
                    if (target.Key.SlideIndex < 1 || target.Key.SlideIndex > (int)pres.Slides.Count)
                    {
                        failures.Add($"{target.Key.SlideIndex}쪽 [{target.Key.ShapeName}] — 슬라이드를 찾지 못함");
                        continue;
                    }
                    dynamic? slide = pres.Slides[target.Key.SlideIndex];
                    dynamic? frame = ResolveTextFrame(slide, target.Key.ShapeName);
                    if (frame == null)
                    {
                        failures.Add($"{target.Key.SlideIndex}쪽 [{target.Key.ShapeName}] — 도형을 찾지 못함");
                        continue;
                    }

                    dynamic text = frame.TextRange;

                    // 아래에서 위로 처리해 앞쪽 문단 번호가 어긋나지 않게 한다.
                    var ordered = target.Where(e => e.Kind == ParagraphEditKind.Replace).OrderBy(e => e.ParagraphIndex)
                        .Concat(target.Where(e => e.Kind != ParagraphEditKind.Replace).OrderByDescending(e => e.ParagraphIndex));

                    foreach (var edit in ordered)
                    {
                        // The count is read again for each edit because earlier deletes and
                        // inserts change it.
                        int count = (int)text.Paragraphs.Count;
                        // Index 0 is accepted only for inserts; delete and replace need an
                        // existing paragraph numbered from 1.
                        int minimumParagraph = edit.Kind == ParagraphEditKind.Insert ? 0 : 1;

                        // An empty text range takes the new text directly. A delete on it falls
                        // through to the range check and fails, since any index from 1 up exceeds
                        // a count of 0.
                        if (count == 0 && edit.Kind != ParagraphEditKind.Delete && edit.ParagraphIndex <= 1)
                        {
                            text.Text = edit.NewText;
                            continue;
                        }

                        // With 3 paragraphs, replace 4 or delete 0 is reported, while insert 3
                        // passes.
                        if (edit.ParagraphIndex < minimumParagraph || edit.ParagraphIndex > count)
                        {
                            failures.Add($"{edit.SlideIndex}쪽 [{edit.ShapeName}] " +
                                         $"문단 {edit.ParagraphIndex} — 문단 수({count})와 어긋남");
                            continue;
                        }

                        try
                        {
                            switch (edit.Kind)
                            {
                                case ParagraphEditKind.Delete:
                                    text.Paragraphs(edit.ParagraphIndex, 1).Delete();
                                    break;

                                case ParagraphEditKind.Insert:
                                    InsertParagraphAfter(text, edit, markRed, colorSnapshots);
                                    break;

                                default:
                                    ReplaceParagraph(text, edit, markRed, colorSnapshots);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing edit is recorded and the loop continues with the remaining
                            // edits.
                            failures.Add($"{edit.SlideIndex}쪽 [{edit.ShapeName}] " +
                                         $"문단 {edit.ParagraphIndex} — {ex.Message}");
                        }
                    }
                    // Runs once per shape, after all of that shape's edits.
                    TrimTrailingParagraphMarks(text);
                }

                // Saving happens once, after every shape group, and is reached only if no
                // exception escaped earlier.
                SaveUnlessKept(pres);
            }
            finally
            {
                if (closeAfter)
                    SafeClose(pres);
            }

            return new ParagraphEditResult(colorSnapshots, failures);
        }, "SetParagraphTexts");
    }
}
