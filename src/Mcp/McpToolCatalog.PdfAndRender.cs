/*
 * Exports a presentation to PDF, renders slides to PNG images, and parses and formats the
 * arguments the picture tools share. ExportPdf validates the output path, builds a
 * PdfExportRequest and runs the blocking `_ppt.ExportPdf` on a worker thread. It turns timeouts,
 * I/O and COM failures into error results, then writes a text summary. RenderSlide and
 * RenderSlides ask `_ppt` for thumbnail PNG files, read their bytes into image content and delete
 * the files in `finally`. The crop, keep, fit, credit and DPI helpers normalise per-picture
 * arguments into CropFractions and description text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValdeVo.Agent.Tools;
using ValdeVo.Models;
using ValdeVo.Services;

namespace ValdeVo.Mcp;

/// <summary>
/// valdevo의 MCP 도구 목록. PDF 내보내기처럼 쓰기 작업이 아닌 기능은 같은 서비스에 직접 붙이고,
/// 요청·결과 변환은 아래 <c>ExportPdf</c>에서 합니다.
/// </summary>
public sealed partial class McpToolCatalog
{
    /// <summary>
    /// 쪽마다 따로 받는 그림으로 렌더할 수 있는 쪽 수. 이보다 많으면 한 장에 모은 축소판으로 돌려줍니다.
    /// </summary>
    public const int MaxSeparateRenders = 12;

    /// <summary>축소판 한 장에 모을 수 있는 쪽 수.</summary>
    public const int MaxSheetRenders = 60;

    /// <summary>
    /// The output path is fully validated before any PowerPoint work starts. An existing file, a
    /// timeout, an argument or I/O error and a COM failure come back as error results; invalid
    /// arguments are thrown as AgentToolException.
    /// </summary>
    private async Task<McpToolResult> ExportPdf(JsonElement args, CancellationToken ct)
    {
        string path = ResolveFile(args);
        string given = ToolArgs.OptionalString(args, "output_path");
        // A missing or empty output_path falls back to the source path with its extension
        // replaced, so C:\deck\a.pptx becomes C:\deck\a.pdf. A given path has spaces and
        // surrounding quotes trimmed first.
        string output = !string.IsNullOrEmpty(given) ? given.Trim().Trim('"') : Path.ChangeExtension(path, ".pdf");
        if (!Path.IsPathFullyQualified(output))
        {
            throw new AgentToolException("output_path는 절대 경로여야 합니다.");
        }
        if (!string.Equals(Path.GetExtension(output), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new AgentToolException("output_path는 .pdf로 끝나야 합니다.");
        }

        bool overwrite = ToolArgs.OptionalBool(args, "overwrite").GetValueOrDefault();
        // Without overwrite, an existing PDF returns an error result carrying its size and last
        // write time rather than throwing, so the caller can choose overwrite=true or another
        // path.
        if (File.Exists(output) && !overwrite)
        {
            return McpToolResult.Error($"같은 이름의 PDF가 이미 있습니다: {output} ({FormatBytes(new FileInfo(output).Length)}, {File.GetLastWriteTime(output):yyyy-MM-dd HH:mm}). "
                + "덮어쓰려면 overwrite=true, 아니면 다른 output_path를 주세요.");
        }

        // The timeout defaults to 600 seconds and is clamped to 30–3600, so 10 becomes 30 and 5000
        // becomes 3600. The clamped value is also the number quoted in the timeout message.
        int seconds = Math.Clamp(ToolArgs.OptionalInt(args, "timeout_seconds").GetValueOrDefault(600), 30, 3600);
        var request = new PdfExportRequest(path, output, ParseSlideList(args, "slides"),
            ToolArgs.OptionalBool(args, "include_hidden").GetValueOrDefault(), overwrite, TimeSpan.FromSeconds(seconds));

        PdfExportResult result;
        try
        {
            // Task.Run moves the blocking export off the calling thread. The token only stops the
            // delegate if it is cancelled before the delegate starts; a running export is not
            // interrupted.
            result = await Task.Run(() => _ppt.ExportPdf(request), ct);
        }
        catch (PptComTimeoutException)
        {
            // The message says not to call again because the export may still be running, and
            // later valdevo tools wait for it.
            return McpToolResult.Error($"PDF 내보내기가 {seconds}초 안에 끝나지 않았습니다. PowerPoint는 계속 내보내는 중일 수 있고, 끝날 때까지 다른 valdevo 도구는 기다립니다. "
                + $"잠시 뒤 {output}이 생겼는지 확인하세요(다시 부르지 말 것). 더 긴 시간이 필요하면 timeout_seconds를 늘립니다.");
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            return McpToolResult.Error(ex.Message);
        }
        catch (COMException ex)
        {
            // The hint about another program holding the PDF is added only when a file already
            // exists at the output path.
            string hint = File.Exists(output) ? " 같은 이름의 PDF가 다른 프로그램(PDF 뷰어 등)에 열려 있으면 닫고 다시 하세요." : "";
            return McpToolResult.Error("PowerPoint가 PDF를 만들지 못했습니다: " + ex.GetBaseException().Message + hint);
        }

        var text = new StringBuilder();
        text.AppendLine($"PDF를 만들었습니다: {result.OutputPath}");
        text.Append($"- {result.Pages}쪽 (문서 {result.TotalSlides}쪽");
        // The selection is echoed only for a non-empty list. FormatSlideList relies on the sorted,
        // distinct order that ParseSlideList produces.
        if (request.Slides is { Count: > 0 })
        {
            text.Append($", 고른 쪽 {FormatSlideList(request.Slides)}");
        }
        if (result.HiddenSkipped > 0)
        {
            text.Append($", 숨긴 쪽 {result.HiddenSkipped}개 뺌 — 넣으려면 include_hidden=true");
        }
        text.AppendLine(")");
        // SafeLength keeps the summary from failing when the source file can no longer be read; it
        // then shows 0B.
        text.AppendLine($"- PDF 크기 {FormatBytes(result.Bytes)} (원본 PPT {FormatBytes(SafeLength(path))}), 걸린 시간 {result.Elapsed.TotalSeconds:0.0}초");
        if (result.FromOpenDocument)
        {
            string where = result.OpenWindows > 0 ? "PowerPoint 창에 열린 문서" : "PowerPoint에 창 없이 남은 문서";
            text.AppendLine(result.HadUnsavedChanges
                ? "- " + where + "를 그대로 내보냈습니다. 저장 안 된 고침이 있어 PDF에 그 고침이 들어갔습니다(디스크의 PPT 파일과 다를 수 있음)."
                : "- " + where + "를 그대로 내보냈습니다(저장된 상태와 같음).");
        }
        else
        {
            text.AppendLine("- 디스크의 파일을 읽기 전용·창 없이 열어 내보내고 닫았습니다.");
        }
        // When PowerPoint was started for this export, the line reports either that it was quit
        // again or the result's Note. Otherwise Note is printed only when it is non-empty.
        if (result.StartedPowerPoint)
        {
            text.AppendLine(result.QuitPowerPoint ? "- PowerPoint가 꺼져 있어 띄웠다가 끝나고 껐습니다." : "- " + result.Note);
        }
        else if (!string.IsNullOrEmpty(result.Note))
        {
            text.AppendLine($"- {result.Note}");
        }
        return McpToolResult.Ok(text.ToString().TrimEnd());
    }

    /// <summary>
    /// Any exception, such as a missing file or denied access, yields 0 instead of propagating.
    /// </summary>
    private static long SafeLength(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            return 0L;
        }
    }

    /// <summary>
    /// Uses 1024-based units with precision that shrinks at each step. For example, 1800 bytes
    /// prints as "2KB", 5,242,880 as "5.0MB", and anything under 1024 as plain bytes.
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes >= 1024L * 1024 * 1024 ? $"{bytes / (1024d * 1024 * 1024):0.00}GB"
        : bytes >= 1024L * 1024 ? $"{bytes / (1024d * 1024):0.0}MB"
        : bytes >= 1024L ? $"{bytes / 1024d:0}KB"
        : $"{bytes}B";

    /// <summary>
    /// Accepts a JSON array of numbers or strings, a single number, or a string. It returns null
    /// when the argument is absent or null, otherwise the distinct numbers in ascending order, so
    /// ["3-5", 4, 1] gives [1,3,4,5]. Non-integers such as 2.5, or numbers outside Int32, throw.
    /// </summary>
    internal static IReadOnlyList<int> ParseSlideList(JsonElement args, string name)
    {
        if (!args.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        var slides = new List<int>();
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in value.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out int number))
                {
                    slides.Add(number);
                }
                else if (item.ValueKind == JsonValueKind.String)
                {
                    slides.AddRange(ParseSlideText(item.GetString() ?? "", name));
                }
                else
                {
                    throw new AgentToolException("인자 '" + name + "'는 쪽 번호 배열이거나 \"1-5,8\" 같은 글이어야 합니다.");
                }
            }
        }
        else if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int single))
        {
            slides.Add(single);
        }
        else if (value.ValueKind == JsonValueKind.String)
        {
            slides.AddRange(ParseSlideText(value.GetString() ?? "", name));
        }
        else
        {
            throw new AgentToolException("인자 '" + name + "'는 쪽 번호 배열이거나 \"1-5,8\" 같은 글이어야 합니다.");
        }
        // An empty result becomes null, so "" or [] means the same as giving no selection.
        return slides.Count != 0 ? slides.Distinct().OrderBy(i => i).ToList() : null;
    }

    /// <summary>
    /// Text starting with '[' is read as a JSON integer array. Other text is split on commas,
    /// spaces and semicolons, and each part is a number or a range joined by '-' or '~', so "1-3,
    /// 8" gives 1,2,3,8.
    /// </summary>
    private static IEnumerable<int> ParseSlideText(string text, string name)
    {
        text = text.Trim();
        if (text.StartsWith('['))
        {
            try
            {
                // A JSON literal of null deserialises to null and is treated as an empty list.
                return JsonSerializer.Deserialize<int[]>(text) ?? Array.Empty<int>();
            }
            catch (JsonException)
            {
                throw new AgentToolException("인자 '" + name + "'를 읽지 못했습니다: " + text);
            }
        }
        var slides = new List<int>();
        foreach (string part in text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // A leading minus splits into an empty first entry, so "-3" fails parsing and throws.
            // "5-3", "3-" and "1-2-3" are rejected as well.
            string[] range = part.Split(new[] { '-', '~' }, StringSplitOptions.TrimEntries);
            if (range.Length == 1 && int.TryParse(range[0], out int single))
            {
                slides.Add(single);
            }
            else if (range.Length == 2 && int.TryParse(range[0], out int first) && int.TryParse(range[1], out int last) && first <= last)
            {
                // The count is last - first + 1, so "2-4" yields 2,3,4.
                slides.AddRange(Enumerable.Range(first, last - first + 1));
            }
            else
            {
                throw new AgentToolException($"인자 '{name}'의 '{part}'를 읽지 못했습니다. 예: \"1-5,8\"");
            }
        }
        return slides;
    }

    /// <summary>
    /// Collapses runs of consecutive numbers into ranges, so [1,2,3,5,7,8] becomes "1-3,5,7-8".
    /// Only adjacent ascending neighbours merge, which is why the input must be sorted. An empty
    /// list gives "".
    /// </summary>
    private static string FormatSlideList(IReadOnlyList<int> slides)
    {
        var parts = new List<string>();
        int start = 0;
        while (start < slides.Count)
        {
            int end = start;
            while (end + 1 < slides.Count && slides[end + 1] == slides[end] + 1)
            {
                end++;
            }
            parts.Add(start == end ? $"{slides[start]}" : $"{slides[start]}-{slides[end]}");
            start = end + 1;
        }
        return string.Join(",", parts);
    }

    /// <summary>
    /// A null thumbnail path throws. Otherwise the PNG bytes are read into an image item after a
    /// caption, and the temporary file is deleted even if reading fails.
    /// </summary>
    private async Task<McpToolResult> RenderSlide(JsonElement args, CancellationToken ct)
    {
        string path = ResolveFile(args);
        int slide = ToolArgs.Int(args, "slide");
        string png = await _ppt.GetSlideThumbnailAsync(path, slide)
            ?? throw new AgentToolException($"{slide}쪽을 렌더하지 못했습니다.");
        try
        {
            McpContent caption = McpContent.FromText($"{Path.GetFileName(path)} {slide}쪽");
            byte[] bytes = await File.ReadAllBytesAsync(png, ct);
            return new McpToolResult([caption, McpContent.FromImage(bytes)], false);
        }
        finally
        {
            try
            {
                // A failed delete is ignored so that cleanup never hides the result or the
                // original exception.
                File.Delete(png);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Unlike ParseSlideList, non-number array items are dropped silently, and the requested order
    /// is kept with duplicates removed.
    /// </summary>
    private async Task<McpToolResult> RenderSlides(JsonElement args, CancellationToken ct)
    {
        string path = ResolveFile(args);
        List<int> slides;
        if (args.TryGetProperty("slides", out JsonElement list) && list.ValueKind == JsonValueKind.Array)
        {
            slides = list.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.Number)
                .Select(e => e.GetInt32())
                .Distinct()
                .ToList();
        }
        else if (ToolArgs.OptionalInt(args, "from") is int from)
        {
            int to = ToolArgs.OptionalInt(args, "to").GetValueOrDefault(from);
            // Math.Max keeps at least one slide, so from=5 with to=3, or with no to, renders only
            // slide 5.
            slides = Enumerable.Range(from, Math.Max(1, to - from + 1)).ToList();
        }
        else
        {
            throw new AgentToolException("slides(쪽 번호 배열)나 from~to를 주세요.");
        }
        if (slides.Count == 0)
        {
            throw new AgentToolException("렌더할 쪽이 없습니다.");
        }

        // Every requested number is checked against the slide count before any rendering, and all
        // out-of-range numbers are reported together.
        int count = _ppt.ListSlides(path).Count;
        List<int> missing = slides.Where(n => n < 1 || n > count).ToList();
        if (missing.Count > 0)
        {
            throw new AgentToolException($"{Path.GetFileName(path)}는 1~{count}쪽입니다({string.Join(",", missing)}쪽 없음).");
        }

        // sheet defaults to true only above 12 slides. An explicit sheet=false with 13 or more
        // slides throws, and a sheet allows up to 60.
        bool sheet = ToolArgs.OptionalBool(args, "sheet") ?? slides.Count > MaxSeparateRenders;
        if (slides.Count > (sheet ? MaxSheetRenders : MaxSeparateRenders))
        {
            throw new AgentToolException(sheet
                ? $"축소판은 {MaxSheetRenders}쪽까지입니다."
                : $"따로 받는 그림은 {MaxSeparateRenders}쪽까지입니다. sheet=true로 모으세요.");
        }

        var pngs = new List<(int Slide, string Png)>();
        try
        {
            // When the document is not open in a window, the disposable from KeepOpen spans the
            // whole loop and is disposed after it. Otherwise the using statement receives null,
            // which C# accepts and simply does not dispose.
            using (_ppt.IsOpenInWindow(path) ? null : _ppt.KeepOpen(path, true))
            {
                foreach (int slide in slides)
                {
                    // Cancellation is checked between slides. PNGs already rendered are still
                    // removed by the finally block.
                    ct.ThrowIfCancellationRequested();
                    // A failed slide is stored with a null path instead of throwing, so the other
                    // slides still return and the failure is listed in the caption.
                    pngs.Add((slide, await _ppt.GetSlideThumbnailAsync(path, slide)));
                }
            }

            List<int> failed = pngs.Where(p => p.Png == null).Select(p => p.Slide).ToList();
            List<(int Slide, string Png)> shots = pngs.Where(p => p.Png != null).ToList();
            if (shots.Count == 0)
            {
                throw new AgentToolException("렌더하지 못했습니다.");
            }
            string failure = failed.Count > 0 ? " (렌더 실패: " + string.Join(",", failed) + "쪽)" : "";

            if (sheet)
            {
                // columns defaults to 4 and is clamped to 1–8.
                int columns = Math.Clamp(ToolArgs.OptionalInt(args, "columns").GetValueOrDefault(4), 1, 8);
                byte[] image = ContactSheet.Compose(shots.Select(p => (p.Slide, p.Png)).ToList(), columns);
                return new McpToolResult(
                [
                    McpContent.FromText($"{Path.GetFileName(path)} {string.Join(",", shots.Select(p => p.Slide))}쪽 축소판{failure}"),
                    McpContent.FromImage(image),
                ], false);
            }

            var content = new List<McpContent> { McpContent.FromText($"{Path.GetFileName(path)} {shots.Count}쪽{failure}") };
            // Each image is preceded by a text item naming its slide number.
            foreach ((int slide, string png) in shots)
            {
                content.Add(McpContent.FromText($"{slide}쪽"));
                content.Add(McpContent.FromImage(await File.ReadAllBytesAsync(png, ct)));
            }
            return new McpToolResult(content, false);
        }
        finally
        {
            // Deletes every PNG that was produced, including on exceptions, because all image
            // bytes have already been read into memory.
            foreach ((_, string png) in pngs)
            {
                if (png != null)
                {
                    try
                    {
                        File.Delete(png);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// Strips spaces and quotes, requires an absolute path with an extension listed in
    /// ImageExtensions (case-insensitive) and an existing file, and returns the normalised full
    /// path.
    /// </summary>
    private static string ImagePath(string path)
    {
        path = path?.Trim().Trim('"');
        if (string.IsNullOrEmpty(path))
        {
            throw new AgentToolException("그림 파일 경로가 필요합니다.");
        }
        if (!Path.IsPathFullyQualified(path))
        {
            throw new AgentToolException("그림 경로는 절대 경로여야 합니다: " + path);
        }
        string full = Path.GetFullPath(path);
        if (!ImageExtensions.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase))
        {
            throw new AgentToolException("그림 파일이 아닙니다(" + string.Join("·", ImageExtensions) + "): " + full);
        }
        if (!File.Exists(full))
        {
            throw new AgentToolException("그림 파일이 없습니다: " + full);
        }
        return full;
    }

    /// <summary>
    /// A missing, empty or whitespace value means Cover, and matching ignores case, so "Contain" is
    /// accepted.
    /// </summary>
    private static PictureFit ParseFit(string fit) => fit?.Trim().ToLowerInvariant() switch
    {
        null or "" or "cover" => PictureFit.Cover,
        "contain" => PictureFit.Contain,
        "stretch" => PictureFit.Stretch,
        _ => throw new AgentToolException("fit은 cover·contain·stretch 중 하나입니다."),
    };

    /// <summary>
    /// Each side must lie in [0,1), and opposite sides must sum to less than 0.99. For example,
    /// left 0.6 with right 0.4 is rejected as cropping away almost the whole picture.
    /// </summary>
    private static CropFractions CheckCrop(CropFractions c, string what = "crop")
    {
        if (new[] { c.Left, c.Top, c.Right, c.Bottom }.Any(v => v < 0f || v >= 1f))
        {
            throw new AgentToolException(what + " 값은 0~1 비율입니다(원본 기준, 0.1 = 10%).");
        }
        if (c.Left + c.Right >= 0.99f || c.Top + c.Bottom >= 0.99f)
        {
            throw new AgentToolException(what + "이 그림을 거의 다 잘라 냅니다.");
        }
        return c;
    }

    /// <summary>
    /// Sides that are not given default to 0. An absent or JSON null element returns null, meaning
    /// no crop.
    /// </summary>
    private static CropFractions ParseCrop(JsonElement crop)
    {
        float F(string n) => ToolArgs.OptionalFloat(crop, n).GetValueOrDefault();

        if (crop.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        if (crop.ValueKind != JsonValueKind.Object)
        {
            throw new AgentToolException("crop은 {left,top,right,bottom}(0~1) 객체입니다.");
        }
        return CheckCrop(new CropFractions(F("left"), F("top"), F("right"), F("bottom")), "crop");
    }

    /// <summary>
    /// Describes the region to keep, with missing edges defaulting to the full 0–1 span. It is
    /// converted by PictureFitter.FromKeep and then passes the same CheckCrop limits as crop.
    /// </summary>
    private static CropFractions ParseKeep(JsonElement keep)
    {
        float F(string n, float fallback) => ToolArgs.OptionalFloat(keep, n).GetValueOrDefault(fallback);

        if (keep.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        if (keep.ValueKind != JsonValueKind.Object)
        {
            throw new AgentToolException("keep은 남길 영역 {x0,y0,x1,y1}(원본 기준 0~1) 객체입니다.");
        }
        float x0 = F("x0", 0f);
        float y0 = F("y0", 0f);
        float x1 = F("x1", 1f);
        float y1 = F("y1", 1f);
        if (x0 < 0f || y0 < 0f || x1 > 1f || y1 > 1f || x1 <= x0 || y1 <= y0)
        {
            throw new AgentToolException("keep은 0 ≤ x0 < x1 ≤ 1, 0 ≤ y0 < y1 ≤ 1 입니다(남길 영역, 원본 기준).");
        }
        return CheckCrop(PictureFitter.FromKeep(x0, y0, x1, y1), "keep");
    }

    /// <summary>
    /// An explicit JSON null for either argument parses to null, so only two non-null values
    /// trigger the conflict error.
    /// </summary>
    private static CropFractions ParseCropOrKeep(JsonElement args, string cropName = "crop", string keepName = "keep")
    {
        CropFractions crop = args.TryGetProperty(cropName, out JsonElement cropValue) ? ParseCrop(cropValue) : null;
        CropFractions keep = args.TryGetProperty(keepName, out JsonElement keepValue) ? ParseKeep(keepValue) : null;
        if (crop is not null && keep is not null)
        {
            throw new AgentToolException(cropName + "과 " + keepName + "은 둘 중 하나만 줍니다.");
        }
        return crop ?? keep;
    }

    /// <summary>
    /// Only the crop argument name is configurable here; the keep name is fixed to "keep".
    /// </summary>
    private static CropFractions ParseCrop(JsonElement args, string name) => ParseCropOrKeep(args, name, "keep");

    /// <summary>그림마다의 crops·keeps 배열(paths 순서)을 그림마다 자를 영역으로 읽습니다. 없는 칸은 null입니다.</summary>
    private static IReadOnlyList<CropFractions> ParseCropArrays(JsonElement args, int count)
    {
        // Returns a default (Undefined) element when the array is absent, not an array, or shorter
        // than count, which ParseCrop and ParseKeep read as no crop. Entries beyond count are
        // ignored.
        JsonElement Item(string name, int i) =>
            args.TryGetProperty(name, out JsonElement list) && list.ValueKind == JsonValueKind.Array && i < list.GetArrayLength()
                ? list[i] : default;

        var crops = new List<CropFractions>();
        for (int i = 0; i < count; i++)
        {
            CropFractions crop = ParseCrop(Item("crops", i));
            CropFractions keep = ParseKeep(Item("keeps", i));
            if (crop is not null && keep is not null)
            {
                throw new AgentToolException($"{i + 1}번째 그림에 crops와 keeps를 함께 주었습니다. 둘 중 하나만 줍니다.");
            }
            crops.Add(crop ?? keep);
        }
        return crops;
    }

    /// <summary>
    /// Blank or whitespace-only values become null, so they count as not given.
    /// </summary>
    private static (string Source, string License) ParseCredit(JsonElement args)
    {
        string source = ToolArgs.OptionalString(args, "source")?.Trim();
        string license = ToolArgs.OptionalString(args, "license")?.Trim();
        return (string.IsNullOrEmpty(source) ? null : source, string.IsNullOrEmpty(license) ? null : license);
    }

    /// <summary>
    /// Returns an empty string when the pixel width is unknown or the computed DPI is not positive.
    /// A warning is added below 150 dpi.
    /// </summary>
    private static string DpiText(int? pixelWidth, float shapeWidth, CropFractions crop)
    {
        if (pixelWidth is not int pixels)
        {
            return "";
        }
        float dpi = PictureFitter.EffectiveDpi(pixels, shapeWidth, crop);
        if (dpi <= 0f)
        {
            return "";
        }
        return $" | 약 {dpi:0}dpi" + (dpi < 150f ? " ⚠ 해상도 낮음(150dpi 미만, 인쇄·확대하면 흐림)" : "");
    }

    /// <summary>
    /// Position and size use at most two decimals, so 10.00 prints as "10" and 300.50 as "300.5".
    /// The pixel size appears only when both dimensions are known.
    /// </summary>
    private static string Describe(PlacedPicture p)
    {
        string place = $"  {p.Address} | {p.Left:0.##},{p.Top:0.##} {p.Width:0.##}×{p.Height:0.##}";
        string crop = p.Crop.IsNone ? " | 자르지 않음" : $" | 잘림 {p.Crop}";
        string pixels = p.PixelWidth is int width && p.PixelHeight is int height ? $" | 원본 {width}×{height}px" : "";
        return place + crop + pixels + DpiText(p.PixelWidth, p.Width, p.Crop);
    }
}
