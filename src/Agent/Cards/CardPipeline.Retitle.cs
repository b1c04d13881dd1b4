using ValdeVo.Agent.Tools;
using ValdeVo.Models;
using ValdeVo.PowerPoint;
using ValdeVo.Services;

namespace ValdeVo.Agent.Cards;

public sealed partial class CardPipeline
{
    /// <summary>
    /// 복제한 쪽의 슬라이드 제목을 바꾼다. 서식을 살리려고 달라진 뒷부분만 치환하고,
    /// 치환할 것이 없거나 치환하지 못하면 채우기로 전체를 바꾼다
    /// </summary>
    private async Task RetitleAsync(int slide, SlideCards layout, string title, CancellationToken ct)
    {
        // 머리말(없으면 패널) 위에 있는 글상자 가운데 가장 넓은 것을 제목으로 본다
        var limit = (layout.Header?.Top ?? layout.Panel?.Top ?? 80f) - 5f;

        var titleShape = (await Task.Run(() => _ctx.Ppt.ListShapes(_ctx.WorkingPath, slide), ct))
            .Where(s => s.HasText && s.Top < limit)
            .OrderByDescending(s => s.Width)
            .FirstOrDefault();
        if (titleShape == null) return;
        var address = CardLayoutAnalyzer.Addr(titleShape);

        var current = (await Task.Run(() => _ctx.Ppt.GetShapeInfo(_ctx.WorkingPath, slide, address), ct))
            ?.FullText.TrimEnd('\r') ?? "";
        if (current == title) return;

        // 바뀐 부분만 찾아 구간 치환으로 바꾼다
        var at = 0; while (at < current.Length && at < title.Length && current[at] == title[at]) at++;
        // Steps back one character so find is not empty. Example: "Plan" to "Plan 2" gives find
        // "n" and replace "n 2". An empty current leaves find empty, which leads to a full fill.
        if (at == current.Length) at = System.Math.Max(0, at - 1); // current가 새 제목의 앞부분과 같을 때
        var find = current[at..];
        var replace = title[at..];

        // 바뀐 부분이 앞에도 있으면 그곳까지 바뀌므로 채우기로 바꾼다
        if (find.Length == 0 || current.IndexOf(find, StringComparison.Ordinal) != at ||
            await Task.Run(() => _ctx.Ppt.ReplaceTextInShape(_ctx.WorkingPath, slide, address, find, replace), ct) == 0)
        {
            // 치환할 것이 없거나 앞에도 있거나 치환하지 못했으면 채우기로 전체를 바꾼다
            await FillAsync(slide, address, new[] { title }, ct);
        }

        // Recorded whether the text was replaced in place or fully refilled. It is not recorded
        // when the title was already equal.
        _ctx.Changes.Add($"{slide}쪽 제목 변경");
    }
}
