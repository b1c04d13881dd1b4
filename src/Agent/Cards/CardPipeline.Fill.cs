/*
 * Slide-level edits used by the card pipeline. These trim unused card slots and refit the panel
 * and header, add a legend box, read rendered line breaks, replace paragraph text, sample template
 * wording and report status. Every PowerPoint call runs through Task.Run against the working file,
 * with shape addresses taken from CardLayoutAnalyzer.Addr. FillAsync marks the slide as touched
 * after each write.
 */
using ValdeVo.Agent.Tools;
using ValdeVo.Models;
using ValdeVo.PowerPoint;
using ValdeVo.Services;

namespace ValdeVo.Agent.Cards;

public sealed partial class CardPipeline
{
    /// <summary>
    /// 쓰지 않을 카드 자리(<paramref name="keep"/>번째 뒤)를 지우고, 패널과 머리말 폭을 남은 카드에 맞춘다
    /// </summary>
    private async Task TrimCardsAsync(int slide, SlideCards layout, int keep, CancellationToken ct)
    {
        // A keep of 0 deletes every card slot, but the panel is then left at its width.
        if (keep >= layout.Cards.Count) return;

        // Cards are removed from the last one backwards, each card's member shapes before its
        // container.
        foreach (var card in layout.Cards.Skip(keep).Reverse())
            foreach (var shape in card.Members.Append(card.Container))
                await Task.Run(() => _ctx.Ppt.DeleteShape(_ctx.WorkingPath, slide, CardLayoutAnalyzer.Addr(shape)), ct);

        var panel = layout.Panel;
        // keep > 0 is required because the width is measured from card keep-1.
        if (panel != null && keep > 0)
        {
            // 패널 왼쪽 여백만큼 마지막 남은 카드 오른쪽에도 둔다
            var margin = layout.Cards[0].Container.Left - panel.Left;
            // Example: panel Left 20 and first card Left 30 give a margin of 10. A last kept card
            // with Right 400 gives width 390, so the panel ends at 410, ten points past the card
            // as on the left.
            var width = layout.Cards[keep - 1].Right + margin - panel.Left;
            await Task.Run(() => _ctx.Ppt.SetShapeGeometry(_ctx.WorkingPath, slide,
                CardLayoutAnalyzer.Addr(panel), new ShapeGeometry(null, null, width, null)), ct);

            var header = layout.Header;
            // The header is only narrowed, to end at the new panel edge, when it currently extends
            // past that edge.
            if (header != null && header.Left + header.Width > panel.Left + width)
                await Task.Run(() => _ctx.Ppt.SetShapeGeometry(_ctx.WorkingPath, slide,
                    CardLayoutAnalyzer.Addr(header),
                    new ShapeGeometry(null, null, panel.Left + width - header.Left, null)), ct);
        }

        _ctx.Changes.Add($"{slide}쪽 카드 {layout.Cards.Count - keep}개 삭제, 패널 폭 조정");
    }

    /// <summary>패널 위 왼쪽에 범례 글상자를 넣는다. 패널이 없으면 넣지 않는다.</summary>
    private async Task AddLegendAsync(int slide, SlideCards template, SlideCards layout, string legend, CancellationToken ct)
    {
        // The template's panel position is preferred over the duplicated slide's.
        var panel = template.Panel ?? layout.Panel;
        if (panel == null) return;

        var height = layout.Header?.Height ?? 20f;
        // Without a header, float.MaxValue makes the second term win. Example: panel Top 100 and
        // height 20 give top 79, one point above the panel.
        var top = Math.Min(layout.Header?.Top ?? float.MaxValue, panel.Top - height - 1f);

        var request = new TextShapeRequest(legend, panel.Left, top, 200f, height, "범례",
            TextShapeKind.RoundedRectangle, "#3B3B3B", "", 9f, true, "#FFFFFF", true,
            panel.Left + panel.Width, 8f, TextAlign.Left, null, 0.75f);

        var name = await Task.Run(() => _ctx.Ppt.AddTextShape(_ctx.WorkingPath, slide, request), ct);
        // The added shape's name is recorded with its slide number.
        _ctx.AddedShapes.Add((slide, name));
    }

    /// <summary>도형 글의 화면 줄바꿈을 읽는다.</summary>
    private Task<IReadOnlyList<TextLineInfo>> Lines(int slide, ShapeEntry shape, CancellationToken ct)
    {
        return Task.Run(() => _ctx.Ppt.GetTextLineBreaks(_ctx.WorkingPath, slide, CardLayoutAnalyzer.Addr(shape)), ct);
    }

    /// <summary>
    /// 글상자의 문단을 주어진 글로 바꾼다. 글이 없으면 빈 문단 하나로 채운다.
    /// 상자를 찾지 못하면 <see cref="AgentToolException"/>
    /// </summary>
    private async Task FillAsync(int slide, string address, IReadOnlyList<string> paragraphs, CancellationToken ct)
    {
        var info = await Task.Run(() => _ctx.Ppt.GetShapeInfo(_ctx.WorkingPath, slide, address), ct)
                   ?? throw new AgentToolException($"{slide}쪽에서 텍스트 도형 '{address}'를 찾지 못했습니다.");

        // An empty paragraph list becomes one empty paragraph, so the box is cleared instead of
        // left with its old text.
        var edits = ParagraphFitPlanner.Plan(slide, address, ParagraphFitPlanner.CountParagraphs(info.FullText),
            paragraphs.Count != 0 ? paragraphs : new[] { "" });
        await Task.Run(() => _ctx.Ppt.SetParagraphTexts(_ctx.WorkingPath, edits, false), ct);
        _ctx.Origins.MarkTouched(slide);
    }

    /// <summary>템플릿 카드의 제목과 소제목별 문안을 예시로 읽는다. 읽지 못하면 <c>null</c>.</summary>
    private async Task<CardLayoutSample?> SampleAsync(int slide, CardLayout card, CancellationToken ct)
    {
        async Task<IReadOnlyList<string>> Read(ShapeEntry shape)
        {
            var info = await Task.Run(() => _ctx.Ppt.GetShapeInfo(_ctx.WorkingPath, slide, CardLayoutAnalyzer.Addr(shape)), ct);
            // Paragraphs are split on '\r', soft line breaks ('\v') become spaces, and blank
            // paragraphs are dropped. "A\vB\r\rC\r" gives ["A B", "C"].
            return (info?.FullText ?? "").TrimEnd('\r').Split('\r')
                .Select(t => t.Replace('\v', ' ').Trim())
                .Where(t => t.Length > 0)
                .ToList();
        }

        try
        {
            // A multi-paragraph title is joined into one line with spaces.
            var title = card.Title == null ? "" : string.Join(" ", await Read(card.Title));

            var sections = new List<(string, IReadOnlyList<string>)>();
            foreach (var section in card.Sections)
                sections.Add((section.Label, await Read(section.Body)));

            return new CardLayoutSample(title, sections);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and PptUserInterventionException propagate, while other read failures
            // yield null and the pipeline continues without a sample.
            throw;
        }
        catch (Exception ex) when (ex is not PptUserInterventionException)
        {
            return null;
        }
    }

    private void Status(string message)
    {
        _ctx.Status?.Report(message);
    }
}
