/*
 * Builds the table of MCP tools that work on an open PowerPoint document, keyed by tool name, each
 * entry holding a description, a JSON input schema and an async handler. The constructor first
 * registers tools written here: opening and listing files, rendering and previews, placing,
 * replacing and cropping pictures, PDF and Markdown export, size and compression, and slide
 * import, delete and move. Then it copies every agent tool that `Excluded` does not name,
 * appending the same "modifies the document" suffix the hand-written tools use. Schemas are
 * assembled with `System.Text.Json.Nodes`, so shared fragments are cloned for each tool that uses
 * them.
 */
using System.Text.Json.Nodes;

namespace ValdeVo.Mcp;

/// <summary>
/// 열린 PowerPoint 문서를 다루는 MCP 도구 묶음. 이름·설명·입력 스키마는 MelnotorPPT의 에이전트 도구(<see cref="Agent.Tools.PptAgentTools"/>)와
/// 같은 정의를 그대로 이어받고, <c>presentation</c> 인자(파일 경로)만 덧붙인다 — 에이전트에 없는 도구는 따로 붙인다.
/// </summary>
public sealed partial class McpToolCatalog
{
    /// <summary>
    /// Tool names are matched with an ordinal comparer, so lookups are case-sensitive and
    /// culture-independent. Because the final loop assigns through the indexer, an agent tool whose
    /// name is already a key replaces that entry instead of throwing.
    /// </summary>
    private readonly Dictionary<string, McpTool> _tools = new(StringComparer.Ordinal);
    private DateTime _lastOpen = DateTime.MinValue;

    public McpToolCatalog(Services.IPptComService ppt)
    {
        // The COM service is kept on the instance, so the handler method groups passed to `Add`
        // below can reach it when they run.
        _ppt = ppt;
        // 이름·설명·입력 스키마는 MelnotorPPT의 에이전트 도구와 같은 정의를 그대로 이어받고, presentation 인자만 덧붙인다.
        var agentTools = Agent.Tools.PptAgentTools.Create(includeSources: false);
        // Agent tools whose names appear in `Excluded` are dropped before wrapping. The filtered
        // set is what the loop at the end walks, so an excluded name is never registered from the
        // agent side.
        _agentTools = new(agentTools.Where(t => !Excluded.Contains(t.Name)));

        // 파일 열기·미리보기 — 에이전트에는 없는 도구.
        Add("list_presentations", "PowerPoint 창에 열린 문서 목록(이름·경로·쪽 수·보고 있는 문서 표시)",
            Schema(), (_, _) => Task.FromResult(ListPresentations()));
        // Builds a one-line string property schema. Each call returns a new node, so the result
        // can be attached to any parent without cloning.
        JsonObject Str(string description) => new() { ["type"] = "string", ["description"] = description };
        // Shared `fit` property with three allowed values. The `note` text is appended after the
        // common explanation, so every caller gets the same wording plus its own default. Like
        // `Str`, it creates a fresh object on each call.
        JsonObject FitSchema(string note) => new()
        {
            ["type"] = "string",
            ["enum"] = new JsonArray("cover", "contain", "stretch"),
            ["description"] = "cover: 칸을 채우고 넘는 쪽을 가운데 기준으로 자른다. contain: 비율 유지, 칸 안 가운데. stretch: 칸 크기로 늘린다. " + note,
        };
        // This tool and `list_presentations` are not wrapped in `WithFile`, because they pick the
        // file themselves instead of acting on a given document. The "restricted view" flow needs
        // two calls: the first reports the state, and a second with `unblock=true` clears the
        // downloaded-file mark and reopens the file for editing. `wait_seconds` defaults to 60.
        Add("open_presentation", "PPT 파일을 PowerPoint 창에 열고 문서가 올라올 때까지 기다린다(큰 파일도 다음 도구가 바로 찾게). " +
            "메일·인터넷에서 받은 파일이 「제한된 보기」로 열리면 결과에 알린다 — 그 상태에서는 다른 도구가 문서를 못 찾으니, 사용자에게 확인받고 " +
            "unblock=true로 다시 부르면 받은 파일 표시를 지우고 편집 모드로 다시 연다",
            Schema(("path", "string", "PPT 절대 경로"),
                ("unblock", "boolean", "true면 인터넷에서 받은 파일 표시(Zone.Identifier)를 지우고, 제한된 보기 창이 있으면 닫고 편집 모드로 연다"),
                ("wait_seconds", "integer", "문서가 올라오길 기다릴 최대 초(기본 60)")), OpenPresentation, "path");
        // The trailing names given to `Add` and `WithFile` list properties by name, the way
        // `image_preview` spells out its `required` array directly. Here `slide` is the one
        // listed.
        Add("go_to_slide", "PowerPoint 창을 그 쪽으로 옮겨 사용자에게 보여 준다",
            WithFile(Schema(("slide", "integer", "쪽 번호(1부터)")), "slide"), GoToSlide);
        // An empty `font_name` switches the tool from a search into a usage list. The empty
        // collection `[]` passes no names.
        Add("list_fonts", "문서에 쓰인 글꼴 목록(글꼴마다 쓰인 횟수·쪽). font_name을 주면 그 글꼴을 쓰는 쪽·도형·글 앞부분을 모두 찾아 준다",
            WithFile(Schema(("font_name", "string", "찾을 글꼴 이름(정확히). 비우면 목록")), []), ListFonts);
        Add("export_markdown", "문서를 슬라이드별 Markdown으로 내보낸다(쪽마다 PNG 미리보기를 _assets 폴더에 함께 저장)",
            WithFile(Schema(("output_path", "string", "저장할 .md 절대 경로. 비우면 PPT 옆에 같은 이름으로")), []), ExportMarkdown);
        // A compile-time constant, because every part is a string literal. The text states the
        // defaults the handler is described to use: hidden slides excluded, no overwrite, and a
        // timeout of 600 s limited to 30–3600.
        const string pdfDescription =
            "PowerPoint로 PDF를 만든다(인쇄 품질, 숨긴 쪽은 기본 제외). PowerPoint에 이미 열린 문서는 그 상태 그대로(저장 안 된 고침 포함) 내보내고, " +
            "안 열린 파일은 읽기 전용·창 없이 열어 내보낸 뒤 닫는다. PowerPoint가 꺼져 있었으면 띄웠다가 끝에 끈다. 수백 MB 문서는 몇 분 걸릴 수 있다" +
            "(그동안 다른 valdevo 도구는 기다린다). 결과에 쪽 수·PDF 크기·걸린 시간";
        // `slides` accepts either an integer array or a range string through `anyOf`. A call may
        // therefore send `[1,2,5]` or `"1-5,8"` for the same property, and the handler has to
        // accept both shapes.
        Add("export_pdf", pdfDescription, WithFile(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["output_path"] = Str("저장할 .pdf 절대 경로. 비우면 PPT 옆에 같은 이름(.pdf)"),
                    ["slides"] = new JsonObject
                    {
                        ["description"] = "이 쪽들만. 쪽 번호 배열([1,2,5]) 또는 글(\"1-5,8\"). 비우면 전체",
                        ["anyOf"] = new JsonArray(
                            new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" } },
                            new JsonObject { ["type"] = "string" }),
                    },
                    ["include_hidden"] = new JsonObject { ["type"] = "boolean", ["description"] = "숨긴 쪽도 넣기(기본 false)" },
                    ["overwrite"] = new JsonObject { ["type"] = "boolean", ["description"] = "같은 이름의 PDF가 있으면 덮어쓰기(기본 false — 있으면 멈춘다)" },
                    ["timeout_seconds"] = new JsonObject { ["type"] = "integer", ["description"] = "최대 기다릴 초(기본 600, 30~3600)" },
                },
            }, []), ExportPdf);
        // Renders one page. `render_slides` below covers several pages in one call.
        Add("render_slide", "슬라이드를 PNG로 렌더해 그림으로 돌려준다. 고친 뒤 넘침·겹침을 눈으로 확인할 때 쓴다", WithFile(
            Schema(("slide", "integer", "쪽 번호(1부터)")), "slide"), RenderSlide);
        // A plain string rather than a constant, because it interpolates the integer limits.
        // Writing them in keeps the advertised page counts equal to the values the code enforces.
        string renderSlidesDescription =
            "여러 쪽을 한 번에 렌더한다. slides(쪽 번호 배열) 또는 from~to. sheet=true면 여러 쪽을 한 장에 모은 축소판(쪽 번호 표시)으로 돌려준다. " +
            $"따로 받는 그림은 {MaxSeparateRenders}쪽까지, 넘으면 축소판으로 모은다(최대 {MaxSheetRenders}쪽)";
        // Pages come either from `slides` or from the `from`/`to` range, and none of them is
        // marked required. With `sheet` set, pages are tiled `columns` per row, default 4. For
        // example, 10 pages with 4 columns gives rows of 4, 4 and 2.
        Add("render_slides", renderSlidesDescription, WithFile(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["slides"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" }, ["description"] = "쪽 번호들(1부터)" },
                    ["from"] = new JsonObject { ["type"] = "integer", ["description"] = "slides 대신 범위의 첫 쪽" },
                    ["to"] = new JsonObject { ["type"] = "integer", ["description"] = "범위의 끝 쪽" },
                    ["sheet"] = new JsonObject { ["type"] = "boolean", ["description"] = "true면 한 장에 모은 축소판" },
                    ["columns"] = new JsonObject { ["type"] = "integer", ["description"] = "축소판 한 줄의 쪽 수(기본 4)" },
                },
            }, []), RenderSlides);

        // 넣은 그림의 자른 영역 고치기(PowerPoint가 쌓아 둔 잘라 낸 부분은 남으니 원복할 수 있다).
        var cropSchema = new JsonObject
        {
            ["type"] = "object",
            ["description"] = "원본 그림 기준으로 먼저 잘라 낼 비율(0~1). 핵심 부분만 크게 보이게 할 때. 예: {\"left\":0.2,\"right\":0.1}",
            ["properties"] = new JsonObject
            {
                ["left"] = new JsonObject { ["type"] = "number" }, ["top"] = new JsonObject { ["type"] = "number" },
                ["right"] = new JsonObject { ["type"] = "number" }, ["bottom"] = new JsonObject { ["type"] = "number" },
            },
        };
        // Coordinates are fractions of the original image, with 0,0 at the top left. The crop
        // window keeps the box's aspect ratio and is centred on the point, then pushed inward at
        // the edges. For example, `x=0.95` with a window half the image wide is moved left until
        // its right edge sits at 1.
        var focusSchema = new JsonObject
        {
            ["type"] = "object",
            ["description"] = "가운데 둘 점(원본 기준 0~1, 0,0이 왼쪽 위). 칸 비율로 자를 창을 그 점 가운데에 두고 가장자리를 넘으면 안쪽으로 민다. picture_preview·image_preview의 눈금으로 정한다",
            ["properties"] = new JsonObject
            {
                ["x"] = new JsonObject { ["type"] = "number" },
                ["y"] = new JsonObject { ["type"] = "number" },
            },
        };
        // `keep` names the region to retain as corners, while `crop` names the amounts to cut from
        // each side. For example, `keep {x0:0.2,x1:0.9}` matches `crop {left:0.2,right:0.1}`
        // horizontally.
        var keepSchema = new JsonObject
        {
            ["type"] = "object",
            ["description"] = "남길 영역(원본 기준 0~1) {x0,y0,x1,y1}. crop(잘라 낼 양)과 둘 중 하나. 예: {\"x0\":0.2,\"y0\":0.1,\"x1\":0.9,\"y1\":0.7}",
            ["properties"] = new JsonObject
            {
                ["x0"] = new JsonObject { ["type"] = "number" }, ["y0"] = new JsonObject { ["type"] = "number" },
                ["x1"] = new JsonObject { ["type"] = "number" }, ["y1"] = new JsonObject { ["type"] = "number" },
            },
        };
        // `cropSchema`, `focusSchema` and `keepSchema` are cloned for each use. A `JsonNode` can
        // have only one parent, and attaching the same instance to a second tree throws
        // `InvalidOperationException`. The description sets the order: crop is applied first, then
        // focus and zoom work inside what remains. Position comes from `left/top/width/height` or
        // from `anchor`, and `slide` and `path` are listed.
        Add("add_picture", "그림 파일을 쪽에 넣는다(문서에 포함). 칸(left·top·width·height, pt)에 fit으로 맞춘다. 열린 창의 문서면 그 자리에 넣고 저장은 사용자가 한다. " +
            "자르기는 PowerPoint 자르기라 원본이 남고 set_picture_crop으로 다시 고칠 수 있다. focus·zoom으로 보여 줄 부분을 고른다(crop과 focus·zoom을 같이 주면 crop을 먼저 적용하고 남은 부분에서 focus·zoom을 잡는다)" +
            ". 자리는 left·top·width·height 또는 anchor(기준 도형 모서리). 결과에 도형 주소·실제 자리·크기·자른 양·원본 픽셀·실제 해상도(dpi, 150 미만 경고)를 준다" +
            " (문서를 고친다)", WithFile(new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["slide"] = new JsonObject { ["type"] = "integer", ["description"] = "쪽 번호(1부터)" },
                ["path"] = new JsonObject { ["type"] = "string", ["description"] = "그림 파일 절대 경로(png·jpg·gif·bmp·tif·emf·wmf·svg)" },
                ["left"] = new JsonObject { ["type"] = "number" }, ["top"] = new JsonObject { ["type"] = "number" },
                ["width"] = new JsonObject { ["type"] = "number" }, ["height"] = new JsonObject { ["type"] = "number" },
                ["fit"] = FitSchema("기본 cover"),
                ["crop"] = cropSchema.DeepClone(),
                ["focus"] = focusSchema.DeepClone(),
                ["zoom"] = new JsonObject
                {
                    ["type"] = "number",
                    ["description"] = "확대(1 이상). 1 = 칸을 겨우 채움(cover와 같음), 2 = 두 배 확대(창이 절반). focus 없이 주면 가운데",
                },
                ["keep"] = keepSchema.DeepClone(),
                ["name"] = new JsonObject { ["type"] = "string", ["description"] = "도형 이름" },
                ["source"] = Str("그림 출처(URL·문서명). 태그로 남아 export_picture_credits가 쪽별 출처 목록을 만든다"),
                ["license"] = Str("이용 조건(예: CC BY 4.0, 자체 촬영)"),
                ["anchor"] = new JsonObject
                {
                    ["type"] = "object",
                    ["description"] = "기준 도형 안 모서리에 붙여 넣는다(left·top·width·height 대신). 큰 그림 위 inset에. 높이는 그림 비율(crop·keep 반영)로 정한다",
                    ["properties"] = new JsonObject
                    {
                        ["shape"] = Str("기준 도형 주소(list_shapes의 값)"),
                        ["corner"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JsonArray("top-left", "top-right", "bottom-left", "bottom-right", "center", "top", "bottom", "left", "right"),
                            ["description"] = "기본 bottom-right",
                        },
                        ["size"] = new JsonObject { ["type"] = "number", ["description"] = "기준 도형 너비 대비 너비(기본 0.4)" },
                        ["margin"] = new JsonObject { ["type"] = "number", ["description"] = "기준 도형 안쪽 여백 pt(기본 3)" },
                    },
                },
                ["z"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("front", "back"), ["description"] = "front: 맨 앞(기본, 큰 그림 위 inset), back: 맨 뒤" },
                ["border"] = new JsonObject
                {
                    ["type"] = "object",
                    ["description"] = "테두리. 예: {\"color\":\"#FFFFFF\",\"width\":1.5}",
                    ["properties"] = new JsonObject
                    {
                        ["color"] = new JsonObject { ["type"] = "string", ["description"] = "#RRGGBB(기본 #FFFFFF)" },
                        ["width"] = new JsonObject { ["type"] = "number", ["description"] = "pt(기본 1.5)" },
                    },
                },
                ["shadow"] = new JsonObject { ["type"] = "boolean", ["description"] = "true면 옅은 바깥 그림자(큰 그림 위에 올린 inset이 떠 보이게)" },
            },
        }, "slide", "path"), AddPicture);
        // `box` and `replace_placeholder` have no `type`, so a call may send either an object or a
        // string, such as a shape address or `true`. Per-picture arrays (`crops`, `keeps`,
        // `focuses`, `zooms`, `names`, `sources`) follow `paths` order. Per-item values win over
        // `zoom` and `source`.
        Add("add_pictures_in_box", "칸 하나를 그림 수만큼 나눠(가로로 긴 칸은 좌우, 세로로 긴 칸은 위아래) gap 간격으로 나란히 넣는다. " +
            "rows·columns를 주면 격자(왼쪽 위부터 줄 단위)로 넣는다. box는 {left,top,width,height} 또는 기존 도형 주소(그 도형 자리·크기를 쓴다). " +
            "replace_placeholder=true면 그 도형(예: 「[그림 삽입]」 글상자)을, 도형 주소면 그 도형을 지우고 그 Z순서 자리에 넣는다 (문서를 고친다)", WithFile(new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["slide"] = new JsonObject { ["type"] = "integer", ["description"] = "쪽 번호(1부터)" },
                ["paths"] = new JsonObject
                { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "그림 파일 절대 경로들(넣는 순서: 왼쪽→오른쪽 또는 위→아래)" },
                ["box"] = new JsonObject { ["description"] = "칸: {left,top,width,height}(pt) 또는 list_shapes의 도형 주소" },
                ["gap"] = new JsonObject { ["type"] = "number", ["description"] = "그림 사이 간격 pt(기본 3)" },
                ["direction"] = new JsonObject
                {
                    ["type"] = "string", ["enum"] = new JsonArray("auto", "horizontal", "vertical"),
                    ["description"] = "나누는 방향(기본 auto)",
                },
                ["fit"] = FitSchema("기본 cover"),
                ["rows"] = new JsonObject { ["type"] = "integer", ["description"] = "격자 줄 수. columns만 주면 그림 수로 정한다" },
                ["columns"] = new JsonObject { ["type"] = "integer", ["description"] = "격자 칸 수. rows만 주면 그림 수로 정한다. 예: 6장을 rows 2, columns 3" },
                ["crops"] = new JsonObject { ["type"] = "array", ["items"] = cropSchema.DeepClone(), ["description"] = "그림마다 crop(paths 순서). 없으면 null" },
                ["keeps"] = new JsonObject { ["type"] = "array", ["items"] = keepSchema.DeepClone(), ["description"] = "그림마다 남길 영역(crops 대신). 없으면 null" },
                ["focuses"] = new JsonObject
                {
                    ["type"] = "array", ["items"] = focusSchema.DeepClone(),
                    ["description"] = "그림마다 focus(paths 순서). 없으면 null. crop과 focus·zoom을 같이 주면 crop을 먼저 적용하고 남은 부분에서 focus·zoom을 잡는다",
                },
                ["sources"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "그림마다 출처(source보다 먼저)" },
                ["source"] = Str("그림 출처(URL·문서명). 태그로 남아 export_picture_credits가 쪽별 출처 목록을 만든다"),
                ["license"] = Str("이용 조건(예: CC BY 4.0, 자체 촬영)"),
                ["zoom"] = new JsonObject { ["type"] = "number", ["description"] = "모든 그림의 zoom. 확대(1 이상). 1 = 칸을 겨우 채움(cover와 같음), 2 = 두 배 확대(창이 절반). focus 없이 주면 가운데" },
                ["zooms"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "number" }, ["description"] = "그림마다 zoom(zoom보다 먼저)" },
                ["names"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "그림마다 도형 이름" },
                ["replace_placeholder"] = new JsonObject
                { ["description"] = "true면 box 도형을, 도형 주소(문자열)면 그 도형을 지우고 그 Z순서 자리에 넣는다. 「[그림 삽입]」 글상자가 글에 맞춰 줄어 칸보다 작으면 box에는 칸 도형, 여기에는 글상자 주소를 준다" },
            },
        }, "slide", "paths", "box"), AddPicturesInBox);
        // Crop, focus and zoom properties shared by `set_picture_crop` and `picture_preview`. Each
        // of those tools merges its own deep clone, so the preview accepts exactly the arguments
        // the real crop call takes.
        var cropSetting = new JsonObject
        {
            ["crop"] = cropSchema.DeepClone(),
            ["focus"] = focusSchema.DeepClone(),
            ["zoom"] = new JsonObject
            {
                ["type"] = "number",
                ["description"] = "확대(1 이상). 1 = 칸을 겨우 채움(cover와 같음), 2 = 두 배 확대(창이 절반). focus 없이 주면 가운데",
            },
        };
        // `force` overrides the stop on pictures changed by the user after insertion. `name` left
        // empty keeps the old shape name. Position, size and Z order come from the replaced shape,
        // so no box is taken.
        Add("replace_picture", "도형(보통 그림)을 다른 그림 파일로 바꾼다. 같은 자리·크기·Z순서를 지키고 이름·테두리·그림자도 이어받는다. fit 기본 cover. " +
            "MelnotorPPT가 넣은 뒤 사용자가 바꾼 그림이면 멈추고 알린다(force=true로 덮어씀) (문서를 고친다)", WithFile(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["slide"] = new JsonObject { ["type"] = "integer", ["description"] = "쪽 번호(1부터)" },
                    ["shape"] = new JsonObject { ["type"] = "string", ["description"] = "바꿀 도형 주소(list_shapes의 값)" },
                    ["path"] = new JsonObject { ["type"] = "string", ["description"] = "새 그림 파일 절대 경로" },
                    ["fit"] = FitSchema("기본 cover"),
                    ["crop"] = cropSchema.DeepClone(),
                    ["focus"] = focusSchema.DeepClone(),
                    ["zoom"] = new JsonObject
                    {
                        ["type"] = "number",
                        ["description"] = "확대(1 이상). 1 = 칸을 겨우 채움(cover와 같음), 2 = 두 배 확대(창이 절반). focus 없이 주면 가운데",
                    },
                    ["keep"] = keepSchema.DeepClone(),
                    ["name"] = new JsonObject { ["type"] = "string", ["description"] = "새 이름. 비우면 원래 이름" },
                    ["source"] = Str("그림 출처(URL·문서명). 태그로 남아 export_picture_credits가 쪽별 출처 목록을 만든다"),
                    ["license"] = Str("이용 조건(예: CC BY 4.0, 자체 촬영)"),
                    ["force"] = new JsonObject { ["type"] = "boolean", ["description"] = "사용자가 자리·크기·자르기를 바꾼 그림도 덮어쓴다(사용자 확인 뒤)" },
                },
            }, "slide", "shape", "path"), ReplacePicture);
        // `DeepClone()` returns a `JsonNode`, so `AsObject()` is needed before merging. The clone
        // keeps `cropSetting` itself free of a parent, which lets it be cloned again for the next
        // tool.
        Add("set_picture_crop", "이미 넣은 그림의 자른 영역을 바꾼다(PowerPoint 자르기, 원본 보존). crop(원본 기준 비율) 또는 focus+zoom(칸 비율로 그 점이 가운데 오게) 또는 reset" +
            ". crop과 focus·zoom을 같이 주면 crop을 먼저 적용하고 남은 부분에서 focus·zoom을 잡는다. 고치기 전에 picture_preview로 원본과 지금 자른 영역을 보고 값을 정한다 (문서를 고친다)",
            WithFile(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = Merge(new JsonObject
                {
                    ["slide"] = new JsonObject { ["type"] = "integer", ["description"] = "쪽 번호(1부터)" },
                    ["shape"] = new JsonObject { ["type"] = "string", ["description"] = "그림 도형 주소(list_shapes의 값)" },
                }, cropSetting.DeepClone().AsObject()),
            }, "slide", "shape"), SetPictureCrop);
        // Takes the same property set as `set_picture_crop`, so a caller can preview a value and
        // then send the same arguments to apply it. This tool does not modify the document.
        Add("picture_preview", "넣은 그림의 원본 전체를 줄인 PNG로 돌려준다. 원본 기준 0.1 간격 격자·눈금(0~1), 지금 자른 영역(빨간 실선, 바깥은 어둡게)을 그린다. " +
            "crop·focus·zoom·reset을 주면 set_picture_crop이 만들 영역을 노란 점선으로 미리 그린다(문서는 고치지 않는다). 결과에 원본 픽셀·지금 crop 비율·같은 영역의 focus/zoom 값",
            WithFile(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = Merge(new JsonObject
                {
                    ["slide"] = new JsonObject { ["type"] = "integer", ["description"] = "쪽 번호(1부터)" },
                    ["shape"] = new JsonObject { ["type"] = "string", ["description"] = "그림 도형 주소(list_shapes의 값)" },
                }, cropSetting.DeepClone().AsObject()),
            }, "slide", "shape"), PreviewPictureCrop);
        // Works on a file on disk rather than a document, so it is not wrapped in `WithFile` and
        // writes its own `required` list. `width` and `height` set only the box ratio. For
        // example, 400×200 pt and 200×100 pt draw the same dashed region.
        Add("image_preview", "넣기 전 그림 파일을 줄인 PNG로 돌려준다. 원본 기준 0.1 간격 격자·눈금(0~1)을 그린다. width·height(넣을 칸 pt)를 주면 add_picture가 " +
            "fit·crop·focus·zoom으로 잘라 낼 영역을 노란 점선으로 미리 그린다. 결과에 원본 픽셀",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["path"] = Str("그림 파일 절대 경로"),
                    ["width"] = new JsonObject { ["type"] = "number", ["description"] = "넣을 칸 너비(pt, 비율만 쓴다)" },
                    ["height"] = new JsonObject { ["type"] = "number", ["description"] = "넣을 칸 높이(pt)" },
                    ["fit"] = FitSchema("기본 cover"),
                    ["crop"] = cropSchema.DeepClone(),
                    ["keep"] = keepSchema.DeepClone(),
                    ["focus"] = focusSchema.DeepClone(),
                    ["zoom"] = new JsonObject
                    {
                        ["type"] = "number",
                        ["description"] = "확대(1 이상). 1 = 칸을 겨우 채움(cover와 같음), 2 = 두 배 확대(창이 절반). focus 없이 주면 가운데",
                    },
                },
                ["required"] = new JsonArray("path")
            }, ImagePreviewTool);
        // Selection is by centre point: a picture or placeholder counts as inside the box when its
        // centre is inside, as the description states. A box given as a shape address is kept, and
        // only its contents are removed. `skip_user_modified` and `force` choose between skipping
        // the box and overwriting when a user-modified picture is found.
        Add("replace_pictures_in_box", "칸 안(중심 기준)의 그림과 「[그림…]」 글상자를 모두 지우고 새 그림 목록을 넣는다(지우기·넣기 한 번에, 첫 그림의 Z순서 자리). " +
            "나누기·격자·crop/keep/focus 인자는 add_pictures_in_box와 같다. MelnotorPPT가 넣은 뒤 사용자가 바꾼 그림이 칸에 있으면 멈추고 알린다 " +
            "(skip_user_modified=true면 칸을 건너뛰고, force=true면 덮어쓴다) (문서를 고친다)", WithFile(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["slide"] = new JsonObject { ["type"] = "integer", ["description"] = "쪽 번호(1부터)" },
                    ["paths"] = new JsonObject
                    { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "새 그림 파일 절대 경로들" },
                    ["box"] = new JsonObject { ["description"] = "칸: {left,top,width,height}(pt) 또는 칸 도형 주소(그 도형은 지우지 않는다)" },
                    ["gap"] = new JsonObject { ["type"] = "number", ["description"] = "그림 사이 간격 pt(기본 3)" },
                    ["direction"] = new JsonObject
                    { ["type"] = "string", ["enum"] = new JsonArray("auto", "horizontal", "vertical") },
                    ["rows"] = new JsonObject { ["type"] = "integer" },
                    ["columns"] = new JsonObject { ["type"] = "integer" },
                    ["fit"] = FitSchema("기본 cover"),
                    ["crops"] = new JsonObject { ["type"] = "array", ["items"] = cropSchema.DeepClone() },
                    ["keeps"] = new JsonObject { ["type"] = "array", ["items"] = keepSchema.DeepClone() },
                    ["focuses"] = new JsonObject { ["type"] = "array", ["items"] = focusSchema.DeepClone() },
                    ["zoom"] = new JsonObject { ["type"] = "number", ["description"] = "확대(1 이상). 1 = 칸을 겨우 채움(cover와 같음), 2 = 두 배 확대(창이 절반). focus 없이 주면 가운데" },
                    ["zooms"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "number" } },
                    ["names"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
                    ["sources"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
                    ["source"] = Str("그림 출처(URL·문서명). 태그로 남아 export_picture_credits가 쪽별 출처 목록을 만든다"),
                    ["license"] = Str("이용 조건(예: CC BY 4.0, 자체 촬영)"),
                    ["remove_placeholders"] = new JsonObject { ["type"] = "boolean", ["description"] = "칸 안 「[그림…]」 글상자도 지운다(기본 true)" },
                    ["skip_user_modified"] = new JsonObject { ["type"] = "boolean", ["description"] = "사용자가 바꾼 그림이 있으면 칸을 건너뛴다" },
                    ["force"] = new JsonObject { ["type"] = "boolean", ["description"] = "사용자가 바꾼 그림도 지운다(사용자 확인 뒤)" },
                },
            }, "slide", "paths", "box"), ReplacePicturesInBox);
        // Example plan line: `3|AS-IS|a.png@crop=0.1,0,0,0;b.png` targets slide 3 and cell
        // `AS-IS`. It places `a.png` with 10% cut from the left and `b.png` as-is, side by side.
        // Lines starting with `#` are skipped. `plan_path` and `plan` are alternatives, so neither
        // is listed, and the default of `skip_user_modified` is true here, unlike the box tools.
        Add("apply_picture_plan", "그림 계획을 칸별로 적용하고 결과 표와 바뀐 쪽 축소판을 돌려준다. " +
            "줄 형식 「쪽|칸|경로[@crop=l,t,r,b|@keep=x0,y0,x1,y1|@focus=x,y[,zoom]];경로…」 (# 줄은 주석). " +
            "칸은 cells에 정의한 이름(상자 또는 도형 주소) 또는 그 쪽의 도형 이름. " +
            "칸마다 replace_pictures_in_box처럼 칸 안 그림·「[그림…]」 글상자를 지우고 1장은 칸 전체, 여러 장은 나란히 넣는다. " +
            "사용자가 바꾼 그림이 있는 칸은 기본으로 건너뛴다. 상대 경로는 base_dir(기본: 계획 파일 폴더, 없으면 그 위 폴더) 기준 (문서를 고친다)",
            WithFile(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["plan_path"] = Str("계획 파일(UTF-8 텍스트) 절대 경로"),
                    ["plan"] = new JsonObject
                    { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "plan_path 대신 줄 배열" },
                    ["base_dir"] = Str("상대 경로의 기준 폴더"),
                    ["cells"] = new JsonObject
                    { ["type"] = "object", ["description"] = "칸 이름 → {left,top,width,height} 또는 도형 주소. 예: {\"AS-IS\":{\"left\":49.68,\"top\":220.32,\"width\":281.52,\"height\":93.6}}" },
                    ["slides"] = new JsonObject
                    { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" }, ["description"] = "이 쪽들의 줄만 적용" },
                    ["fit"] = FitSchema("기본 cover"),
                    ["gap"] = new JsonObject { ["type"] = "number", ["description"] = "그림 사이 간격 pt(기본 3)" },
                    ["skip_user_modified"] = new JsonObject { ["type"] = "boolean", ["description"] = "기본 true: 사용자가 바꾼 그림이 있는 칸은 건너뜀" },
                    ["force"] = new JsonObject { ["type"] = "boolean", ["description"] = "사용자가 바꾼 그림도 덮어쓴다(사용자 확인 뒤)" },
                    ["dry_run"] = new JsonObject { ["type"] = "boolean", ["description"] = "true면 고치지 않고 할 일만 표로" },
                    ["render"] = new JsonObject { ["type"] = "boolean", ["description"] = "바뀐 쪽 축소판을 돌려준다(기본 true)" },
                },
            }, []), ApplyPicturePlan);
        // A comparison sheet for candidate files, independent of any document, so it is not
        // wrapped. The cap `MaxSheetImages` is written into the description.
        Add("image_sheet", "후보 그림 파일 여러 장을 번호·파일 이름·픽셀·비율·용량과 함께 한 장 축소판으로 돌려준다(후보 비교용, 문서와 상관없음). 최대 " +
            $"{MaxSheetImages}장", new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["paths"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "그림 파일 절대 경로들" },
                    ["columns"] = new JsonObject { ["type"] = "integer", ["description"] = "한 줄의 장 수(기본 4)" },
                },
                ["required"] = new JsonArray("paths")
            }, ImageSheet);
        // When `scale` is empty, the pixel width targets about 1200 px. For example, a 300 pt wide
        // region gives about 4 px per pt. `box` and `shape` are alternatives, so only `slide` is
        // listed.
        Add("render_region", "쪽의 한 부분(box 또는 도형)만 크게 렌더한다. 칸 안 사진을 자세히 볼 때. scale은 pt당 픽셀(비우면 영역이 약 1200px 너비)",
            WithFile(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["slide"] = new JsonObject { ["type"] = "integer", ["description"] = "쪽 번호(1부터)" },
                    ["box"] = new JsonObject { ["description"] = "{left,top,width,height}(pt) 또는 도형 주소" },
                    ["shape"] = Str("box 대신 도형 주소"),
                    ["scale"] = new JsonObject { ["type"] = "number", ["description"] = "pt당 픽셀(0.5~10)" },
                    ["margin"] = new JsonObject { ["type"] = "number", ["description"] = "영역 둘레 여백 pt(기본 6)" },
                },
            }, "slide"), RenderRegion);
        // `top` limits how many of the largest pictures are listed, default 15. Sizes are read
        // from the saved file, so unsaved edits are not reflected.
        Add("document_size", "문서 파일 크기와 그림별 크기(디스크에 저장된 판): 그림 파일 합계, 쪽별 그림 크기, 큰 그림 순 목록(픽셀·자른 부분 포함 여부·같이 쓰는 곳)", WithFile(Schema(
            ("top", "integer", "큰 그림 몇 개를 보일지(기본 15)")), []), DocumentSizeTool);
        // Without `confirm` the call is a dry run that lists the pictures to shrink and the
        // expected size. After `delete_cropped`, a crop can no longer be widened, which is why
        // confirmation is requested before applying.
        Add("compress_pictures", "그림을 줄여 문서 크기를 줄인다: 쪽에 보이는 크기 기준 dpi로 줄이고, delete_cropped면 잘린 부분을 버린다" +
            "(그 뒤에는 자르기를 넓힐 수 없다). confirm 없이 부르면 고치지 않고 줄일 그림과 예상 크기만 보여 준다. 사용자 문서는 사용자 확인 뒤에만 confirm=true" +
            " (문서를 고친다)", WithFile(new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["dpi"] = new JsonObject { ["type"] = "number", ["description"] = "목표 해상도(기본 200, 72~600)" },
                ["delete_cropped"] = new JsonObject { ["type"] = "boolean", ["description"] = "잘린 부분 버리기(기본 true)" },
                ["slides"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" }, ["description"] = "이 쪽들만(비우면 전체)" },
                ["jpeg_quality"] = new JsonObject { ["type"] = "integer", ["description"] = "JPEG 품질 50~100(기본 85). 투명한 그림은 PNG" },
                ["confirm"] = new JsonObject { ["type"] = "boolean", ["description"] = "true면 적용(사용자 확인 뒤)" },
            },
        }, []), CompressPictures);
        // The tool writes to the document only when `write_notes` is true. Writing to
        // `output_path` leaves the presentation unchanged.
        Add("export_picture_credits", "쪽별 그림 출처 목록(마크다운). add_picture 등의 source·license로 남긴 기록을 읽는다" +
            "(없으면 「출처 미기록」과 원본 파일 이름). output_path에 저장하거나, write_notes=true면 쪽마다 발표자 메모에 「그림 출처: …」 문단을 쓴다(그때만 문서를 고친다)",
            WithFile(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["slides"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" } },
                    ["output_path"] = Str("마크다운을 저장할 절대 경로"),
                    ["write_notes"] = new JsonObject { ["type"] = "boolean", ["description"] = "발표자 메모에 출처 문단 쓰기" },
                },
            }, []), ExportPictureCredits);

        // 다른 파일에서 가져오기·삭제.
        Add("import_slides", "다른 PPT 파일의 쪽을 이 문서 after 쪽 뒤에 붙인다(클립보드를 쓰지 않는다). 붙인 쪽은 이 문서의 디자인(테마)을 따른다. " +
            "source가 창에 열려 있어도 디스크에 저장된 판을 읽으니, 고친 내용이 있으면 사용자에게 먼저 저장해 달라고 한다 (문서를 고친다)", WithFile(Schema(
            ("source", "string", "가져올 PPT. 절대 경로나 열린 문서 이름 조각"),
            ("from", "integer", "가져올 첫 쪽(1부터)"),
            ("to", "integer", "가져올 끝 쪽. 비우면 from 한 쪽"),
            ("after", "integer", "이 문서에서 이 쪽 뒤에 붙인다(0이면 맨 앞)")), "source", "from", "after"), ImportSlides);
        // Page numbers are read before deletion. A file not open in a window is saved immediately,
        // so `confirm` is needed for that case.
        Add("delete_slides", "쪽들을 지운다. 지운 쪽의 번호·제목을 돌려준다. 지우기 전에 list_slides로 번호를 확인하고 사용자에게 어느 쪽을 지울지 확인받는다. " +
            "창에 열리지 않은 파일은 바로 저장되므로 confirm=true가 있어야 지운다 (문서를 고친다)", WithFile(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["slides"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" }, ["description"] = "지울 쪽 번호들(1부터, 지우기 전 번호)" },
                    ["confirm"] = new JsonObject { ["type"] = "boolean", ["description"] = "창에 열리지 않은 파일을 지울 때 사용자 확인을 받았으면 true" },
                },
            }, "slides"), DeleteSlides);
        // `to` is the slide's number after the move. For example, moving slide 2 with `to=5` makes
        // it the fifth slide, and the old slides 3–5 shift down one place.
        Add("move_slide", "쪽을 옮긴다. to는 옮긴 뒤 그 쪽의 번호 (문서를 고친다)", WithFile(
            Schema(("slide", "integer", "옮길 쪽(1부터)"), ("to", "integer", "옮긴 뒤 번호")), "slide", "to"), MoveSlide);

        // 나머지(도형 만들기·속성 바꾸기·미리보기)는 에이전트 도구 그대로.
        foreach (var tool in _agentTools.Tools)
        {
            // `AsObject` throws if the stored schema text is not a JSON object, and the
            // null-forgiving `!` only silences the compiler's nullable warning.
            var schema = JsonNode.Parse(tool.ParametersSchema)!.AsObject();
            // The name is copied into a local so the handler lambda captures a fixed string for
            // that tool.
            string name = tool.Name;
            // Agent tools that write get the same " (문서를 고친다)" suffix as the hand-written ones, so
            // callers can tell mutating tools apart in one list. `WithFile` is called here with no
            // property names, and every call is forwarded to `CallAgentTool` with the name and
            // write flag.
            _tools[name] = new(name, tool.Description + (tool.Writes ? " (문서를 고친다)" : ""), WithFile(schema),
                (args, ct) => CallAgentTool(name, tool.Writes, args, ct));
        }
    }
}
