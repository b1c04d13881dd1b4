/*
 * Turns picture-tool arguments into validated requests, finds shapes and pictures on a slide, and
 * registers tools with their JSON schemas. Bad input is reported as AgentToolException.
 * SetPictureCrop builds a crop request from the arguments, finds the picture, and only then runs
 * ApplyCropAsync inside WriteAsync. ImagePreviewTool reads the image bytes and finds the pixel
 * size, by reading the header or else by rendering. When a box is given, PictureFitter turns the
 * fit into the visible crop, which is drawn over the PNG preview. Schema and WithFile build the
 * schema objects that Add stores in _tools by name.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValdeVo.Agent.Tools;
using ValdeVo.Models;
using ValdeVo.Services;

namespace ValdeVo.Mcp;

/// <summary>
/// MCP 도구 목록. LLM에 넘기지 않는 도구(finish 따위)와, MCP로는 다른 방식으로 줄 것(렌더 시각 검토)은 뺀다.
///
/// 대상 파일을 비우면 PowerPoint에서 지금 보고 있는 문서.
/// </summary>
public sealed partial class McpToolCatalog
{
    /// <summary>
    /// 대상 파일을 정하는 매개변수 설명. 파일을 받는 도구의 스키마에 넣는다.
    /// </summary>
    private const string FileDescription =
        "대상 PPT. 절대 경로나 PowerPoint에 열린 문서 이름 조각. 비우면 PowerPoint에서 지금 보고 있는 문서";

    /// <summary>
    /// The set uses ordinal comparison, so a name matches only with the exact same spelling and
    /// case.
    /// </summary>
    private static readonly HashSet<string> Excluded = new(StringComparer.Ordinal) { "finish", "fill_cards", "render_slide" };

    private static readonly string[] PresentationExtensions = [".pptx", ".pptm", ".ppt"];

    /// <summary>열리고 이만큼 지나지 않은 문서는 창을 꺼도 '방금 열었다' 대상으로 본다.</summary>
    public static TimeSpan RecentOpenWindow { get; set; } = TimeSpan.FromSeconds(120);

    /// <summary>창을 막 띄운 직후라 PowerPoint에 아직 안 잡혔을 때 잠깐 기다렸다가 다시 찾는 시간.</summary>
    public static TimeSpan RetryAfterOpen { get; set; } = TimeSpan.FromSeconds(10);

    private static readonly string[] ImageExtensions =
        [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".emf", ".wmf", ".svg"];

    /// <summary>
    /// The lazy path group and the \s* before '@' keep trailing spaces out of the path. For
    /// example, "a.png @ crop=0.1,0,0,0" gives path "a.png", kind "crop" and nums "0.1,0,0,0".
    /// IgnoreCase also accepts "CROP" or "Keep".
    /// </summary>
    private static readonly Regex PlanSpec = new(
        @"^(?<path>.*?)\s*@\s*(?<kind>crop|keep|focus)\s*[=:]\s*(?<nums>[-\d.,\s]+)$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// focus가 {x,y}(원본 기준 0~1) 객체인지 검사한다.
    /// </summary>
    private static FocusPoint ParseFocusValue(JsonElement f)
    {
        // Any non-object value, such as an array [0.5,0.5] or a bare number, is rejected before
        // any field is read.
        if (f.ValueKind != JsonValueKind.Object)
            throw new AgentToolException("focus는 {x,y}(원본 기준 0~1) 객체입니다.");
        var x = ToolArgs.OptionalFloat(f, "x") ?? throw new AgentToolException("focus.x가 필요합니다.");
        var y = ToolArgs.OptionalFloat(f, "y") ?? throw new AgentToolException("focus.y가 필요합니다.");
        // Both bounds are inclusive, so 0 and 1 are accepted as edge positions.
        if (x is < 0 or > 1 || y is < 0 or > 1)
            throw new AgentToolException("focus의 x·y는 0~1(원본 기준 비율)입니다.");
        return new(x, y);
    }

    /// <summary>focus가 있고 null이 아닐 때만 {x,y}로 짚는다.</summary>
    private static FocusPoint? ParseFocus(JsonElement args) =>
        args.TryGetProperty("focus", out var f) && f.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? ParseFocusValue(f)
            : null;

    /// <summary>zoom의 범위(1~20)를 짚는다.</summary>
    private static float CheckZoom(float zoom) =>
        zoom is >= 1 and <= 20
            ? zoom
            : throw new AgentToolException("zoom은 1~20입니다(1 = 칸을 겨우 채움, 2 = 두 배 확대).");

    /// <summary>
    /// A missing zoom gives null and skips the range check. A present value goes through CheckZoom,
    /// so 0.5 throws and 20 passes.
    /// </summary>
    private static float? ParseZoom(JsonElement args) =>
        ToolArgs.OptionalFloat(args, "zoom") is { } z ? CheckZoom(z) : null;

    /// <summary>focus·zoom은 fit=cover에서만 뜻이 있으니 다른 fit이면 돌려보낸다.</summary>
    private static PictureRequest WithFocus(PictureRequest r, FocusPoint? focus, float? zoom)
    {
        // With neither value set, the request is returned unchanged whatever its fit, so contain
        // and stretch requests still pass.
        if (focus is null && zoom is null)
            return r;
        if (r.Fit != PictureFit.Cover)
            throw new AgentToolException("focus·zoom은 fit=cover일 때만 씁니다.");
        return r with { Focus = focus, Zoom = zoom };
    }

    /// <summary>border: true면 흰 선 1.5pt, 아니면 {color,width}. color는 #RRGGBB(생략하면 흰색), width는 pt(0 초과 20 이하, 생략하면 1.5).
    /// 빠지거나 null이면 없음.</summary>
    private static PictureBorder? ParseBorder(JsonElement args)
    {
        // A missing key and a JSON null both mean no border. JSON false is neither true nor an
        // object, so it falls through to the object error below.
        if (!args.TryGetProperty("border", out var b)
            || b.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        if (b.ValueKind == JsonValueKind.True)
            return new PictureBorder("#FFFFFF", 1.5f);
        if (b.ValueKind != JsonValueKind.Object)
            throw new AgentToolException("border는 {color,width} 객체입니다.");
        var raw = ToolArgs.OptionalString(b, "color")?.Trim();
        // A value without '#' gets one added, so "ff0000" becomes "#ff0000". A blank or missing
        // color becomes white. The check below then needs exactly six hex digits, so "#fff" fails.
        var color = raw is { Length: > 0 } ? raw.StartsWith('#') ? raw : "#" + raw : "#FFFFFF";
        if (!Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$"))
            throw new AgentToolException("border.color는 #RRGGBB입니다.");
        var width = ToolArgs.OptionalFloat(b, "width") ?? 1.5f;
        // The lower bound is exclusive and the upper one inclusive: 0 is rejected and 20 is
        // accepted.
        if (width <= 0 || width > 20)
            throw new AgentToolException("border.width는 0보다 크고 20pt 이하입니다.");
        return new PictureBorder(color, width);
    }

    /// <summary>
    /// set_picture_crop의 인자를 요청 하나로 모은다. 바꿀 것이 없으면 null.
    /// reset은 crop·focus·zoom과 같이 쓸 수 없다. keep_frame 기본값은 true.
    /// </summary>
    private static PictureCropRequest? ParseCropRequest(JsonElement args)
    {
        var crop = ParseCrop(args, "crop");
        var focus = ParseFocus(args);
        var zoom = ParseZoom(args);
        var reset = ToolArgs.OptionalBool(args, "reset") ?? false;
        var keepFrame = ToolArgs.OptionalBool(args, "keep_frame") ?? true;
        // keep_frame may go with reset. Only crop, focus and zoom conflict with it.
        if (reset && (crop is not null || focus is not null || zoom is not null))
            throw new AgentToolException("reset은 crop·focus·zoom과 같이 쓰지 않습니다.");
        // keep_frame alone does not count as a change, so {keep_frame:false} with nothing else
        // still yields null.
        return !reset && crop is null && focus is null && zoom is null
            ? null
            : new PictureCropRequest(crop, focus, zoom, reset, keepFrame);
    }

    private async Task<ShapeEntry> FindPictureAsync(string path, int slide, string address, CancellationToken ct)
    {
        var entry = await FindShapeAsync(path, slide, address, ct);
        // FindShapeAsync has already matched by address or by name. This step only rejects shapes
        // that carry no picture.
        return entry.Picture is not null ? entry : throw new AgentToolException(
            $"{slide}쪽 「{entry.Address}」는 그림이 아닙니다. list_shapes(type:\"picture\")로 그림 주소를 확인하세요.");
    }

    /// <summary>그림의 자르기를 새 요청대로 바꾼다.</summary>
    private async Task<McpToolResult> SetPictureCrop(JsonElement args, CancellationToken ct)
    {
        var path = ResolveFile(args);
        var slide = ToolArgs.Int(args, "slide");
        // A null request means nothing to change, so the call fails here, before any shape lookup.
        var request = ParseCropRequest(args)
            ?? throw new AgentToolException("crop, focus·zoom, reset 중 하나를 주세요.");
        var entry = await FindPictureAsync(path, slide, ToolArgs.String(args, "shape"), ct);
        // The shape lookup happens outside WriteAsync, so an unknown or non-picture shape throws
        // before the write starts.
        return await WriteAsync(path, () => ApplyCropAsync(path, slide, entry, request, ct));
    }

    private static string DescribeCrop(CropFractions c) =>
        c.IsNone ? "자르지 않음" : $"{c} (남은 영역 {PicturePreview.Range(c)})";

    /// <summary>그림 파일을 읽어 원본 기준 격자와 잘라 낼 영역을 그린 미리 보기를 돌려준다.
    /// 넣을 칸의 width·height가 주어지면 그 칸에 잡힐 자리대로(focus·zoom까지) 보여 준다.</summary>
    private async Task<McpToolResult> ImagePreviewTool(JsonElement args, CancellationToken ct)
    {
        // The path argument is optional and is passed to ImagePath even when it is null.
        var file = ImagePath(ToolArgs.OptionalString(args, "path"));
        var bytes = await File.ReadAllBytesAsync(file, ct);
        var width = ToolArgs.OptionalFloat(args, "width");
        var height = ToolArgs.OptionalFloat(args, "height");
        var crop = ParseCrop(args, "crop");
        var focus = ParseFocus(args);
        var zoom = ParseZoom(args);
        var fit = ParseFit(ToolArgs.OptionalString(args, "fit"));

        (int W, int H) px;
        using (var s = new MemoryStream(bytes))
            px = PptxPictureReader.ReadImageSize(s) ?? (0, 0);
        // The explicit crop is shown unless a box is given, in which case the fitter's crop
        // replaces it.
        var shown = crop;
        string? frame = null;
        if (width is { } w && height is { } h)
        {
            if (w <= 0 || h <= 0)
                throw new AgentToolException("width·height는 0보다 커야 합니다.");
            // 헤더로 크기를 읽지 못한 그림(SVG 따위)은 그려서 크기를 잰다.
            if (px.W <= 0 || px.H <= 0)
            {
                var (_, renderedW, renderedH) = PicturePreview.Render(bytes, null, null);
                px = (renderedW, renderedH);
            }
            // fit 검사·계산은 PictureFitter가 한다.
            var req = WithFocus(new(file, 0, 0, w, h, fit, crop, null), focus, zoom);
            // The fitter's ArgumentException is turned into a tool error so its message reaches
            // the caller.
            try { shown = PictureFitter.Place(req, px.W, px.H).crop; }
            catch (ArgumentException ex) { throw new AgentToolException(ex.Message); }
            // For example, w=400 and h=300 give "칸 400×300pt(가로:세로 1.33)에 cover: 칸 채우고 넘는 쪽 자름".
            frame = $"칸 {w:0.##}×{h:0.##}pt(가로:세로 {w / h:0.##})에 " +
                    $"{FitName(fit)}" + (focus is not null || zoom is not null ? ", focus·zoom" : "");
        }
        else if (focus is not null || zoom is not null)
            throw new AgentToolException("focus·zoom을 미리 보려면 넣을 칸의 width·height를 주세요.");

        // The dashed overlay is drawn only when the crop removes something. A null crop or a no-op
        // crop draws only the grid.
        var (png, imgW, imgH) = PicturePreview.Render(bytes, null, proposed: shown is { IsNone: false } ? shown : null);
        var text = new StringBuilder();
        // The size text uses the rendered dimensions, which can differ from the header-read px.
        text.AppendLine($"{Path.GetFileName(file)} 원본 {imgW}×{imgH}px (가로:세로 {(float)imgW / imgH:0.##})");
        if (shown is not null)
            text.AppendLine((frame is null ? "" : frame + " → ") + "잘라 낼 영역(노란 점선): " + DescribeCrop(shown));
        text.Append("격자: 원본 기준 0.1 간격, 가운데 0.5는 굵은 선. 눈금은 위(x)·왼쪽(y)");
        return new(new McpContent[] { McpContent.FromText(text.ToString()), McpContent.FromImage(png) }, false);
    }

    /// <summary>미리 보기 문구에 쓰는 fit 이름.</summary>
    private static string FitName(PictureFit fit) => fit switch
    {
        PictureFit.Contain => "contain: 비율 유지",
        PictureFit.Stretch => "stretch: 칸에 늘림",
        _ => "cover: 칸 채우고 넘는 쪽 자름",
    };

    private async Task<ShapeEntry> FindShapeAsync(string path, int slide, string address, CancellationToken ct)
    {
        var shapes = await Task.Run(() => _ppt.ListShapes(path, slide), ct);
        // An address match wins over a name match, and among duplicate names the first shape
        // listed is used.
        return shapes.FirstOrDefault(s => s.Address == address)
            ?? shapes.FirstOrDefault(s => s.Name == address)
            ?? throw new AgentToolException($"{slide}쪽에서 도형 '{address}'를 찾지 못했습니다. list_shapes로 주소를 확인하세요.");
    }

    // ---------------------------------------------------------------- 자리

    private async Task<(BoxF box, string? address)> ResolveBoxAsync(
        string path, int slide, JsonElement box, CancellationToken ct)
    {
        // A string box takes the shape's own bounds and also returns its resolved address. An
        // object box returns a null address.
        if (box.ValueKind == JsonValueKind.String)
        {
            var address = box.GetString()!.Trim();
            var entry = await FindShapeAsync(path, slide, address, ct);
            return (new(entry.Left, entry.Top, entry.Width, entry.Height), entry.Address);
        }
        if (box.ValueKind != JsonValueKind.Object)
            throw new AgentToolException("box는 {left,top,width,height} 또는 도형 주소입니다.");
        // Each of the four keys is required. A missing one throws with its own key name, for
        // example "box.top가 필요합니다."
        float N(string n) => ToolArgs.OptionalFloat(box, n)
            ?? throw new AgentToolException("box." + n + "가 필요합니다.");
        var b = new BoxF(N("left"), N("top"), N("width"), N("height"));
        // Only size is checked, so negative left or top values are allowed.
        if (b.Width <= 0 || b.Height <= 0)
            throw new AgentToolException("box의 width·height는 0보다 커야 합니다.");
        return (b, null);
    }

    /// <summary>b의 속성을 모두 a로 옮겨 붙인다.</summary>
    private static JsonObject Merge(JsonObject a, JsonObject b)
    {
        // ToList takes a snapshot first, because removing from b while enumerating it directly
        // would fail. If a name already exists in a, its value is overwritten.
        foreach (var (name, node) in b.ToList())
        {
            b.Remove(name); // 다른 객체에 붙어 있는 노드는 옮길 수 없다
            a[name] = node;
        }
        return a;
    }

    private void Add(string name, string description, JsonObject schema,
        Func<JsonElement, CancellationToken, Task<McpToolResult>> call, params string[] required)
    {
        // A non-empty list replaces any "required" array the schema already has. An empty list
        // leaves it as it is.
        if (required.Length != 0)
            schema["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray());
        // The indexer overwrites, so registering a tool name twice keeps only the later tool.
        _tools[name] = new McpTool(name, description, schema, call);
    }

    /// <summary>(이름, 형식, 설명) 목록으로 object 스키마를 만든다.</summary>
    private static JsonObject Schema(params (string Name, string Type, string Description)[] properties)
    {
        var props = new JsonObject();
        foreach (var (name, type, description) in properties)
            props[name] = new JsonObject { ["type"] = type, ["description"] = description };
        return new JsonObject { ["type"] = "object", ["properties"] = props };
    }

    /// <summary>스키마에 대상 파일(file)과 창 다시 띄우기(show_window) 매개변수를 더한다.</summary>
    private static JsonObject WithFile(JsonObject schema, params string[] required)
    {
        // A missing or non-object "properties" is replaced with a new empty object, so file and
        // show_window always have a place to go.
        if (schema["properties"] is not JsonObject props)
            schema["properties"] = props = new JsonObject();
        props["file"] = new JsonObject { ["type"] = "string", ["description"] = FileDescription };
        props["show_window"] = new JsonObject
        {
            ["type"] = "boolean",
            ["description"] = "대상 문서가 창 없이 PowerPoint 메모리에만 남아 있으면(창을 닫은 뒤) 창을 다시 띄우고 이어서 처리한다",
        };
        // If Add is later given its own required names, that list replaces this one.
        if (required.Length != 0)
            schema["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray());
        return schema;
    }

    public sealed record PlanLine(int LineNo, int Slide, string? Cell, IReadOnlyList<PlanImage> Images);

    public sealed partial record PlanImage(string Path, CropFractions? Crop, FocusPoint? Focus, float? Zoom);
}
