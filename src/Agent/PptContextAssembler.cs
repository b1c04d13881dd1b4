/*
 * Builds one plain-text block for the model from the session and its analysis: a header, then one
 * line per shape with slide, name, role, line count, overflow flag and a text preview.
 * Selected-slide shapes come first, and caps on shape count, per-shape text and total size keep
 * the block bounded.
 */
using ValdeVo.Application;
using ValdeVo.Models;

namespace ValdeVo.Agent;

/// <summary>모델에 넘길 문서 문맥을 조립한다. 긴 Shape 텍스트는 미리보기로 제한하고 Shape 목록도 제한한다.</summary>
public static class PptContextAssembler
{
    private const int MaxShapes = 120;
    private const int MaxTextPerShape = 800;
    private const int MaxContextCharacters = 40_000;

    public static string Assemble(DocumentSession session, PresentationAnalysis analysis)
    {
        var text = new System.Text.StringBuilder();
        text.AppendLine($"파일명: {session.Presentation?.Name}");
        // Entries flagged IsAll are excluded, so the count covers real slides only.
        text.AppendLine($"슬라이드 수: {analysis.Slides.Count(item => !item.IsAll)}");
        if (session.SelectedSlideIndex is not null)
            text.AppendLine($"선택 슬라이드: {session.SelectedSlideIndex}");
        text.AppendLine("Shape 구조:");

        // Selected-slide shapes sort to the front so the 120-shape cap keeps them; with no
        // selection every key is 1 and order falls back to slide index.
        var shapes = analysis.Shapes
            .OrderBy(shape => shape.SlideIndex == session.SelectedSlideIndex ? 0 : 1)
            .ThenBy(shape => shape.SlideIndex)
            .Take(MaxShapes);
        foreach (var shape in shapes)
        {
            var preview = shape.FullText.Replace('\u000B', '\n');
            if (preview.Length > MaxTextPerShape) preview = preview[..MaxTextPerShape] + "…";
            text.Append("- slide=")
                .Append(shape.SlideIndex)
                .Append("; shape=")
                .Append(shape.ShapeName)
                .Append("; role=")
                .Append(shape.Role)
                .Append("; lines=")
                .Append(shape.LineCount)
                .Append("; overflow=")
                .Append(shape.IsOverflow)
                .Append("; text=")
                .AppendLine(preview
                    .Replace("\r", "\\r")
                    .Replace("\n", "\\n"));
            // The check runs after appending, so the last line can push past 40,000; the trim
            // below cuts it back.
            if (text.Length >= MaxContextCharacters) break;
        }

        if (analysis.Shapes.Count > MaxShapes || text.Length >= MaxContextCharacters)
        {
            // 생략 안내는 한도 안에 남긴다
            const string notice = "(문맥 크기 제한으로 일부 Shape 생략)";
            // Cuts the text, possibly mid-line, so that the notice plus its newline end exactly at
            // 40,000; shorter text is left whole.
            text.Length = Math.Min(text.Length, MaxContextCharacters - notice.Length - Environment.NewLine.Length);
            text.AppendLine(notice);
        }
        return text.ToString();
    }
}
