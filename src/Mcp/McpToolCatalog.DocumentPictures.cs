/*
 * Implements the picture tools of the MCP catalog over a pptx: applying a picture plan, laying
 * candidate images out on one contact sheet, rendering a cut-out of one slide, reporting where the
 * file's bytes go, shrinking pictures, and gathering picture credits. All of them go through the
 * shared `_ppt` service. The read-only paths return text or image content directly. The changing
 * paths (plan apply without dry run, compression with `confirm`, credits with `write_notes`) run
 * their edit as a callback inside `WriteAsync`. Compression first scans and plans on a background
 * thread and only then writes the chosen results.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using ValdeVo.Agent.Tools;
using ValdeVo.Mcp;
using ValdeVo.Models;
using ValdeVo.Services;

namespace ValdeVo.Mcp;

/// <summary>MCP 도구 카탈로그. 모양·설명·오류는 <see cref="Agent.Tools.PptAgentTools"/>에 있는 것을 그대로 물려받고,
/// PowerPoint 창이 있어야 하는 몇 가지만 여기서 다시 만든다(MCP는 창과 메뉴가 없는 서버 프로세스라서).</summary>
public sealed partial class McpToolCatalog
{
    /// <summary>image_sheet — 한 번에 받는 그림의 상한.</summary>
    public const int MaxSheetImages = 40;

    /// <summary>
    /// Passed to `SetNotesParagraph` as the marker, and the written paragraph text begins with the
    /// same words.
    /// </summary>
    private const string CreditMarker = "그림 출처:";

    /// <summary>
    /// Plan lines come from `plan_path` when it is given, even if `plan` is present too; otherwise
    /// they come from the `plan` array. An inline plan with no `base_dir` passes a null base folder
    /// to `ParsePlan`.
    /// </summary>
    private async Task<McpToolResult> ApplyPicturePlan(JsonElement args, CancellationToken ct)
    {
        var path = ResolveFile(args);
        // Trimming whitespace and then quotes turns a pasted `"C:\p\plan.txt"` into
        // `C:\p\plan.txt`.
        var planPath = ToolArgs.OptionalString(args, "plan_path")?.Trim().Trim('"');
        var baseDir = ToolArgs.OptionalString(args, "base_dir")?.Trim().Trim('"');
        List<string> lines;
        if (!string.IsNullOrEmpty(planPath))
        {
            // A relative path is refused even when it exists relative to the process folder.
            if (!Path.IsPathFullyQualified(planPath) || !File.Exists(planPath))
                throw new AgentToolException("계획 파일이 없습니다: " + planPath);
            lines = File.ReadAllLines(planPath).ToList();
            baseDir ??= Path.GetDirectoryName(Path.GetFullPath(planPath));  // 계획 파일 폴더의 출처 파일 상대 경로
        }
        else if (args.TryGetProperty("plan", out var planEl) && planEl.ValueKind == JsonValueKind.Array)
        {
            lines = ToolArgs.StringArray(args, "plan").ToList();
        }
        else
        {
            throw new AgentToolException("plan_path나 plan(줄 배열)을 주세요.");
        }
        // An empty file and an empty array give the same error as a missing plan.
        if (lines.Count == 0)
            throw new AgentToolException("plan_path나 plan(줄 배열)을 주세요.");

        var plan = ParsePlan(lines, baseDir);
        // Non-number entries in `slides` are ignored. A number that no plan line uses simply
        // matches nothing. `GetInt32` throws on a value such as 2.5. If the filter removes every
        // line, the next check reports it.
        if (args.TryGetProperty("slides", out var slidesEl) && slidesEl.ValueKind == JsonValueKind.Array)
        {
            var keep = slidesEl.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number)
                .Select(e => e.GetInt32()).ToHashSet();
            plan = plan.Where(p => keep.Contains(p.Slide)).ToList();
        }
        if (plan.Count == 0)
            throw new AgentToolException("적용할 줄이 없습니다.");

        // When `cells` is absent or not an object, a default `JsonElement` (kind Undefined) is
        // passed on.
        var cells = args.TryGetProperty("cells", out var cellsEl) && cellsEl.ValueKind == JsonValueKind.Object
            ? cellsEl : default(JsonElement);
        var force = ToolArgs.OptionalBool(args, "force") ?? false;
        // Lines on shapes the user has changed are skipped unless the caller sets this to false.
        var skipUser = ToolArgs.OptionalBool(args, "skip_user_modified") ?? true;
        var dryRun = ToolArgs.OptionalBool(args, "dry_run") ?? false;
        var render = ToolArgs.OptionalBool(args, "render") ?? true;
        var gap = ToolArgs.OptionalFloat(args, "gap") ?? 3f;
        var fit = ParseFit(ToolArgs.OptionalString(args, "fit"));

        // The slide count is read before any edit and handed to the plan runner.
        var slideCount = _ppt.ListSlides(path).Count;

        // A local function, so the same call can run directly or as the `WriteAsync` callback.
        // Each call gets a fresh, empty dictionary.
        Task<McpToolResult> Run() => AddPicturesFromPlanAsync(path, slideCount, plan, fit, force, dryRun, render,
            gap, new Dictionary<string, string>(), skipUser, cells, ct);

        // A dry run bypasses `WriteAsync`, so nothing is written.
        return dryRun ? await Run() : await WriteAsync(path, Run);
    }

    /// <summary>
    /// Accepts 1 to `MaxSheetImages` paths, each resolved through `ImagePath`. Columns default to 4
    /// and are clamped to 1–8. Numbers in labels and in the text list are 1-based and follow the
    /// order of `paths`.
    /// </summary>
    private async Task<McpToolResult> ImageSheet(JsonElement args, CancellationToken ct)
    {
        var files = ToolArgs.StringArray(args, "paths").Select(ImagePath).ToList();
        if (files.Count == 0)
            throw new AgentToolException("paths에 그림이 한 장 이상 있어야 합니다.");
        if (files.Count > MaxSheetImages)
            throw new AgentToolException($"한 번에 {MaxSheetImages}장까지입니다.");
        var columns = Math.Clamp(ToolArgs.OptionalInt(args, "columns") ?? 4, 1, 8);
        var items = new List<(string Label, string Caption, byte[] Bytes)>();
        var lines = new List<string>();
        for (var i = 0; i < files.Count; i++)
        {
            var bytes = await File.ReadAllBytesAsync(files[i], ct);
            (int, int)? size;
            using (var ms = new MemoryStream(bytes))
                size = PptxPictureReader.ReadImageSize(ms);
            if (size == null)
            {
                try
                {
                    using var img = System.Drawing.Image.FromStream(new MemoryStream(bytes));
                    size = (img.Width, img.Height);
                }
                catch (ArgumentException) { }
            }
            // For a 1920×1080 image the caption starts "1920×1080px · 1.78"; for a file of 251,187
            // bytes `Mb` adds "245.3KB".
            var dims = size is { } s ? $"{s.Item1}×{s.Item2}px · {(float)s.Item1 / s.Item2:0.##}" : "크기 모름";
            var caption = dims + " · " + Mb(bytes.Length);
            // The sheet label shows only the file name, while the text line below keeps the full
            // path.
            items.Add(($"{i + 1}. {Path.GetFileName(files[i])}", caption, bytes));
            lines.Add($"{i + 1}. {files[i]} — {caption}");
        }
        // Each image is placed in a 300×225 cell of the composed sheet.
        var sheet = ContactSheet.ComposeImages(items, columns, 300, 225);
        return new McpToolResult([
            McpContent.FromText($"후보 {files.Count}장(번호는 paths 순서)\n" + string.Join("\n", lines)),
            McpContent.FromImage(sheet),
        ], false);
    }

    /// <summary>
    /// The area comes from `box`, or from `shape` when `box` is absent. `ResolveBoxAsync` returns
    /// the box in points and, for a shape, its address for the caption.
    /// </summary>
    private async Task<McpToolResult> RenderRegion(JsonElement args, CancellationToken ct)
    {
        var path = ResolveFile(args);
        var slide = ToolArgs.Int(args, "slide");
        if (!args.TryGetProperty("box", out var boxEl) && !args.TryGetProperty("shape", out boxEl))
            throw new AgentToolException("box({left,top,width,height}) 또는 shape(도형 주소)를 주세요.");
        var (box, address) = await ResolveBoxAsync(path, slide, boxEl, ct);
        var margin = ToolArgs.OptionalFloat(args, "margin") ?? 6f;
        // Without `scale`, the crop aims at about 1200 px wide. A 288 pt box with the default 6 pt
        // margin gives 1200 / 300 = 4 px per pt. The default is clamped to 1–8, so only an
        // explicit value can fail the 0.5–10 check.
        var scale = ToolArgs.OptionalFloat(args, "scale") is { } s
            ? s : Math.Clamp(1200f / (box.Width + 2 * margin), 1f, 8f);
        if (scale < 0.5f || scale > 10f)
            throw new AgentToolException("scale은 0.5~10(pt당 픽셀)입니다.");
        var rendered = await _ppt.RenderSlideAsync(path, slide, scale)
            ?? throw new AgentToolException($"{slide}쪽을 렌더하지 못했습니다.");
        try
        {
            using var img = System.Drawing.Image.FromFile(rendered.PngPath);
            // `k` is taken from the rendered image's actual width divided by the slide width, not
            // from the requested scale, so the crop lines up with the pixels.
            var k = img.Width / rendered.SlideWidth;
            // The box is grown by the margin on every side, converted to pixels, rounded, and then
            // clipped to the image. A box lying mostly off the slide ends up under 2 px and is
            // refused.
            var rect = System.Drawing.Rectangle.Round(new System.Drawing.RectangleF(
                (box.Left - margin) * k, (box.Top - margin) * k,
                (box.Width + 2 * margin) * k, (box.Height + 2 * margin) * k));
            rect.Intersect(new System.Drawing.Rectangle(0, 0, img.Width, img.Height));
            if (rect.Width < 2 || rect.Height < 2)
                throw new AgentToolException("영역이 쪽 밖입니다.");
            using var bmp = new System.Drawing.Bitmap(rect.Width, rect.Height);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.DrawImage(img, new System.Drawing.Rectangle(0, 0, rect.Width, rect.Height),
                    rect, System.Drawing.GraphicsUnit.Pixel);
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            var what = address != null ? $"「{address}」" : $"{box.Left:0.##},{box.Top:0.##} {box.Width:0.##}×{box.Height:0.##}";
            return new McpToolResult([
                McpContent.FromText($"{Path.GetFileName(path)} {slide}쪽 {what} (여백 {margin:0.#}pt, {rect.Width}×{rect.Height}px, pt당 {k:0.##}px)"),
                McpContent.FromImage(ms.ToArray()),
            ], false);
        }
        finally
        {
            // The temporary render is deleted whether cropping succeeded or threw. Delete failures
            // are swallowed so they cannot hide the result.
            try { File.Delete(rendered.PngPath); } catch { }
        }
    }

    /// <summary>
    /// Below 1 MiB the value is shown in KB with one decimal (512,000 → "500KB"); from 1 MiB up it
    /// is shown in MB (1,572,864 → "1.5MB").
    /// </summary>
    private static string Mb(long bytes) => bytes < 1024 * 1024
        ? $"{bytes / 1024.0:0.#}KB" : $"{bytes / 1024.0 / 1024:0.##}MB";

    /// <summary>
    /// Reads the pptx as saved on disk. `top` defaults to 15 and is clamped to 1–100.
    /// </summary>
    private Task<McpToolResult> DocumentSizeTool(JsonElement args, CancellationToken ct)
    {
        var path = ResolveFile(args);
        var top = Math.Clamp(ToolArgs.OptionalInt(args, "top") ?? 15, 1, 100);
        var size = PptxPictureReader.ReadDocumentSize(path)
            ?? throw new AgentToolException("pptx를 읽지 못했습니다(.pptx만, 디스크에 저장된 판).");
        var sb = new StringBuilder();
        sb.AppendLine($"{Path.GetFileName(path)} {Mb(size.FileBytes)} (디스크에 저장된 판 기준 — 창에서 고치고 저장하지 않은 것은 빠진다)");
        // The media share is guarded against a zero-byte file, where it shows 0%.
        sb.AppendLine($"그림 파일 {size.MediaCount}개 {Mb(size.MediaBytes)} "
            + $"({(size.FileBytes > 0 ? size.MediaBytes * 100.0 / size.FileBytes : 0):0}%)");
        // Pictures are grouped by media part first, so a cropped image used on several shapes is
        // counted once (by its first use).
        var cropped = size.Pictures
            .GroupBy(p => p.Media).Select(g => g.First()).Where(p => p.HasCrop).ToList();
        sb.AppendLine($"자른 부분까지 든 그림 {cropped.Count}개 {Mb(cropped.Sum(p => p.Bytes))} — "
            + "compress_pictures(delete_cropped=true)로 잘린 부분을 버리면 준다");
        // Within a slide, media used twice is summed once. Only the ten heaviest slides are
        // listed.
        sb.AppendLine("쪽별 그림 크기: " + string.Join(", ",
            size.Pictures.GroupBy(p => p.Slide)
                .Select(g => new { Slide = g.Key, Bytes = g.GroupBy(p => p.Media).Sum(m => m.First().Bytes) })
                .OrderByDescending(x => x.Bytes)
                .Take(10)
                .Select(x => $"{x.Slide}쪽 {Mb(x.Bytes)}")));
        sb.AppendLine($"큰 그림 {Math.Min(top, size.Pictures.Count)}개:");
        // This list is per picture, not per media part, so shared media can appear more than once.
        // `SharedBy` shows how many places use it.
        foreach (var p in size.Pictures.OrderByDescending(x => x.Bytes).Take(top))
        {
            sb.AppendLine($"  {p.Slide}쪽 「{p.ShapeName}」 @{p.ShapeId} | {Mb(p.Bytes)} | "
                + $"{(p.PixelWidth is { } w && p.PixelHeight is { } h ? $"{w}×{h}px" : "크기 모름")}"
                + (p.HasCrop ? " | 자른 부분 포함" : "")
                + (p.SharedBy > 1 ? $" | {p.SharedBy}곳에서 같이 씀" : "")
                + " | " + Path.GetFileName(p.Media));
        }
        return Task.FromResult(McpToolResult.Ok(sb.ToString().TrimEnd()));
    }

    /// <summary>pptx의 그림을 줄인 바이트와 푼 프레임 크기. 줄일 까닭이 없으면(이미 적당하거나 못 푸는 형식)
    /// 바이트를 들지 않고, 건너뛴 까닭을 남긴다.</summary>
    private static Compressed CompressOne(int slide, ShapeEntry entry, PictureSource src,
        float dpi, bool deleteCropped, int quality)
    {
        var info = src.Info;
        var crop = info.Crop;
        // With `delete_cropped`, a negative crop (picture framed with empty space around it) is
        // skipped. The -0.001 tolerance ignores tiny float noise.
        if (deleteCropped && new[] { crop.Left, crop.Top, crop.Right, crop.Bottom }.Any(v => v < -0.001f))
            return new Compressed(slide, entry, src.Bytes.Length, null, "", "그림 밖 여백이 있어 건너뜀", src);
        using var img = System.Drawing.Image.FromStream(new MemoryStream(src.Bytes));
        // delete_cropped면 잘린 안쪽만이 남는다. PowerPoint가 그림을 그리는 법 그대로 옮긴다.
        var region = deleteCropped && !crop.IsNone
            ? System.Drawing.Rectangle.Round(new System.Drawing.RectangleF(crop.Left * img.Width, crop.Top * img.Height,
                (1 - crop.Left - crop.Right) * img.Width, (1 - crop.Top - crop.Bottom) * img.Height))
            : new System.Drawing.Rectangle(0, 0, img.Width, img.Height);
        // Clips any rounding overhang so `DrawImage` never reads outside the source.
        region.Intersect(new System.Drawing.Rectangle(0, 0, img.Width, img.Height));
        // 풀 때의 기준 크기. 잘린 부분을 버리면 남는 것의 프레임이 바뀐다(비율만은 그대로).
        var baseWidth = deleteCropped ? src.Frame.Width : info.FullWidth;
        var intrinsicPx = baseWidth / 72f * dpi;
        var scale = Math.Min(1f, intrinsicPx / region.Width);  // 슬롯보다 많이 줄이지는 않는다
        var croppedAway = region.Width < img.Width || region.Height < img.Height;
        // With a 1000 px target and a 1000 px region, scale is 1 and the picture is skipped unless
        // part of it is being cut away. A 4000 px region gives scale 0.25.
        if (scale > 0.95f && !croppedAway)
            return new Compressed(slide, entry, src.Bytes.Length, null, "", $"이미 {dpi:0}dpi 안팎", src);
        // Sizes are rounded and kept at least 1 px.
        var w = Math.Max(1, (int)Math.Round(region.Width * scale));
        var h = Math.Max(1, (int)Math.Round(region.Height * scale));
        // Images with alpha are re-encoded as 32-bit PNG to keep transparency. All others become
        // 24-bit JPEG at the requested quality.
        var hasAlpha = System.Drawing.Image.IsAlphaPixelFormat(img.PixelFormat);
        using var resized = new System.Drawing.Bitmap(w, h,
            hasAlpha ? System.Drawing.Imaging.PixelFormat.Format32bppArgb : System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = System.Drawing.Graphics.FromImage(resized))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(img, new System.Drawing.Rectangle(0, 0, w, h), region, System.Drawing.GraphicsUnit.Pixel);
        }
        using var ms = new MemoryStream();
        string outExt;
        if (hasAlpha)
        {
            resized.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            outExt = ".png";
        }
        else
        {
            var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                .First(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var encParams = new System.Drawing.Imaging.EncoderParameters(1);
            encParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                System.Drawing.Imaging.Encoder.Quality, (long)quality);
            resized.Save(ms, codec, encParams);
            outExt = ".jpg";
        }
        var after = ms.ToArray();
        // The result is kept only if it saves at least 10%. For a 1,000,000-byte source it must be
        // under 900,000 bytes.
        if (after.Length >= src.Bytes.Length * 0.9)
            return new Compressed(slide, entry, src.Bytes.Length, null, "", "줄여도 크기가 거의 같음", src);
        return new Compressed(slide, entry, src.Bytes.Length, after, outExt,
            $"{img.Width}×{img.Height} → {w}×{h}px" + (croppedAway ? ", 잘린 부분 버림" : ""), src);
    }

    /// <summary>
    /// `dpi` defaults to 200 (clamped 72–600), JPEG quality to 85 (clamped 50–100), and
    /// `delete_cropped` to true. Without `confirm=true` it only reports the plan. Nothing is
    /// written when no picture qualifies.
    /// </summary>
    private async Task<McpToolResult> CompressPictures(JsonElement args, CancellationToken ct)
    {
        var path = ResolveFile(args);
        var dpi = Math.Clamp(ToolArgs.OptionalFloat(args, "dpi") ?? 200f, 72f, 600f);
        var deleteCropped = ToolArgs.OptionalBool(args, "delete_cropped") ?? true;
        var quality = Math.Clamp(ToolArgs.OptionalInt(args, "jpeg_quality") ?? 85, 50, 100);
        var confirm = ToolArgs.OptionalBool(args, "confirm") ?? false;

        var all = await Task.Run(() =>
        {
            // A document not open in a window is held open for the whole scan and released when
            // the lambda ends. A null `using` value is allowed and does nothing.
            using var keepOpen = _ppt.IsOpenInWindow(path) ? null : _ppt.KeepOpen(path, true);
            var count = _ppt.ListSlides(path).Count;
            // Out-of-range slide numbers are dropped silently; no `slides` means every slide.
            var slides = ParseSlideList(args, "slides")?.Where(n => n >= 1 && n <= count).ToList()
                ?? Enumerable.Range(1, count).ToList();
            var found = new List<Compressed>();
            foreach (var slide in slides)
            {
                foreach (var entry in _ppt.ListShapes(path, slide).Where(e => e.Picture != null))
                {
                    // Cancellation is checked before each picture, so a long scan stops between
                    // pictures.
                    ct.ThrowIfCancellationRequested();
                    var src = _ppt.GetPictureSource(path, slide, entry.Address);
                    // An `ArgumentException` from GDI+ decoding is recorded as a skipped,
                    // undecodable picture instead of failing the whole run.
                    try { found.Add(CompressOne(slide, entry, src, dpi, deleteCropped, quality)); }
                    catch (ArgumentException) { found.Add(new Compressed(slide, entry, src.Bytes.Length, null, "", "못 푸는 형식", src)); }
                }
            }
            return found;
        }, ct);

        // Only entries that carry new bytes are applied. The rest are listed as skipped with their
        // reason.
        var todo = all.Where(c => c.Bytes != null).ToList();
        var sb = new StringBuilder();
        sb.AppendLine($"{Path.GetFileName(path)} 그림 {all.Count}개 중 {todo.Count}개를 줄입니다({dpi:0}dpi, JPEG 품질 {quality}"
            + (deleteCropped ? ", 잘린 부분 버림" : "") + $"): {Mb(todo.Sum(c => c.OldBytes))} → {Mb(todo.Sum(c => (long)c.Bytes.Length))}");
        foreach (var c in todo)
            sb.AppendLine($"  {c.Slide}쪽 「{c.Entry.Address}」 {Mb(c.OldBytes)} → {Mb(c.Bytes.Length)} ({c.Reason})");
        foreach (var c in all.Where(c => c.Bytes == null))
            sb.AppendLine($"  건너뜀: {c.Slide}쪽 「{c.Entry.Address}」 {Mb(c.OldBytes)} — {c.Reason}");
        if (todo.Count == 0)
            return McpToolResult.Ok(sb.ToString().TrimEnd());
        if (!confirm)
            return McpToolResult.Ok(sb.AppendLine("고치지 않았습니다. 사용자에게 확인받은 뒤 confirm=true로 다시 부르면 적용합니다.").ToString().TrimEnd());
        // The report built so far is handed to `ApplyCompressedAsync` for it to continue.
        return await WriteAsync(path, () => ApplyCompressedAsync(path, todo, deleteCropped, sb, ct));
    }

    /// <summary>
    /// Slides are filtered to range, deduplicated and sorted. Slides without pictures get no
    /// section. The Markdown goes back as text, optionally to a file given as an absolute path, and
    /// optionally into the speaker notes.
    /// </summary>
    private async Task<McpToolResult> ExportPictureCredits(JsonElement args, CancellationToken ct)
    {
        var path = ResolveFile(args);
        var count = _ppt.ListSlides(path).Count;
        var slides = args.TryGetProperty("slides", out var slidesEl) && slidesEl.ValueKind == JsonValueKind.Array
            ? slidesEl.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number)
                      .Select(e => e.GetInt32())
                      .Where(n => n >= 1 && n <= count)
                      .Distinct().Order().ToList()
            : Enumerable.Range(1, count).ToList();
        var notes = ToolArgs.OptionalBool(args, "write_notes") ?? false;
        var output = ToolArgs.OptionalString(args, "output_path")?.Trim().Trim('"');
        if (output is { Length: > 0 } && !Path.IsPathFullyQualified(output))
            throw new AgentToolException("output_path는 절대 경로여야 합니다.");

        var md = new StringBuilder("# " + Path.GetFileNameWithoutExtension(path) + " 그림 출처\n");
        var perSlide = new Dictionary<int, List<string>>();
        var missing = 0;   // 출처가 기록되지 않은 그림. 빈칸으로 두지 않고 적어 둔다.
        foreach (var slide in slides)
        {
            var pics = (await Task.Run(() => _ppt.ListShapes(path, slide), ct))
                .Where(e => e.Picture != null).ToList();
            if (pics.Count == 0) continue;
            md.AppendLine($"\n## {slide}쪽");
            var credits = new List<string>();
            foreach (var e in pics)
            {
                var p = e.Picture!;
                var file = p.SourcePath != null ? Path.GetFileName(p.SourcePath) : "";
                if (p.Credit == null) missing++;
                // A licence is appended only when a credit exists, e.g. "A (CC BY)". A picture
                // without a credit shows a placeholder and counts toward `missing`.
                var credit = p.Credit != null ? p.Credit + (p.License != null ? " (" + p.License + ")" : "")
                    : "출처 미기록";
                md.AppendLine($"- {e.Address}: {credit}" + (file.Length > 0 ? " · 파일 " + file : ""));
                // Each distinct credit appears once per slide, and uncredited pictures add
                // nothing, so a slide whose pictures all lack credits gets no notes paragraph.
                if (p.Credit != null && !credits.Contains(credit)) credits.Add(credit);
            }
            perSlide[slide] = credits;
        }
        // Returns before any file or note is written when no chosen slide has a picture.
        if (perSlide.Count == 0)
            return McpToolResult.Ok("그림이 있는 쪽이 없습니다.");
        if (missing > 0)
            md.AppendLine($"\n(출처 미기록 {missing}개 — add_picture 등의 source·license 인자로 넣으면 기록된다)");

        if (output is { Length: > 0 })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // The Markdown is written as UTF-8 without a BOM, after creating the folder if needed.
            await File.WriteAllTextAsync(output, md.ToString(), new UTF8Encoding(false), ct);
        }
        var tail = output is { Length: > 0 } ? "\n(저장: " + output + ")" : "";
        if (!notes)
        {
            return McpToolResult.Ok(md.ToString().TrimEnd() + tail);
        }

        return await WriteAsync(path, async () =>
        {
            var written = 0;
            // Only slides with at least one credit are touched. Credits "A (CC BY)" and "B" become
            // "그림 출처: A (CC BY); B".
            foreach (var (slide, credits) in perSlide.Where(kv => kv.Value.Count > 0))
            {
                await Task.Run(() => _ppt.SetNotesParagraph(path, slide, CreditMarker,
                    "그림 출처: " + string.Join("; ", credits)), ct);
                written++;
            }
            return McpToolResult.Ok(md.ToString().TrimEnd() + tail
                + $"\n발표자 메모 {written}쪽에 「{CreditMarker} …」 문단을 썼습니다(다시 부르면 그 문단을 바꾼다).");
        });
    }
}
