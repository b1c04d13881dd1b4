/*
 * Places pictures into slide boxes and edits existing pictures, reporting each outcome as text.
 * AddPicturesFromPlanAsync goes through a plan line by line. For each line it resolves the cell to
 * a box, splits the box among that line's images, then either records a dry-run row or replaces
 * what is in the box. It collects a markdown table, low-resolution warnings and optional slide
 * thumbnails. ApplyCompressedAsync writes compressed image bytes to a per-call temporary folder
 * and re-places each picture at its recorded frame. ApplyCropAsync changes one picture's crop and
 * reports the crop before and after.
 */
using ValdeVo.Agent.Tools;
using ValdeVo.Models;
using System.Linq;
using System.Text.Json;

namespace ValdeVo.Mcp;

public sealed partial class McpToolCatalog
{
    /// <summary>여러 줄짜리 계획으로 칸들에 그림을 넣는다. 작업 하나(한 줄)가 실패해도 나머지는 계속 넣는다.</summary>
    public async Task<McpToolResult> AddPicturesFromPlanAsync(
        string path, int slideCount, List<PlanLine> plan,
        PictureFit fit, bool force, bool dryRun, bool render,
        float gap, IReadOnlyDictionary<string, string> variables, bool skip,
        JsonElement cells, CancellationToken ct)
    {
        // One table row per plan line, in plan order, including lines that ended in an error.
        var rows = new List<string>();
        var lowDpi = new List<string>();
        var changedSlides = new List<int>(); // 그림을 넣어 고친 쪽(쪽 미리보기를 붙인다)
        foreach (var line in plan)
        {
            var cell = $"{line.Slide}쪽 {line.Cell}";
            // Only AgentToolException, InvalidOperationException and IOException become an error
            // row so the loop continues; any other exception ends the whole call.
            try
            {
                // 쪽 번호가 문서 밖이면 칸을 찾지 않고 거부한다
                if (line.Slide > slideCount)
                    throw new AgentToolException($"문서는 {slideCount}쪽까지입니다.");
                {
                    // All image paths of the line are checked before any layout or document
                    // change, so one missing file fails the whole line and places nothing; the
                    // error lists every missing path.
                    var missing = line.Images.Where(i => !File.Exists(i.Path)).Select(i => i.Path).ToList();
                    if (missing.Count > 0) throw new AgentToolException("파일 없음: " + string.Join(", ", missing));
                }

                // 계획의 위치를 한 번 풀고, 칸이 같은 줄에 나눌 그림 수로 칸 안을 채우는 그림 칸 계획을 만든다.
                var target = cells.ValueKind == JsonValueKind.Object && cells.TryGetProperty(line.Cell, out var cv)
                    ? cv : JsonDocument.Parse(JsonSerializer.Serialize(line.Cell)).RootElement;
                // target is the value of cells[line.Cell] when cells is an object holding that
                // key; otherwise the cell name itself is serialized as a JSON string, so
                // ResolveBoxAsync always receives a JsonElement.
                var (box, address) = await ResolveBoxAsync(path, line.Slide, target, ct);
                var (boxes, layout) = LayoutBox(box, line.Images.Count, gap, null, null, null);

                // Image i gets sub-box i, so the order of images in the plan line decides where
                // each one lands; each request is then passed through WithFocus with that image's
                // focus and zoom.
                var requests = line.Images.Select((img, i) => WithFocus(new PictureRequest(ImagePath(img.Path),
                    boxes[i].Left, boxes[i].Top, boxes[i].Width, boxes[i].Height, fit, img.Crop), img.Focus, img.Zoom)).ToList();
                // The dry-run row prints the box rounded to one decimal, e.g. a box at 10,20 sized
                // 300×150 prints "10,20 300×150"; continue skips placement, so the document is
                // untouched.
                if (dryRun) { rows.Add($"| {line.Slide} | {line.Cell} | 할 일 | {line.Images.Count}장 {layout} → 칸 {box.Left:0.#},{box.Top:0.#} {box.Width:0.#}×{box.Height:0.#} |"); continue; }
                var (outcome, msg, placed) = await ReplaceInBoxAsync(path, line.Slide, box, address, requests, force, skip, true, ct: ct);
                // Only replaced boxes count for thumbnails; a slide replaced by several lines is
                // added once per line.
                if (outcome == BoxOutcome.Replaced) changedSlides.Add(line.Slide);
                // A picture is flagged only when its pixel width is known and EffectiveDpi returns
                // a value above 0 and below 150.
                foreach (var p in placed)
                    if (p.PixelWidth is { } px && PictureFitter.EffectiveDpi(px, p.Width, p.Crop) is { } eff and > 0 and < 150)
                        lowDpi.Add($"{cell} {p.Address} 약 {eff:0}dpi");
                // Any outcome other than Replaced is shown as skipped.
                rows.Add($"| {line.Slide} | {line.Cell} | {(outcome == BoxOutcome.Replaced ? "넣음" : "건너뜀")} | {msg} |");
            }
            catch (Exception ex) when (ex is AgentToolException or System.InvalidOperationException or IOException)
            { rows.Add($"| {line.Slide} | {line.Cell} | 오류 | {ex.Message.Replace("|", "/")} |"); }
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{Path.GetFileName(path)} 그림 계획 {plan.Count}줄{(dryRun ? " (dry_run: 문서를 고치지 않음)" : "")}");
        sb.AppendLine("| 쪽 | 칸 | 결과 | 내용 |");
        sb.AppendLine("|---|---|---|---|");
        foreach (var r in rows) sb.AppendLine(r);
        if (lowDpi.Count > 0) sb.AppendLine("해상도 낮음(150dpi 미만): " + string.Join("; ", lowDpi));
        var content = new List<McpContent> { McpContent.FromText(sb.ToString().TrimEnd()) };
        if (render && changedSlides.Count > 0)
        {
            var rp = new List<(int Slide, string File)>();
            try
            {
                // At most MaxSheetRenders changed slides are rendered, in plan order; slides with
                // no thumbnail are left out.
                foreach (var s in changedSlides.Take(MaxSheetRenders))
                    if (await _ppt.GetSlideThumbnailAsync(path, s) is { } f)
                        rp.Add((s, f));
                // The second argument is min(4, count): three thumbnails pass 3, seven pass 4.
                if (rp.Count > 0) content.Add(McpContent.FromImage(ContactSheet.Compose(rp, Math.Min(4, rp.Count))));
            }
            finally
            {
                // Thumbnail files are deleted even if composing fails; delete errors are swallowed
                // so cleanup cannot replace the result.
                foreach (var f in rp.Select(p => p.File)) { try { File.Delete(f); } catch { } }
            }
        }
        return new McpToolResult(content);
    }

    /// <summary>압축한 그림 바이트를 임시 폴더에 적고, 원래 그림과 같은 자리·크기로 하나씩 바꿔 넣는다.
    /// 한 그림이 실패해도 나머지는 계속 바꾼다. 임시 폴더는 끝나면 지운다.</summary>
    private async Task<McpToolResult> ApplyCompressedAsync(string path, List<Compressed> todo, bool deleteCropped,
        System.Text.StringBuilder sb, CancellationToken ct)
    {
        // A GUID-named folder per call keeps separate calls from writing into the same files.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"valdevo-compress-{Guid.NewGuid():N}"));
        var applied = 0;
        var failed = new List<string>();
        try
        {
            foreach (var r in todo)
            {
                var file = Path.Combine(dir.FullName, $"{r.Slide}-{r.Entry.Id}{r.Ext}");
                await File.WriteAllBytesAsync(file, r.Bytes, ct);
                var e = r.Entry;
                // Stretch into the entry's recorded frame keeps position and size; deleteCropped
                // drops the crop, otherwise the old crop is reapplied. The recorded source falls
                // back to r.Source's path.
                var request = new PictureRequest(file, e.Left, e.Top, e.Width, e.Height, PictureFit.Stretch,
                    deleteCropped ? null : e.Picture.Crop)
                {
                    RecordedSource = e.Picture.SourcePath ?? r.Source?.SourcePath,
                    Credit = e.Picture.Credit,
                    License = e.Picture.License
                };
                try
                {
                    // Only InvalidOperationException and COMException are recorded as failures;
                    // any other exception leaves the loop, though the finally still removes the
                    // folder.
                    await Task.Run(() => _ppt.PlacePictures(path, r.Slide, [request], e.Address, true, null), ct);
                    applied++;
                }
                catch (Exception ex) when (ex is System.InvalidOperationException or System.Runtime.InteropServices.COMException)
                {
                    failed.Add($"{r.Slide}쪽 {e.Address}: {ex.Message}");
                }
            }
        }
        finally
        {
            // Recursive delete; an error here is ignored so it cannot hide the outcome.
            try { dir.Delete(true); } catch { }
        }
        sb.AppendLine($"적용: {applied}개를 바꿨습니다(같은 자리·크기·Z순서·이름·테두리). 파일 크기는 저장한 뒤 document_size로 확인하세요.");
        if (failed.Count > 0) sb.AppendLine("실패: " + string.Join("; ", failed));
        return McpToolResult.Ok(sb.ToString().TrimEnd());
    }

    /// <summary>그림의 자르기를 바꾸고, 바꾸기 전·후의 자르기를 알려 준다.</summary>
    private async Task<McpToolResult> ApplyCropAsync(string path, int slide, ShapeEntry entry,
        PictureCropRequest request, CancellationToken ct)
    {
        // The "before" crop comes from entry, so entry must describe the picture as it was before
        // this call.
        var placed = await Task.Run(() => _ppt.SetPictureCrop(path, slide, entry.Address, request), ct);
        return McpToolResult.Ok(
            $"{slide}쪽 「{placed.Address}」의 자르기를 바꿨습니다({(request.KeepFrame ? "도형 자리·크기 그대로" : "도형이 자른 영역을 따라감")}).\n"
            + $"  전: {DescribeCrop(entry.Picture.Crop)}\n  후: {DescribeCrop(placed.Crop)}\n"
            + Describe(placed)
            + "\npicture_preview로 원본 위의 자른 영역을, render_slide로 쪽을 확인하세요.");
    }
}
