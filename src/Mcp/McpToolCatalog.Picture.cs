/*
 * Backs the picture tools. It can preview a crop change without writing anything, or insert a
 * picture either beside another shape or at explicit coordinates. The preview reads the picture
 * through _ppt, computes an optional new crop with PictureFitter.Recrop, and returns text together
 * with a rendered overlay image. AddPicture works out a box, builds one PictureRequest and places
 * it inside WriteAsync. WriteAsync watches a document that is open in a window and warns when that
 * window is read-only. ArgumentException from PictureFitter becomes AgentToolException, so a bad
 * argument is reported as a tool error.
 */
using System.Text;
using System.Text.Json;
using ValdeVo.Agent.Tools;
using ValdeVo.Models;

namespace ValdeVo.Mcp;

public sealed partial class McpToolCatalog
{
    private enum BoxOutcome { Replaced, Skipped }

    /// <remarks>
    /// <c>PictureFitter.Recrop</c>으로 영역만 구해 보이기만 하고 파일에는 쓰지 않는다 — 쓰기는 <c>set_picture_crop</c>에만 있다.
    /// 지금 영역은 빨간 실선으로, 바꿔 볼 영역은 노란 점선으로 그리고, 격자를 얹는다.
    /// </remarks>
    private async Task<McpToolResult> PreviewPictureCrop(JsonElement args, CancellationToken ct)
    {
        string path = ResolveFile(args);
        int slide = ToolArgs.Int(args, "slide");
        PictureCropRequest? request = ParseCropRequest(args);
        ShapeEntry entry = await FindPictureAsync(path, slide, ToolArgs.String(args, "shape"), ct);
        PictureSource s = await Task.Run(() => _ppt.GetPictureSource(path, slide, entry.Address), ct);
        PictureInfo info = s.Info;
        CropFractions? crop = null;
        if (request != null)
        {
            // Only the crop part of Recrop's tuple is kept. With no request, crop stays null and
            // Render draws only the current region.
            try { crop = PictureFitter.Recrop(s.Frame, info.FullWidth, info.FullHeight, info.Crop, request).crop; }
            catch (ArgumentException ex) { throw new AgentToolException(ex.Message); }
        }
        var (bytes, w, h) = PicturePreview.Render(s.Bytes, info.Crop, crop);
        // For a source exported by PowerPoint, the pixel size comes from the shape entry and may
        // be unknown. Otherwise the render's own width and height are reported.
        bool drawn = s.Origin.StartsWith("PowerPoint");
        int? rw = drawn ? entry.Picture?.PixelWidth : w;
        int? rh = drawn ? entry.Picture?.PixelHeight : h;
        // This is the frame's width over its height in points. For example, 400×300pt gives 1.33.
        float aspectX = s.Frame.Width / s.Frame.Height;
        (FocusPoint focus, float zoom) = PicturePreview.AsFocus(info.Crop, info.FullWidth, info.FullHeight, aspectX);
        var sb = new StringBuilder();
        sb.AppendLine($"{Path.GetFileName(path)} {slide}쪽 「{entry.Address}」 원본 전체 — 출처: {s.Origin}{(s.SourcePath != null ? $" ({s.SourcePath})" : "")}");
        sb.AppendLine(rw is { } rwv && rh is { } rhv ? $"원본 {rwv}×{rhv}px" : "원본 픽셀: 모름(저장하지 않은 그림을 PowerPoint에서 뽑았다)");
        sb.AppendLine($"도형 {s.Frame.Left:0.##},{s.Frame.Top:0.##} {s.Frame.Width:0.##}×{s.Frame.Height:0.##}pt (가로:세로 {aspectX:0.##})");
        sb.AppendLine($"지금 자름(빨간 실선, 바깥 어둡게): {DescribeCrop(info.Crop)}");
        sb.AppendLine($"  같은 영역을 focus·zoom으로: focus {{x:{focus.X:0.###}, y:{focus.Y:0.###}}}, zoom {zoom:0.##}");
        if (crop != null) sb.AppendLine($"바꿔 볼 영역(노란 점선): {DescribeCrop(crop)} — set_picture_crop에 같은 인자를 주면 이렇게 됩니다");
        sb.Append("격자: 원본 기준 0.1 간격, 가운데 0.5는 굵은 선. 눈금은 위(x)·왼쪽(y)");
        return new McpToolResult([McpContent.FromText(sb.ToString()), McpContent.FromImage(bytes)]);
    }

    private async Task<McpToolResult> AddPicture(JsonElement args, CancellationToken ct)
    {
        string path = ResolveFile(args);
        int slide = ToolArgs.Int(args, "slide");
        string image = ImagePath(ToolArgs.OptionalString(args, "path"));
        CropFractions? crop = ParseCrop(args, "crop");
        FocusPoint? focus = ParseFocus(args);
        float? zoom = ParseZoom(args);
        var (credit, license) = ParseCredit(args);

        // 자리는 둘 중 하나로만 정한다 — anchor거나, 낱개.
        BoxF box;
        // anchor — 다른 도형 옆에 자리를 잡아 준다. 사진의 가로:세로는 원본 그대로나 crop을 따른다.
        string anchorNote = "";
        // An anchor only counts if it is a JSON object. Without one, all four of left, top, width
        // and height are required.
        if (args.TryGetProperty("anchor", out JsonElement anchor) && anchor.ValueKind == JsonValueKind.Object)
        {
            string shape = ToolArgs.OptionalString(anchor, "shape")
                ?? throw new AgentToolException("anchor.shape(기준 도형 주소)가 필요합니다.");
            ShapeEntry target = await FindShapeAsync(path, slide, shape, ct);
            // Defaults are the bottom-right corner, 0.4 times the size, and a 3pt margin.
            string corner = ToolArgs.OptionalString(anchor, "corner") ?? "bottom-right";
            float size = ToolArgs.OptionalFloat(anchor, "size") ?? 0.4f;
            float margin = ToolArgs.OptionalFloat(anchor, "margin") ?? 3f;
            // The anchored box follows the proportions of the image, or of its crop when one is
            // given.
            float aspect = ImageAspect(image, crop);
            try
            {
                box = PictureFitter.Anchor(new BoxF(target.Left, target.Top, target.Width, target.Height),
                    corner, size, margin, aspect);
            }
            catch (ArgumentException ex) { throw new AgentToolException(ex.Message); }
            // 크기를 함께 주었으면 그 크기를 쓰되 붙는 모서리는 지킨다.
            if (ToolArgs.OptionalFloat(args, "width") is { } aw && ToolArgs.OptionalFloat(args, "height") is { } ah)
            {
                // This applies only when both width and height are given. The edge touching the
                // corner stays fixed. For example, with Left 100, Width 200, corner bottom-right
                // and width 150, Left becomes 150, so the right edge stays at 300.
                box = box with { Width = aw, Height = ah,
                    Left = corner.Contains("right") ? box.Left + box.Width - aw : box.Left,
                    Top = corner.Contains("bottom") ? box.Top + box.Height - ah : box.Top };
            }
            anchorNote = $" 「{target.Address}」 {corner}에 붙임(너비 {size:0.##}배, 여백 {margin:0.##}pt).";
        }
        else
        {
            float left = ToolArgs.OptionalFloat(args, "left") ?? throw new AgentToolException("인자 'left'가 필요합니다(또는 anchor).");
            float top = ToolArgs.OptionalFloat(args, "top") ?? throw new AgentToolException("인자 'top'이 필요합니다.");
            float width = ToolArgs.OptionalFloat(args, "width") ?? throw new AgentToolException("인자 'width'가 필요합니다.");
            float height = ToolArgs.OptionalFloat(args, "height") ?? throw new AgentToolException("인자 'height'가 필요합니다.");
            box = new BoxF(left, top, width, height);
        }
        // The check comes after both branches, so explicit sizes and overridden anchor sizes are
        // both validated.
        if (box.Width <= 0f || box.Height <= 0f)
            throw new AgentToolException("width·height는 0보다 커야 합니다.");

        PictureRequest request = new(image, box.Left, box.Top, box.Width, box.Height,
            ParseFit(ToolArgs.OptionalString(args, "fit")), crop, ToolArgs.OptionalString(args, "name"))
        {
            // The default z-order is Matched when anchored and Bottom otherwise. A missing
            // "anchor" leaves a default JsonElement whose ValueKind is Undefined, which selects
            // Bottom.
            Z = ParseZ(args, anchor.ValueKind == JsonValueKind.Object ? PictureZ.Matched : PictureZ.Bottom),
            Shadow = ToolArgs.OptionalBool(args, "shadow") ?? false,
            Border = ParseBorder(args),
            Credit = credit,
            License = license,
        };
        // The request returned by WithFocus replaces the original, so focus and zoom reach the
        // placement.
        request = WithFocus(request, focus, zoom);
        // Placement runs inside WriteAsync, so activity watching and the read-only notice cover
        // this write.
        return await WriteAsync(path, async () =>
        {
            IReadOnlyList<PlacedPicture> placed = await Task.Run(
                () => _ppt.PlacePictures(path, slide, new List<PictureRequest> { request }), ct);
            return new McpToolResult([McpContent.FromText(
                $"{Path.GetFileName(path)} {slide}쪽에 그림을 넣었습니다.{anchorNote}\n" + DescribeAll(placed))]);
        });
    }

    // PowerPoint 창에 열린 문서면 쓰는 동안 사용자 움직임을 지켜보고, 읽기 전용 창이면 결과에 주의를 붙인다.
    private async Task<McpToolResult> WriteAsync(string path, Func<Task<McpToolResult>> write)
    {
        // The watch lives until the method returns, covering the whole write. The read-only notice
        // is added only after a successful write to a document open in a window. It is appended to
        // the existing content through a record copy.
        bool inWindow = _ppt.IsOpenInWindow(path);
        using IDisposable? watch = inWindow ? _ppt.WatchUserActivity(path) : null;
        McpToolResult result = await write();
        if (result.IsError || !inWindow || !IsReadOnlyWindow(path))
            return result;
        return result with
        {
            Content = [.. result.Content, McpContent.FromText("주의: 이 문서는 PowerPoint에 읽기 전용으로 열려 있습니다. 고친 내용은 창에 보이지만 같은 이름으로 저장되지 않으니, 사용자에게 '다른 이름으로 저장'하거나 파일을 쓰기 가능하게 다시 열어 달라고 알리세요.")],
        };
    }
}
