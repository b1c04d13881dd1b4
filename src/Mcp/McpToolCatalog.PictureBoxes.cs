/*
 * Turns tool arguments into pictures placed on a slide. Image files are laid out into the cells of
 * a box and wrapped as PictureRequest values carrying per-picture crop, name, credit, focus and
 * zoom, then handed to _ppt.PlacePictures inside WriteAsync. AddPicturesInBox adds pictures to a
 * box and can remove one shape; ReplacePicture overwrites one shape in place; ReplacePicturesInBox
 * clears the pictures and placeholder text boxes whose centres fall inside the box. Pictures the
 * user edited after placement are found through UserChanges and block replacement unless force is
 * given, or are skipped on request. ParsePlan reads a text plan of slide|box|paths lines into
 * PlanLine records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ValdeVo.Agent.Tools;
using ValdeVo.Models;
using ValdeVo.Services;

namespace ValdeVo.Mcp;

public sealed partial class McpToolCatalog
{
    /// <summary>
    /// Writes one line per placed picture, then adds a warning that lists the addresses of pictures
    /// whose effective DPI from PictureFitter is above 0 and below 150. Pictures without a
    /// PixelWidth are never flagged.
    /// </summary>
    private static string DescribeAll(IReadOnlyList<PlacedPicture> placed)
    {
        string text = string.Join("\n", placed.Select(Describe));
        // 해상도는 잘리고 남은 모습 기준으로 헤아립니다.
        List<PlacedPicture> thin = placed.Where(p => p.PixelWidth is { } w
            && PictureFitter.EffectiveDpi(w, p.Width, p.Crop) is var d && d > 0 && d < 150).ToList();
        // When no picture is low resolution, the description is returned with no warning line.
        if (thin.Count == 0) return text;
        return text + $"\n주의: 해상도가 낮은 그림 {thin.Count}장({string.Join(", ", thin.Select(p => p.Address))}) — 더 큰 원본을 쓰거나 덜 자르거나 칸을 줄이세요.";
    }

    /// <summary>
    /// 사용자가 바꾼 모습을 이름으로 돌려줍니다 — 자리·크기와 잘린 모습을 헤아립니다.
    /// </summary>
    public static string? UserChanges(ShapeEntry e) =>
        e.Picture?.Placed?.Differences(new BoxF(e.Left, e.Top, e.Width, e.Height), e.Picture.Crop);

    /// <summary>
    /// Returns the width-to-height ratio of the part of the image left visible after cropping. For
    /// example, a 4000×3000 image with Left and Right crops of 0.1 gives 4000·0.8 / 3000 ≈ 1.067.
    /// The size is read from the file header first, and System.Drawing is used only when that read
    /// returns null.
    /// </summary>
    private static float ImageAspect(string file, CropFractions? crop)
    {
        (int, int)? size;
        // The header stream is closed before the fallback opens the same file again.
        using (FileStream stream = File.OpenRead(file))
        {
            size = PptxPictureReader.ReadImageSize(stream);
        }
        if (size is null)
        {
            try
            {
                using System.Drawing.Image image = System.Drawing.Image.FromFile(file);
                size = (image.Width, image.Height);
            }
            catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException)
            {
                throw new AgentToolException("그림 크기를 읽지 못했습니다: " + file);
            }
        }
        CropFractions c = crop ?? CropFractions.None;
        return size.Value.Item1 * (1f - c.Left - c.Right) / (size.Value.Item2 * (1f - c.Top - c.Bottom));
    }

    /// <summary>
    /// The value is trimmed and compared without regard to case. A missing or blank z yields the
    /// fallback, which is None unless the caller passes another value.
    /// </summary>
    private static PictureZ ParseZ(JsonElement args, PictureZ fallback = PictureZ.None) =>
        ToolArgs.OptionalString(args, "z")?.Trim().ToLowerInvariant() switch
        {
            null or "" => fallback,
            "front" => PictureZ.Front,
            "back" => PictureZ.Back,
            _ => throw new AgentToolException("z는 front·back 중 하나입니다."),
        };

    /// <summary>
    /// When rows or columns is given, the missing one is found by ceiling division. For example, 5
    /// pictures with columns=2 give r=(5+1)/2=3, and c stays 2. Otherwise the box is split in a
    /// single run. ArgumentException from PictureFitter is rethrown as a tool error with the same
    /// message.
    /// </summary>
    private static (IReadOnlyList<BoxF> Cells, string Layout) LayoutBox(BoxF box, int count, float gap,
        int? rows, int? columns, bool? horizontal)
    {
        try
        {
            if (rows is not null || columns is not null)
            {
                // Math.Max only prevents division by zero; a zero or negative value still fails
                // the check below.
                int r = rows ?? (count + columns!.Value - 1) / Math.Max(1, columns.Value);
                int c = columns ?? (count + r - 1) / Math.Max(1, r);
                if (r < 1 || c < 1) throw new AgentToolException("rows·columns는 1 이상입니다.");
                // Spare cells are allowed, but too few are rejected: 7 pictures in a 2×3 grid (6
                // cells) throw.
                if (count > r * c)
                    throw new AgentToolException($"그림 {count}장이 {r}×{c} 격자({r * c}칸)에 다 들어가지 않습니다.");
                return (PictureFitter.Grid(box, r, c, gap), $"{r}×{c} 격자로");
            }
            return (PictureFitter.Split(box, count, gap, horizontal), "나란히");
        }
        catch (ArgumentException ex)
        {
            throw new AgentToolException(ex.Message);
        }
    }

    /// <summary>
    /// Builds one request per file, and file i takes cells[i], so it relies on LayoutBox returning
    /// at least one cell per file. The gap defaults to 3pt. The names and sources arrays must match
    /// the cell count exactly, while focuses and zooms may be shorter, and any missing entry counts
    /// as null.
    /// </summary>
    private static (List<PictureRequest> Requests, string Layout, PictureFit Fit, float Gap) BoxRequests(
        JsonElement args, IReadOnlyList<string> files, BoxF box)
    {
        float gap = ToolArgs.OptionalFloat(args, "gap") ?? 3f;
        // A null direction means auto and is passed as such to PictureFitter.Split.
        bool? horizontal = ToolArgs.OptionalString(args, "direction")?.Trim().ToLowerInvariant() switch
        {
            null or "" or "auto" => null,
            "horizontal" => true,
            "vertical" => false,
            _ => throw new AgentToolException("direction은 auto·horizontal·vertical 중 하나입니다."),
        };
        var (cells, layout) = LayoutBox(box, files.Count, gap,
            ToolArgs.OptionalInt(args, "rows"), ToolArgs.OptionalInt(args, "columns"), horizontal);
        PictureFit fit = ParseFit(ToolArgs.OptionalString(args, "fit"));
        var crops = ParseCropArrays(args, files.Count);
        IReadOnlyList<string?> names = PerPicture("names");
        IReadOnlyList<string?> sources = PerPicture("sources");
        var (source, license) = ParseCredit(args);
        // A null entry means no focus for that picture; every other entry goes through
        // ParseFocusValue.
        List<FocusPoint?> focuses = args.TryGetProperty("focuses", out var fo) && fo.ValueKind == JsonValueKind.Array
            ? fo.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Null ? (FocusPoint?)null : ParseFocusValue(e)).ToList()
            : new List<FocusPoint?>();
        float? zoomAll = ParseZoom(args);
        // A non-number entry, including null, becomes null and then falls back to the shared zoom.
        // A single entry therefore cannot clear a global zoom.
        List<float?> zooms = args.TryGetProperty("zooms", out var zo) && zo.ValueKind == JsonValueKind.Array
            ? zo.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Number ? (float?)CheckZoom(e.GetSingle()) : null).ToList()
            : new List<float?>();
        List<PictureRequest> requests = files.Select((file, i) => WithFocus(
            new PictureRequest(file, cells[i].Left, cells[i].Top, cells[i].Width, cells[i].Height, fit, crops[i], names[i])
            { Credit = sources[i] ?? source, License = license },
            focuses.ElementAtOrDefault(i), zooms.ElementAtOrDefault(i) ?? zoomAll)).ToList();
        return (requests, layout, fit, gap);

        // A missing or non-array key gives an all-null list sized to the cells. Non-string entries
        // become null, and a length different from cells.Count throws.
        IReadOnlyList<string?> PerPicture(string key)
        {
            if (!args.TryGetProperty(key, out JsonElement el) || el.ValueKind != JsonValueKind.Array)
                return new string?[cells.Count];
            List<string?> list = el.EnumerateArray()
                .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : null).ToList();
            if (list.Count != cells.Count)
                throw new AgentToolException($"{key}는 그림 수({cells.Count})와 같아야 합니다.");
            return list;
        }
    }

    /// <summary>
    /// The box is resolved before any writing begins. The address is set when the box came from a
    /// shape, and is null otherwise.
    /// </summary>
    private async Task<McpToolResult> AddPicturesInBox(JsonElement args, CancellationToken ct)
    {
        string path = ResolveFile(args);
        int slide = ToolArgs.Int(args, "slide");
        List<string> files = ToolArgs.StringArray(args, "paths").Select(ImagePath).ToList();
        if (files.Count == 0) throw new AgentToolException("paths에 그림이 한 장 이상 있어야 합니다.");
        if (!args.TryGetProperty("box", out JsonElement boxArg)) throw new AgentToolException("인자 'box'가 필요합니다.");
        var (box, address) = await ResolveBoxAsync(path, slide, boxArg, ct);
        string? remove = null;
        // A string that is not "true" or "false" is looked up as a shape to delete. A boolean true
        // deletes the shape the box came from. False or absence deletes nothing.
        if (args.TryGetProperty("replace_placeholder", out JsonElement placeholder))
        {
            string? text = placeholder.ValueKind == JsonValueKind.String ? placeholder.GetString()!.Trim() : null;
            // bool.TryParse accepts "true" and "false" in any case, so those strings take the
            // boolean branch rather than a shape lookup.
            if (!string.IsNullOrEmpty(text) && !bool.TryParse(text, out _))
            {
                ShapeEntry entry = await FindShapeAsync(path, slide, text, ct);
                remove = entry.Address;
            }
            else if (ToolArgs.OptionalBool(args, "replace_placeholder") == true)
            {
                // When box was given as coordinates there is no shape to delete, so true is
                // rejected.
                remove = address ?? throw new AgentToolException(
                    "replace_placeholder=true는 box가 도형 주소일 때만 씁니다. 지울 도형 주소를 replace_placeholder에 직접 주세요.");
            }
        }
        var (requests, layout, fit, gap) = BoxRequests(args, files, box);
        // Placement runs on the thread pool inside WriteAsync; the token passed to Task.Run only
        // stops the work if it is cancelled before the work starts.
        return await WriteAsync(path, async () =>
        {
            IReadOnlyList<PlacedPicture> placed = await Task.Run(
                () => _ppt.PlacePictures(path, slide, requests, remove), ct);
            return McpToolResult.Ok($"{slide}쪽에 {placed.Count}장을 넣었습니다({layout}, {FitName(fit)}, 간격 {gap:0.##}pt)."
                + "\n" + DescribeAll(placed));
        });
    }

    /// <summary>
    /// The new picture takes the old shape's exact position and size. The old address and true are
    /// passed so that the shape is replaced in place.
    /// </summary>
    private async Task<McpToolResult> ReplacePicture(JsonElement args, CancellationToken ct)
    {
        string path = ResolveFile(args);
        int slide = ToolArgs.Int(args, "slide");
        string shape = ToolArgs.String(args, "shape");
        string file = ImagePath(ToolArgs.OptionalString(args, "path"));
        ShapeEntry entry = await FindShapeAsync(path, slide, shape, ct);
        // The result is null when the shape is not a picture, has no placement record, or is
        // unchanged since placement.
        string? changes = UserChanges(entry);
        if (changes is not null && ToolArgs.OptionalBool(args, "force") != true)
            throw new AgentToolException($"{slide}쪽 「{entry.Address}」는 MelnotorPPT가 넣은 뒤 사용자가 {changes}를 바꾼 그림입니다. "
                + "사용자에게 확인받고 덮어쓰려면 force=true로 다시 부르세요.");
        var (source, license) = ParseCredit(args);
        PictureRequest request = WithFocus(
            new PictureRequest(file, entry.Left, entry.Top, entry.Width, entry.Height,
                ParseFit(ToolArgs.OptionalString(args, "fit")), ParseCrop(args, "crop"), ToolArgs.OptionalString(args, "name"))
            { Credit = source, License = license },
            ParseFocus(args), ParseZoom(args));
        return await WriteAsync(path, async () =>
        {
            IReadOnlyList<PlacedPicture> placed = await Task.Run(
                () => _ppt.PlacePictures(path, slide, new List<PictureRequest> { request }, entry.Address, true), ct);
            return McpToolResult.Ok($"{slide}쪽 「{entry.Address}」를 바꿨습니다.\n" + DescribeAll(placed));
        });
    }

    /// <summary>
    /// Tests the shape's centre against the box with inclusive edges. For example, a shape at 0,0
    /// sized 100×50 has its centre at (50,25).
    /// </summary>
    private static bool CenterIn(ShapeEntry e, BoxF box)
    {
        float x = e.Left + e.Width / 2f;
        float y = e.Top + e.Height / 2f;
        return x >= box.Left && x <= box.Left + box.Width && y >= box.Top && y <= box.Top + box.Height;
    }

    /// <summary>
    /// Matches non-picture shapes that have text whose trimmed preview starts with "[그림", using an
    /// ordinal comparison.
    /// </summary>
    private static bool IsPlaceholderText(ShapeEntry e) =>
        e.Picture is null && e.HasText && e.TextPreview.Trim().StartsWith("[그림", StringComparison.Ordinal);

    /// <summary>
    /// Collects the pictures, and optionally the placeholder text boxes, centred in the box,
    /// leaving out the shape that defines the box. The first old picture, or else the first
    /// placeholder, becomes the anchor whose address PlacePictures receives. The other old shapes
    /// are passed as extra removals.
    /// </summary>
    private async Task<(BoxOutcome Outcome, string Summary, IReadOnlyList<PlacedPicture> Placed)> ReplaceInBoxAsync(
        string path, int slide, BoxF box, string? boxAddress, List<PictureRequest> requests,
        bool force, bool skipUserModified, bool removePlaceholders, CancellationToken ct)
    {
        IReadOnlyList<ShapeEntry> shapes = await Task.Run(() => _ppt.ListShapes(path, slide), ct);
        List<ShapeEntry> old = shapes.Where(e => e.Address != boxAddress && CenterIn(e, box)
            && (e.Picture is not null || removePlaceholders && IsPlaceholderText(e))).ToList();
        List<ShapeEntry> changed = old.Where(e => UserChanges(e) is not null).ToList();
        // force overrides both the skip and the error. A skip returns before anything is written,
        // with an empty placed list.
        if (changed.Count > 0 && !force)
        {
            string list = string.Join(", ", changed.Select(e => $"「{e.Address}」({UserChanges(e)})"));
            if (skipUserModified)
                return (BoxOutcome.Skipped, "사용자가 바꾼 그림이 있어 건너뜀: " + list, Array.Empty<PlacedPicture>());
            throw new AgentToolException($"{slide}쪽 칸에 사용자가 바꾼 그림이 있습니다: {list}. 건너뛰려면 skip_user_modified=true, "
                + "사용자에게 확인받고 덮어쓰려면 force=true.");
        }
        // When nothing is found, the anchor is null and the call only adds pictures.
        ShapeEntry? anchor = old.FirstOrDefault(e => e.Picture is not null) ?? old.FirstOrDefault();
        List<string> rest = old.Where(e => e != anchor).Select(e => e.Address).ToList();
        IReadOnlyList<PlacedPicture> placed = await Task.Run(
            () => _ppt.PlacePictures(path, slide, requests, anchor?.Address, false, rest), ct);
        // Text boxes are marked in the summary so they can be told apart from removed pictures.
        string removed = old.Count != 0
            ? $"지움 {old.Count}개({string.Join(", ", old.Select(e => e.Picture is null ? e.Address + "(글상자)" : e.Address))})"
            : "지운 것 없음";
        return (BoxOutcome.Replaced, $"{removed}, {placed.Count}장 넣음", placed);
    }

    private async Task<McpToolResult> ReplacePicturesInBox(JsonElement args, CancellationToken ct)
    {
        string path = ResolveFile(args);
        int slide = ToolArgs.Int(args, "slide");
        List<string> files = ToolArgs.StringArray(args, "paths").Select(ImagePath).ToList();
        if (files.Count == 0) throw new AgentToolException("paths에 그림이 한 장 이상 있어야 합니다.");
        if (!args.TryGetProperty("box", out JsonElement boxArg)) throw new AgentToolException("인자 'box'가 필요합니다.");
        var (box, address) = await ResolveBoxAsync(path, slide, boxArg, ct);
        var (requests, layout, fit, gap) = BoxRequests(args, files, box);
        bool force = ToolArgs.OptionalBool(args, "force") ?? false;
        bool skip = ToolArgs.OptionalBool(args, "skip_user_modified") ?? false;
        // Placeholder text boxes are cleared unless remove_placeholders is explicitly false.
        bool placeholders = ToolArgs.OptionalBool(args, "remove_placeholders") ?? true;
        return await WriteAsync(path, async () =>
        {
            var (outcome, summary, placed) = await ReplaceInBoxAsync(path, slide, box, address, requests,
                force, skip, placeholders, ct);
            if (outcome == BoxOutcome.Skipped)
                return McpToolResult.Ok($"{slide}쪽 칸을 건너뛰었습니다 — {summary}.");
            return McpToolResult.Ok($"{slide}쪽 칸 {box.Left:0.##},{box.Top:0.##} {box.Width:0.##}×{box.Height:0.##}: {summary} "
                + $"({layout}, {FitName(fit)}, 간격 {gap:0.##}pt).\n" + DescribeAll(placed));
        });
    }

    /// <summary>
    /// Lines have the form slide|box|path;path…. Blank lines and lines starting with '#' are
    /// skipped. The counter advances on every raw line, so error numbers match the lines of the
    /// source.
    /// </summary>
    public static List<PlanLine> ParsePlan(IEnumerable<string> lines, string? baseDir)
    {
        var plan = new List<PlanLine>();
        int no = 0;
        foreach (string raw in lines)
        {
            no++;
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            string[] parts = line.Split('|');
            // There must be exactly three '|' fields, and the slide must be an integer of at least
            // 1.
            if (parts.Length != 3 || !int.TryParse(parts[0].Trim(), out int slide) || slide < 1)
                throw new AgentToolException($"계획 {no}줄 「{line}」: 「쪽|칸|경로;경로…」 형식이 아닙니다.");
            var images = new List<PlanImage>();
            // Each path may carry a suffix that PlanSpec splits into the path, kind and nums
            // groups. A spec that does not match is taken whole as the path.
            foreach (string spec in parts[2].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string file = spec;
                CropFractions? crop = null;
                FocusPoint? focus = null;
                float? zoom = null;
                Match m = PlanSpec.Match(spec);
                if (m.Success)
                {
                    file = m.Groups["path"].Value.Trim();
                    // Numbers are parsed with the invariant culture, so '.' is the decimal mark
                    // and ',' only separates values.
                    float[] nums = m.Groups["nums"].Value
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float n)
                            ? n
                            : throw new AgentToolException($"계획 {no}줄: 숫자가 아닙니다: {v}"))
                        .ToArray();
                    switch (m.Groups["kind"].Value.ToLowerInvariant())
                    {
                        // crop takes the left, top, right and bottom fractions, validated by
                        // CheckCrop.
                        case "crop" when nums.Length == 4:
                            crop = CheckCrop(new CropFractions(nums[0], nums[1], nums[2], nums[3]), "crop");
                            break;
                        // keep gives the rectangle to keep. It must have a positive width and
                        // height before FromKeep turns it into crop fractions.
                        case "keep" when nums.Length == 4:
                            if (nums[2] <= nums[0] || nums[3] <= nums[1])
                                throw new AgentToolException($"계획 {no}줄: keep은 x0,y0,x1,y1(x0<x1, y0<y1)입니다.");
                            crop = CheckCrop(PictureFitter.FromKeep(nums[0], nums[1], nums[2], nums[3]), "keep");
                            break;
                        // focus takes x and y in 0–1, and an optional third number sets the zoom.
                        case "focus" when nums.Length is 2 or 3:
                            if (nums[0] is < 0f or > 1f || nums[1] is < 0f or > 1f)
                                throw new AgentToolException($"계획 {no}줄: focus는 0~1입니다.");
                            focus = new FocusPoint(nums[0], nums[1]);
                            if (nums.Length == 3) zoom = CheckZoom(nums[2]);
                            break;
                        // Any unknown kind, or a known kind with the wrong number of values, ends
                        // here.
                        default:
                            throw new AgentToolException($"계획 {no}줄: @crop=l,t,r,b · @keep=x0,y0,x1,y1 · @focus=x,y[,zoom] 중 하나입니다.");
                    }
                }
                // Quotes are removed after the suffix is split off, so a quoted path keeps any
                // spaces inside it.
                file = file.Trim('"');
                // A relative path is tried under baseDir and then under its parent. The baseDir
                // candidate is used if it exists or if neither does. For example, a.png with
                // baseDir /deck/img becomes /deck/img/a.png, unless only /deck/a.png exists.
                if (!Path.IsPathFullyQualified(file))
                {
                    if (baseDir is null)
                        throw new AgentToolException($"계획 {no}줄: 상대 경로 「{file}」는 base_dir가 있어야 합니다.");
                    string inBase = Path.GetFullPath(Path.Combine(baseDir, file));
                    DirectoryInfo? parent = Directory.GetParent(baseDir);
                    string inParent = parent is not null ? Path.GetFullPath(Path.Combine(parent.FullName, file)) : inBase;
                    file = File.Exists(inBase) || !File.Exists(inParent) ? inBase : inParent;
                }
                images.Add(new PlanImage(file, crop, focus, zoom));
            }
            // A line whose path field holds only separators is rejected.
            if (images.Count == 0) throw new AgentToolException($"계획 {no}줄: 그림 경로가 없습니다.");
            plan.Add(new PlanLine(no, slide, parts[1].Trim(), images));
        }
        return plan;
    }
}
