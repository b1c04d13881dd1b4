/*
 * Builds the tool set that an agent uses to read, measure and edit a presentation, and runs each
 * tool call against a working file through the ctx.Ppt service. Every handler takes the shared
 * context, the call's JSON arguments and a cancellation token, and returns a text reply meant for
 * the model. Editing handlers also update shared context state: ctx.Origins (which slides were
 * duplicated from where, and which were touched), ctx.Changes (a change log) and ctx.AddedShapes.
 * The line-measure, lint and baseline helpers compare the working slide with the same shape or
 * slide in ctx.BaselinePath, mapped through ctx.Origins, so a slide must be recorded as a
 * duplicate before later measurements can find its source.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using ValdeVo.Agent.Cards;
using ValdeVo.Models;
using ValdeVo.PowerPoint;
using ValdeVo.Schedule;
using ValdeVo.Services;

namespace ValdeVo.Agent.Tools;

/// <summary>
/// 연구과제 발표자료(국가연구개발사업 보고서) 작성을 위한 도구. 슬라이드를 읽고 재고 고치는 도구와,
/// 원문이 첨부되어 있으면 원문을 찾아 읽는 도구를 준다.
/// </summary>
public static class PptAgentTools
{
    /// <summary>
    /// Returns a fresh list on each call, so callers may add to it. The fourth AgentTool argument
    /// is true on the tools that add, change or remove content, including fill_cards, and false on
    /// the read, lint, render and finish tools.
    /// </summary>
    public static IReadOnlyList<AgentTool> Create(bool includeSources)
    {
        // Schemas are JSON text assembled by Schema. Tools that take a slide and a shape splice
        // the shared SlideShape fragment between "{" and the extra properties, so every such tool
        // describes slide and shape the same way.
        var tools = new List<AgentTool>
        {
            new AgentTool("list_slides", "작업 문서의 슬라이드 번호와 제목 목록", Schema(""), false, ListSlides),
            new AgentTool("list_shapes", "슬라이드의 도형 목록(그룹 안까지). 주소·위치·크기(pt)·텍스트 앞부분. 그림은 자른 양과 저장된 파일에 든 그림의 픽셀 크기도 준다. in_box를 주면 중심이 그 영역 안에 있는 도형만, type을 주면 그 종류만 보여 준다",
                Schema("""
                {"slide": {"type": "integer"},
                 "in_box": {"description": "영역 {left,top,width,height}(pt) 또는 도형 주소. 중심이 그 안에 있는 도형만"},
                 "type": {"type": "string", "enum": ["picture", "text", "table"], "description": "picture: 그림(그림 개체 틀 포함), text: 글이 있는 도형, table: 표"}}
                """, "slide"), false, ListShapes),
            new AgentTool("read_text", "도형의 문단 목록과 상자 높이·글자 크기. 문단 번호는 1부터",
                Schema("{" + SlideShape + "}", "slide", "shape"), false, ReadText),
            new AgentTool("read_table", "표의 칸 글을 행·열로 읽는다. 칸마다 주소 '표 주소 [R행C열]'을 함께 준다. 칸을 고칠 때는 그 주소를 set_paragraphs·set_texts·read_text의 shape에 그대로 쓴다",
                Schema("{" + SlideShape + "}", "slide", "shape"), false, ReadTable),
            new AgentTool("line_breaks", "PowerPoint가 실제로 나눈 줄. 각 줄 끝 유형: auto(자동 줄바꿈), enter(문단 끝), shift(Shift+Enter). 문구 길이를 맞출 때 쓰는 핵심 측정 도구",
                Schema("{" + SlideShape + "}", "slide", "shape"), false, LineBreaks),
            new AgentTool("duplicate_slide", "슬라이드를 복제해 after 번 슬라이드 뒤에 넣는다(after=0이면 맨 앞). 새 슬라이드 번호를 돌려주고 뒤 번호는 1씩 밀린다",
                Schema("""{"source": {"type": "integer"}, "after": {"type": "integer"}}""", "source", "after"), true, DuplicateSlide),
            new AgentTool("set_paragraphs", "도형의 문단 전체를 paragraphs로 바꾼다. 겹치는 문단은 서식을 유지하고 남으면 지우고 모자라면 덧붙인다. 문단 안 줄바꿈(Shift+Enter)은 \\n. 적용 후 줄 측정 결과를 돌려준다",
                Schema("{" + SlideShape + """, "paragraphs": {"type": "array", "items": {"type": "string"}}}""", "slide", "shape", "paragraphs"), true, SetParagraphs),
            new AgentTool("replace_text", "도형 안의 문자열을 바꾼다. 글자 크기가 섞인 제목처럼 서식을 지켜야 할 때 쓴다. 적용 후 줄 측정 결과를 돌려준다",
                Schema("{" + SlideShape + """, "find": {"type": "string"}, "replace": {"type": "string"}}""", "slide", "shape", "find", "replace"), true, ReplaceText),
            new AgentTool("rename_shape", "도형 이름을 바꾼다. 여러 개면 rename_shapes로 한 번에 바꾼다",
                Schema("{" + SlideShape + """, "new_name": {"type": "string"}}""", "slide", "shape", "new_name"), true, RenameShape),
            new AgentTool("rename_shapes", "한 슬라이드의 도형 이름을 한 번에 바꾼다. 카드마다 C{카드}_{역할} 이름을 붙일 때 쓴다(한 번 호출로 슬라이드 전체)",
                Schema("""
                {"slide": {"type": "integer"},
                 "items": {"type": "array", "items": {"type": "object",
                   "properties": {"shape": {"type": "string"}, "new_name": {"type": "string"}}, "required": ["shape", "new_name"]}}}
                """, "slide", "items"), true, RenameShapes),
            new AgentTool("set_texts", "여러 상자의 문단을 한 번에 바꾸고 상자마다 줄 측정 결과를 돌려준다. 카드 하나의 제목·개요·문제점·연구개발 내용을 한 번에 채울 때 쓴다",
                Schema("""
                {"slide": {"type": "integer"},
                 "items": {"type": "array", "items": {"type": "object",
                   "properties": {"shape": {"type": "string"}, "paragraphs": {"type": "array", "items": {"type": "string"}}},
                   "required": ["shape", "paragraphs"]}}}
                """, "slide", "items"), true, SetTexts),
            new AgentTool("remove_blank_lines", "슬라이드들의 글 상자에서 빈 줄(빈 문단)과 상자 끝에 남은 Enter를 지운다. '공백줄·빈 줄·빈 칸 삭제' 요청에 쓴다. 상자를 몰라도 슬라이드 번호만 주면 된다",
                Schema("""{"from_slide": {"type": "integer"}, "to_slide": {"type": "integer", "description": "없으면 from_slide 한 쪽"}}""", "from_slide"), true, RemoveBlankLines),
            new AgentTool("set_geometry", "도형 위치·크기(pt)를 바꾼다. 준 값만 바뀐다",
                Schema("{" + SlideShape + """, "left": {"type": "number"}, "top": {"type": "number"}, "width": {"type": "number"}, "height": {"type": "number"}}""", "slide", "shape"), true, SetGeometry),
            new AgentTool("delete_shape", "도형을 지운다. 그룹 이름(목록의 '그룹/이름' 중 앞부분)을 주면 그룹을 통째로 지운다. with_contents=true면 그 도형 영역 안에 든 도형(카드 안의 글 상자 등)도 함께 지운다. 카드 하나를 통째로 지울 때 쓴다",
                Schema("{" + SlideShape + """, "with_contents": {"type": "boolean"}}""", "slide", "shape"), true, DeleteShape),
            new AgentTool("add_text_shape", "도형(텍스트는 비워도 됨)을 추가한다. shape로 모양, align으로 정렬, line_color로 테두리. auto_width면 글자 폭에 맞추고 right_edge가 있으면 오른쪽 끝을 그 위치에 맞춘다",
                Schema("""
                {"slide": {"type": "integer"}, "text": {"type": "string"},
                 "left": {"type": "number"}, "top": {"type": "number"}, "width": {"type": "number"}, "height": {"type": "number"},
                 "name": {"type": "string"},
                 "shape": {"type": "string", "enum": ["rectangle", "rounded", "diamond", "ellipse", "triangle", "chevron", "pentagon", "right_arrow"]},
                 "rounded": {"type": "boolean"}, "fill_color": {"type": "string", "description": "#RRGGBB, 없으면 투명"},
                 "line_color": {"type": "string", "description": "#RRGGBB, 없으면 테두리 없음"}, "line_width": {"type": "number"},
                 "align": {"type": "string", "enum": ["left", "center", "right"]}, "padding": {"type": "number"},
                 "font_size": {"type": "number"}, "bold": {"type": "boolean"}, "font_color": {"type": "string"}, "font_name": {"type": "string"},
                 "auto_width": {"type": "boolean"}, "right_edge": {"type": "number"}}
                """, "slide", "left", "top", "width", "height"), true, AddTextShape),
            new AgentTool("add_line", "직선·화살표를 그린다. arrow는 none/end/start/both",
                Schema("""
                {"slide": {"type": "integer"}, "x1": {"type": "number"}, "y1": {"type": "number"}, "x2": {"type": "number"}, "y2": {"type": "number"},
                 "color": {"type": "string"}, "width": {"type": "number"}, "arrow": {"type": "string", "enum": ["none", "end", "start", "both"]},
                 "dashed": {"type": "boolean"}, "name": {"type": "string"}}
                """, "slide", "x1", "y1", "x2", "y2"), true, AddLine),
            new AgentTool("add_table", "PowerPoint 표를 만든다. rows는 행마다 칸 문자열 배열(병합으로 가려지는 칸은 \"\"). header_rows 행은 header_fill로 칠한다. merges로 칸을 합치고 cell_styles로 칸마다 색·굵기·정렬을 바꾼다(행·열 1부터). 실제 행 위치·열 위치를 돌려준다",
                Schema("""
                {"slide": {"type": "integer"}, "left": {"type": "number"}, "top": {"type": "number"}, "width": {"type": "number"},
                 "rows": {"type": "array", "items": {"type": "array", "items": {"type": "string"}}},
                 "col_widths": {"type": "array", "items": {"type": "number"}}, "row_height": {"type": "number"},
                 "font_size": {"type": "number"}, "header_rows": {"type": "integer"}, "header_fill": {"type": "string"},
                 "header_font_color": {"type": "string"}, "band_fill": {"type": "string"}, "border_color": {"type": "string"},
                 "col_aligns": {"type": "array", "items": {"type": "string", "enum": ["left", "center", "right"]}},
                 "merges": {"type": "array", "items": {"type": "object", "properties": {"row": {"type": "integer"}, "col": {"type": "integer"}, "row2": {"type": "integer"}, "col2": {"type": "integer"}}}},
                 "cell_styles": {"type": "array", "items": {"type": "object", "properties": {"row": {"type": "integer"}, "col": {"type": "integer"},
                   "fill": {"type": "string"}, "font_color": {"type": "string"}, "bold": {"type": "boolean"}, "align": {"type": "string"}}}},
                 "name": {"type": "string"}}
                """, "slide", "left", "top", "width", "rows"), true, AddTable),
            new AgentTool("group_shapes", "도형 여러 개를 그룹 하나로 묶는다(최상위 도형만). 그룹 이름을 돌려준다",
                Schema("""{"slide": {"type": "integer"}, "shapes": {"type": "array", "items": {"type": "string"}}, "name": {"type": "string"}}""", "slide", "shapes"), true, GroupShapes),
            new AgentTool("ungroup_shape", "그룹을 풀어 안의 도형을 낱개로 만든다",
                Schema("""{"slide": {"type": "integer"}, "shape": {"type": "string"}}""", "slide", "shape"), true, UngroupShape),
            new AgentTool("clear_slide", "슬라이드의 도형을 모두 지운다. keep에 준 도형(제목 등)만 남긴다. 그룹도 통째로 지운다",
                Schema("""{"slide": {"type": "integer"}, "keep": {"type": "array", "items": {"type": "string"}}}""", "slide"), true, ClearSlide),
            new AgentTool("new_blank_slide", "source 슬라이드를 after 뒤에 복제하고 제목·쪽 머리글만 남긴 빈 슬라이드를 만든다. keep을 주면 그 도형만 남긴다. 새 슬라이드 번호를 돌려준다",
                Schema("""{"source": {"type": "integer"}, "after": {"type": "integer"}, "keep": {"type": "array", "items": {"type": "string"}}, "title": {"type": "string"}}""", "source", "after"), true, NewBlankSlide),
            new AgentTool("draw_schedule", "일정 md(구분 ## 1. …, 하위 ### …, | 항목 | 시작 | 끝 | 표, 마일스톤은 번호 없는 ## 아래 | 이름 | 시점 |)로 일정표를 그린다. style: table(단계·항목·기간 칸+막대), gantt(막대 옆에 항목 이름), inbar(막대 안에 항목 이름). slide를 주면 그 슬라이드에, 아니면 template_slide를 after 뒤에 빈 슬라이드로 복제해 그린다. md에는 내용을, md_path에는 파일 경로를 준다",
                Schema("""
                {"md": {"type": "string"}, "md_path": {"type": "string"}, "style": {"type": "string", "enum": ["table", "gantt", "inbar"]},
                 "slide": {"type": "integer"}, "template_slide": {"type": "integer"}, "after": {"type": "integer"}, "title": {"type": "string"},
                 "left": {"type": "number"}, "top": {"type": "number"}, "width": {"type": "number"}, "height": {"type": "number"},
                 "palette": {"type": "array", "items": {"type": "string"}}, "accent": {"type": "string"}}
                """), true, DrawSchedule),
            new AgentTool("set_text_color", "도형 텍스트에서 find가 나오는 곳의 글자색을 바꾼다(#RRGGBB)",
                Schema("{" + SlideShape + """, "find": {"type": "string"}, "color": {"type": "string"}}""", "slide", "shape", "find", "color"), true, SetTextColor),
            new AgentTool("set_text_format", "도형 전체 텍스트 서식. 준 값만 바뀐다. spacing은 자간(pt)",
                Schema("{" + SlideShape + """, "size": {"type": "number"}, "bold": {"type": "boolean"}, "color": {"type": "string"}, "spacing": {"type": "number"}, "font_name": {"type": "string"}}""", "slide", "shape"), true, SetTextFormat),
            new AgentTool("lint_slide", "레이아웃 규칙 검사: 기준 슬라이드 대비 줄 수, 고아 단어, 넘침, 제목 균형, 같은 역할 상자 서식 차이, 추가 도형 겹침. baseline_slide를 주지 않으면 원본 파일의 같은 슬라이드(복제본이면 복제 원본)를 기준으로 쓰고, 기준과 같은(손대지 않은) 상자는 판정하지 않는다",
                Schema("""{"slide": {"type": "integer"}, "baseline_slide": {"type": "integer"}}""", "slide"), false, LintSlide),
            new AgentTool("render_slide", "슬라이드를 이미지로 렌더해 눈으로 확인한 설명을 돌려준다. question에 확인할 점을 적는다",
                Schema("""{"slide": {"type": "integer"}, "question": {"type": "string"}}""", "slide"), false, RenderSlide),
            new AgentTool("finish", "작업을 마친다. summary에 무엇을 바꿨는지 사용자에게 보고할 내용을 적는다",
                Schema("""{"summary": {"type": "string"}}""", "summary"), false, Finish),
            new AgentTool("fill_cards", "카드형 템플릿 슬라이드를 복제해 보고서들을 카드로 정리한다. 요청 해석·복제·남는 카드 삭제·패널 폭·이름·원문 요점·문안 작성·길이 맞춤을 한 번에 한다. 이런 요청은 다른 도구를 부르기 전에 이 도구를 먼저 한 번 부른다(슬라이드를 미리 복제하지 않는다). request에는 사용자 요청을 줄이지 말고 그대로 넣는다",
                Schema("""{"request": {"type": "string", "description": "사용자 요청 전문"}}"""), true, FillCards),
        };
        // The four source tools are registered only when includeSources is true. Their handlers
        // still throw AgentToolException when ctx.Sources is null, so they fail with a message
        // rather than a null dereference.
        if (includeSources)
        {
            // brief_source is added first so it appears before the lower-level outline, search and
            // read tools.
            tools.Add(new AgentTool("brief_source",
                "원문 한 문서에서 요약문·개요, 문제점·필요성, 연구개발 내용·목표 절을 찾아 읽고 요점만 정리해 돌려준다(쪽 번호 포함). 카드를 채울 때 문서마다 이것을 먼저 부른다. document는 D1 같은 별칭. focus로 원하는 항목을 바꿀 수 있다",
                Schema("""{"document": {"type": "string"}, "focus": {"type": "string"}}""", "document"),
                false, BriefSource));
            tools.Add(new AgentTool("source_outline", "첨부한 원문의 목차(절 제목과 시작 쪽). document를 비우면 문서 목록. 원문을 읽기 전에 먼저 본다",
                Schema("""{"document": {"type": "string"}}"""), false, SourceOutline));
            tools.Add(new AgentTool("search_source", "첨부한 원문 문서에서 관련 쪽을 찾는다. 결과는 문서명·쪽·〈절 제목〉·발췌",
                Schema("""{"query": {"type": "string"}, "limit": {"type": "integer"}}""", "query"),
                false, SearchSource));
            tools.Add(new AgentTool("read_source", "원문 문서의 쪽 범위를 읽는다",
                Schema("""{"document": {"type": "string"}, "from_page": {"type": "integer"}, "to_page": {"type": "integer"}}""", "document", "from_page"),
                false, ReadSource));
        }
        // With includeSources false the list holds only the presentation tools and fill_cards.
        // Fill_cards checks ctx.Sources itself.
        return tools;
    }

    /// <summary>어느 카드에도 들지 않는 도형을 모으는 자리.</summary>
    private static readonly ShapeEntry Outside = new ShapeEntry("", "", "", 0, 0, 0, 0, 0, false, "", 0, 0, 0, null);

    // ─── 공용 ───

    private static string Schema(string properties, params string[] required)
    {
        // An empty properties string becomes an empty object. For example, Schema("") yields
        // {"type": "object", "properties": {}, "required": []}, which is the schema list_slides
        // uses.
        var props = properties.Length == 0 ? "{}" : properties;
        // Each required name is quoted and comma-joined, so ("slide", "shape") becomes "slide",
        // "shape". Names are not escaped, so they must be plain identifiers.
        var req = string.Join(", ", required.Select(r => "\"" + r + "\""));
        return $"{{\"type\": \"object\", \"properties\": {props}, \"required\": [{req}]}}";
    }

    /// <summary>
    /// This is a bare property fragment with no surrounding braces, so it can be concatenated with
    /// other properties. Callers supply the braces and any leading comma for extra properties.
    /// </summary>
    private const string SlideShape = """
        "slide": {"type": "integer", "description": "슬라이드 번호(1부터)"},
        "shape": {"type": "string", "description": "도형 주소. list_shapes가 준 값을 그대로 쓴다"}
        """;

    // ─── 읽기 도구 ───

    private static async Task<string> ListSlides(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        // The PowerPoint call runs on a thread-pool task so the handler stays asynchronous. The
        // token only cancels the wait, not work already started.
        var slides = await Task.Run(() => ctx.Ppt.ListSlides(ctx.WorkingPath), ct);
        var sb = new StringBuilder($"슬라이드 {slides.Count}장\n");
        foreach (var (index, title) in slides)
        {
            sb.Append($"{index}. {(string.IsNullOrWhiteSpace(title) ? "(제목 없음)" : title)}");
            // Slides that ctx.Origins knows were duplicated get their source slide number
            // appended. This lets the model tell copies from originals after numbering has
            // shifted.
            if (ctx.Origins.BaselineOf(index) is { } origin)
            {
                sb.Append($" [← {origin}쪽 복제]");
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Filters are applied in a fixed order: first the in_box region, then the type. Each applied
    /// filter adds a label to used, so the reply states what was hidden.
    /// </summary>
    private static async Task<string> ListShapes(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shapes = await Task.Run(() => ctx.Ppt.ListShapes(ctx.WorkingPath, slide), ct);
        var used = new List<string>();

        // An explicit JSON null is treated the same as an absent in_box.
        if (args.TryGetProperty("in_box", out var box) && box.ValueKind != JsonValueKind.Null)
        {
            var (region, label) = BoxOf(box, shapes, slide);
            // The shape named by in_box is excluded by comparing each address with the returned
            // label. For a numeric region, the label is a coordinate string such as "10,20
            // 300×400", which does not match an address, so nothing extra is removed.
            shapes = shapes.Where(s => s.Address != label && CenterInside(s, region)).ToList();
            used.Add("영역 " + label);
        }

        // The type value is trimmed and lower-cased before matching, so " Picture" works. An empty
        // string applies no filter.
        var kind = ToolArgs.OptionalString(args, "type")?.Trim().ToLowerInvariant();
        if (kind is { Length: > 0 })
        {
            // A table is recognised by TableRows > 0, a picture by a non-null Picture, and a text
            // shape by HasText. A shape can pass more than one of these tests. Any other value
            // throws before the list is formatted.
            Func<ShapeEntry, bool> pick = kind switch
            {
                "picture" => s => s.Picture is not null,
                "text" => s => s.HasText,
                "table" => s => s.TableRows > 0,
                _ => throw new AgentToolException("type은 picture·text·table 중 하나입니다."),
            };
            shapes = shapes.Where(pick).ToList();
            used.Add("종류 " + kind);
        }

        var listed = FormatShapeList(slide, shapes);
        return used.Count == 0 ? listed : $"[걸러 봄: {string.Join(", ", used)}]\n{listed}";
    }

    /// <summary>
    /// in_box는 영역 숫자이거나 도형 주소다. 도형을 주면 그 도형의 범위를 쓰고, 그 도형은 결과에서 뺀다.
    /// </summary>
    private static ((float Left, float Top, float Width, float Height), string) BoxOf(JsonElement arg, IReadOnlyList<ShapeEntry> shapes, int slide)
    {
        // Need turns a missing coordinate into a tool error that names the missing field, for
        // example in_box.width.
        float Need(string n) => ToolArgs.OptionalFloat(arg, n) ?? throw new AgentToolException($"in_box.{n}가 필요합니다.");

        // A string is looked up by exact address first, then by name. The address form therefore
        // wins when one shape's name equals another shape's address.
        if (arg.ValueKind == JsonValueKind.String)
        {
            var address = arg.GetString()!.Trim();
            var found = shapes.FirstOrDefault(s => s.Address == address) ?? shapes.FirstOrDefault(s => s.Name == address)
                        ?? throw new AgentToolException($"{slide}쪽에서 도형 '{address}'를 찾지 못했습니다.");
            // The address, not the name the caller gave, is returned as the label. ListShapes
            // compares against it to drop the box shape itself from the result.
            return ((found.Left, found.Top, found.Width, found.Height), found.Address);
        }
        if (arg.ValueKind != JsonValueKind.Object)
        {
            throw new AgentToolException("in_box는 {left,top,width,height} 또는 도형 주소입니다.");
        }
        (float Left, float Top, float Width, float Height) region = (Need("left"), Need("top"), Need("width"), Need("height"));
        // Numbers are printed with at most one decimal, so a 120.25-wide box shows as 120.3.
        return (region, $"{region.Left:0.#},{region.Top:0.#} {region.Width:0.#}×{region.Height:0.#}");
    }

    private static bool CenterInside(ShapeEntry s, (float Left, float Top, float Width, float Height) box)
    {
        // Only the shape's centre is tested, with inclusive edges. A shape at left 10 with width
        // 20 has cx 20, which counts as inside a box whose right edge is exactly 20, even if most
        // of the shape sticks out.
        var cx = s.Left + s.Width / 2f;
        var cy = s.Top + s.Height / 2f;
        return cx >= box.Left && cx <= box.Left + box.Width && cy >= box.Top && cy <= box.Top + box.Height;
    }

    /// <summary>
    /// 모델에 보내는 도형 목록이다. 카드(글 없는 큰 패널)를 먼저 찾아 카드마다 그 안에 든 도형을 묶어 보여 주고,
    /// 어느 카드에도 들지 않는 도형은 "카드 밖"에 모은다.
    /// </summary>
    public static string FormatShapeList(int slide, IReadOnlyList<ShapeEntry> shapes)
    {
        // widest is the widest shape on the slide, usually a full-width background or title bar.
        // Cards must be narrower than 60% of it, so that full-width shape can never become a card.
        var widest = shapes.Count == 0 ? 0f : shapes.Max(s => s.Width);
        // A card is a text-free shape at least 150pt tall and 80pt wide. For example, with widest
        // 960, a 300×400 empty panel is a card, while a 600-wide panel is not (600 ≥ 576). Cards
        // are numbered left to right, then top to bottom.
        var cards = shapes
            .Where(s => !s.HasText && s.Height >= 150 && s.Width >= 80 && s.Width < widest * 0.6)
            .OrderBy(s => s.Left).ThenBy(s => s.Top).ToList();
        var sb = new StringBuilder(
            $"{slide}쪽 도형 {shapes.Count}개 (주소 (이름) | left,top width×height | 텍스트 앞 60자, ¶ 문단 경계, ↵ Shift+Enter)\n" +
            "이름이 겹치는 도형은 @숫자 주소로 가리킨다. 이 주소는 다른 도형 이름을 바꿔도 변하지 않는다.\n" +
            "미리보기는 원문이 아니다. 문구를 바꾸기 전에 read_text로 원문을 확인한다. (소제목) 상자는 보통 그대로 둔다.\n");

        // 도형마다 중심을 품은 카드 중 가장 작은 카드에 넣는다.
        ShapeEntry? OwnerOf(ShapeEntry shape)
        {
            // A shape belongs to the smallest-area card that contains its centre, so a shape
            // inside nested panels goes to the inner panel. A card never owns itself.
            var cx = shape.Left + shape.Width / 2f;
            var cy = shape.Top + shape.Height / 2f;
            return cards.Where(c => !ReferenceEquals(c, shape) && cx >= c.Left && cx <= c.Left + c.Width && cy >= c.Top && cy <= c.Top + c.Height)
                        .OrderBy(c => c.Width * c.Height).FirstOrDefault();
        }

        // Cards are removed before grouping, so a card nested in another card is listed only as
        // its own [카드 n] header. Shapes with no owner have a null group key, and they are stored
        // under Outside because a dictionary key cannot be null.
        var inCard = shapes.Where(s => !cards.Contains(s))
            .GroupBy(OwnerOf)
            .ToDictionary(g => g.Key ?? Outside, g => g.ToList());

        for (var i = 0; i < cards.Count; i++)
        {
            var card = cards[i];
            // The name is shown in parentheses only when it differs from the address, which
            // happens when the address is an @Id form.
            sb.Append($"[카드 {i + 1}] {card.Address}{(card.Address != card.Name ? " (" + card.Name + ")" : "")} | {card.Left:0.#},{card.Top:0.#} {card.Width:0.#}×{card.Height:0.#}\n");
            // A card with no shapes inside still prints its header, with an empty list. Contents
            // are sorted top to bottom, then left to right.
            foreach (var shape in inCard.GetValueOrDefault(card, new List<ShapeEntry>()).OrderBy(s => s.Top).ThenBy(s => s.Left))
            {
                AppendShape(shape);
            }
        }
        var outside = inCard.GetValueOrDefault(Outside);
        if (outside is { Count: > 0 })
        {
            // The "[카드 밖]" heading is written only when at least one card exists. On a slide
            // without cards, the plain list carries no heading.
            sb.Append(cards.Count > 0 ? "[카드 밖]\n" : "");
            foreach (var shape in outside.OrderBy(s => s.Top).ThenBy(s => s.Left))
            {
                AppendShape(shape);
            }
        }

        // This local function appends to sb, so it writes to the same builder and keeps the
        // running order of the card sections.
        void AppendShape(ShapeEntry s)
        {
            sb.Append($"  {s.Address}");
            if (s.Address != s.Name)
            {
                sb.Append($" ({s.Name})");
            }
            sb.Append($" | {s.Left:0.#},{s.Top:0.#} {s.Width:0.#}×{s.Height:0.#}");
            if (s.HasText)
            {
                // 낮고 글이 짧은 한 문단 상자는 소제목으로 표시한다.
                bool isSubtitle = s.Height <= 22f && s.TextPreview.Length <= 10 && !s.TextPreview.Contains('¶');
                sb.Append(isSubtitle ? " | (소제목) " : " | ").Append(s.TextPreview);
            }
            if (s.TableRows > 0)
            {
                sb.Append($" | 표 {s.TableRows}행×{s.TableColumns}열 (read_table로 칸을 읽는다)");
            }
            if (s.Picture is { } picture)
            {
                sb.Append(" | 그림");
                // Crop.IsNone decides between the uncropped note and the crop value's own text
                // form.
                sb.Append(picture.Crop.IsNone ? " 자르지 않음" : $" 잘림 {picture.Crop}");
                if (picture.PixelWidth is { } pw && picture.PixelHeight is { } ph)
                {
                    sb.Append($" · 문서에 든 그림 {pw}×{ph}px");
                }
                var source = picture.SourcePath;
                if (source is { Length: > 0 })
                {
                    sb.Append($" · 원본 파일 {Path.GetFileName(source)}");
                }
                if (picture.PixelWidth is { } w)
                {
                    // EffectiveDpi receives the stored pixel width, the shape's on-slide width in
                    // points and the crop. A result of 0 or less means no value could be computed,
                    // and then nothing is printed.
                    var dpi = PictureFitter.EffectiveDpi(w, s.Width, picture.Crop);
                    if (dpi > 0)
                    {
                        // 150dpi 미만이면 낮다고 표시한다.
                        sb.Append($" · 약 {dpi:0}dpi{(dpi < 150 ? "(낮음)" : "")}");
                    }
                }
                // Placed holds the placement recorded for the picture. When it is present and
                // Differences returns non-null, the reply reports that the user changed the
                // picture's box or crop.
                var changed = picture.Placed?.Differences(new BoxF(s.Left, s.Top, s.Width, s.Height), picture.Crop);
                if (changed is not null)
                {
                    sb.Append($" · 사용자가 바꿈({changed})");
                }
                if (picture.Credit is { } credit)
                {
                    sb.Append($" · 출처 {credit}" + (picture.License is { } license ? " (" + license + ")" : ""));
                }
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    private static async Task<string> ReadText(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shape = ToolArgs.String(args, "shape");
        // A null result means the shape was not found or has no text, and it becomes a tool error
        // that points the model to list_shapes.
        var info = await Task.Run(() => ctx.Ppt.GetShapeInfo(ctx.WorkingPath, slide, shape), ct)
                   ?? throw new AgentToolException($"{slide}쪽에서 텍스트 도형 '{shape}'를 찾지 못했습니다. list_shapes로 주소를 확인하세요.");

        var sb = new StringBuilder(
            $"{shape}: 글자 {info.FontSize:0.#}pt, 상자 높이 {info.BoxHeight:0.#}pt, 텍스트 높이 {info.BoundHeight:0.#}pt, " +
            $"{info.LineCount}줄{(info.IsOverflow ? " (넘침)" : "")}\n");
        // Paragraphs in FullText are separated by \r, and the trailing \r is trimmed first so no
        // empty last paragraph appears. Example: "A\vB\rC\r" gives [1] A\nB and [2] C, with \v
        // shown as \n to match how set_paragraphs takes line breaks.
        var paragraphs = info.FullText.TrimEnd('\r').Split('\r');
        for (var i = 0; i < paragraphs.Length; i++)
        {
            // \n은 문단 안 줄바꿈(Shift+Enter)이다.
            sb.Append($"[{i + 1}] {paragraphs[i].Replace("\v", "\\n")}\n");
        }
        return sb.ToString();
    }

    private static async Task<string> ReadTable(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shape = ToolArgs.String(args, "shape");
        // Rows come back as lists of cell strings. FormatTable does all the formatting, so the
        // same layout can be reused elsewhere.
        var rows = await Task.Run(() => ctx.Ppt.ReadTable(ctx.WorkingPath, slide, shape), ct);
        return FormatTable(shape, rows);
    }

    /// <summary>표를 행마다, 칸마다 주소와 함께 적는다.</summary>
    public static string FormatTable(string address, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // Rows can have different lengths, so the column count is the longest row. An empty table
        // reports 0 rows × 0 columns and prints no cells.
        var columns = rows.Count == 0 ? 0 : rows.Max(r => r.Count);
        var sb = new StringBuilder($"{address}: 표 {rows.Count}행×{columns}열. 병합된 칸은 합쳐진 칸마다 같은 글이 나온다\n");
        for (var r = 0; r < rows.Count; r++)
        {
            sb.Append($"R{r + 1}\n");
            for (var col = 0; col < rows[r].Count; col++)
            {
                // A trailing paragraph mark is dropped, inner paragraph breaks become " ¶ " and
                // soft breaks become " ↵ ". A cell "a\rb\r" shows as "a ¶ b".
                var cell = rows[r][col].TrimEnd('\r').Replace("\r", " ¶ ").Replace("\v", " ↵ ");
                // The address is written in the "address [RrCc]" form that the read_table
                // description tells the model to pass back as a shape to the text tools.
                sb.Append($"  {address} [R{r + 1}C{col + 1}] | {(cell.Length == 0 ? "(빈 칸)" : cell)}\n");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// PowerPoint가 나눈 줄을 돌려준다. 기준 슬라이드(원본)의 같은 도형 줄 수를 알 수 있으면 함께 적는다.
    /// </summary>
    private static async Task<string> LineBreaks(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shape = ToolArgs.String(args, "shape");
        // Delegates to MeasureAsync, which the editing tools also call, so both give the same
        // report after an edit.
        return await MeasureAsync(ctx, slide, shape, ct);
    }

    internal static async Task<string> MeasureAsync(AgentToolContext ctx, int slide, string shape, CancellationToken ct)
    {
        // An empty line list covers both a missing shape and an empty text box, and both give the
        // same reply.
        var lines = await Task.Run(() => ctx.Ppt.GetTextLineBreaks(ctx.WorkingPath, slide, shape), ct);
        if (lines.Count == 0)
        {
            return $"{shape}: 텍스트 없음(또는 도형을 찾지 못함)";
        }

        // The baseline is the line count of the same shape in the original file, or null. Up to
        // the baseline, the reply says "within"; above it, ExcessHint adds its own remark.
        var baseline = await BaselineLineCountAsync(ctx, slide, shape, ct);
        var delta = baseline is { } b
            ? (lines.Count <= b ? $" (기준 {b}줄 이내)" : $" (기준 {b}줄{ValdeVo.PowerPoint.LayoutLint.ExcessHint(lines, b)})")
            : "";

        var sb = new StringBuilder($"{shape}: {lines.Count}줄{delta}\n");
        // Paragraph numbers start at 1 and advance after each Enter line. Lines of types [auto,
        // enter, shift, end] are labelled paragraph 1, 1, 2, 2, because a Shift+Enter stays inside
        // its paragraph.
        var paragraph = 1;
        foreach (var line in lines)
        {
            // Any break type other than the three listed, such as the last line, is labelled
            // "end".
            var kind = line.BreakType switch
            {
                LineBreakType.AutoWrap => "auto",
                LineBreakType.Enter => "enter",
                LineBreakType.ShiftEnter => "shift",
                _ => "end",
            };
            sb.Append($"{line.LineNumber}. (문단{paragraph}) {line.Text} [{kind}]\n");
            if (line.BreakType == LineBreakType.Enter)
            {
                paragraph++;
            }
        }
        return sb.ToString();
    }

    /// <summary>원본 파일에서 같은 도형의 줄 수를 읽는다. 원본이 없거나 읽지 못하면 null.
    /// 이름은 작업 중 바뀔 수 있으니 작업 문서에서 찾은 도형의 @Id 주소로 원본을 찾는다.</summary>
    private static async Task<int?> BaselineLineCountAsync(AgentToolContext ctx, int slide, string shape, CancellationToken ct)
    {
        // Without an original file there is nothing to compare against, and the caller prints no
        // baseline note.
        var original = ctx.BaselinePath;
        if (original is null)
        {
            return null;
        }
        try
        {
            var baselineAddress = shape;
            // An address already in @Id form is used as is. A name or other address is resolved in
            // the working file to its numeric Id, because a name may have been changed by
            // rename_shape.
            if (!shape.StartsWith('@'))
            {
                var current = (await Task.Run(() => ctx.Ppt.ListShapes(ctx.WorkingPath, slide), ct)).FirstOrDefault(e => e.Address == shape || e.Name == shape);
                if (current is { Id: > 0 })
                {
                    baselineAddress = $"@{current.Id}"; // 원본의 도형 Id는 복제본과 같다
                }
            }

            // OriginalIndexOf maps the working slide number to its position in the original file.
            // This mapping keeps working after slides were inserted or duplicated.
            var lines = await Task.Run(() => ctx.Ppt.GetTextLineBreaks(original, ctx.Origins.OriginalIndexOf(slide), baselineAddress), ct);
            // Zero lines in the original count as no baseline rather than as a baseline of 0.
            return lines.Count > 0 ? lines.Count : null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so a cancelled call stops. Every other failure to read the
            // original turns into "no baseline", so measurement still succeeds.
            throw;
        }
        catch
        {
            return null;
        }
    }

    // ─── 쓰기 도구 ───

    private static async Task<string> DuplicateSlide(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var source = ToolArgs.Int(args, "source");
        var after = ToolArgs.Int(args, "after");
        // ctx.Ppt.DuplicateSlide returns the new slide's number. That number, not after + 1, is
        // what gets recorded and reported.
        var newIndex = await Task.Run(() => ctx.Ppt.DuplicateSlide(ctx.WorkingPath, source, after), ct);
        // Recording the source lets ListSlides, LintAsync and BaselineLineCountAsync map the copy
        // back to its source slide.
        ctx.Origins.RecordDuplicate(source, newIndex);
        ctx.Changes.Add($"{source}쪽을 복제해 {newIndex}쪽으로 추가");
        return $"{source}쪽을 복제해 {newIndex}쪽에 넣었습니다. {newIndex}쪽 이후 기존 슬라이드 번호는 1씩 밀렸습니다.";
    }

    private static Task<string> SetParagraphs(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shape = ToolArgs.String(args, "shape");
        var paragraphs = ToolArgs.StringArray(args, "paragraphs");
        // SplitPilcrows runs before FillAsync, so set_paragraphs and set_texts read ¶ in an item
        // the same way.
        return FillAsync(ctx, slide, shape, ParagraphFitPlanner.SplitPilcrows(paragraphs), ct);
    }

    /// <summary>여러 상자를 한 번에 채운다. 한 상자가 실패해도 나머지는 계속한다.</summary>
    private static async Task<string> SetTexts(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var sb = new StringBuilder();
        // Items are filled one after another and each reply is appended in order. A shape that
        // fails leaves the earlier and later shapes' edits in place.
        foreach (var item in ToolArgs.ObjectArray(args, "items"))
        {
            // The shape is read outside the try, so a missing shape field aborts the whole call
            // instead of being reported per item.
            var shape = ToolArgs.String(item, "shape");
            try
            {
                var paragraphs = ToolArgs.StringArray(item, "paragraphs");
                sb.Append(await FillAsync(ctx, slide, shape, ParagraphFitPlanner.SplitPilcrows(paragraphs), ct));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (ex is not PptUserInterventionException)
            {
                // 실패한 상자만 보고한다.
                sb.Append($"{shape}: 오류 — {ex.GetBaseException().Message}\n");
            }
        }
        return sb.ToString();
    }

    private static async Task<string> RenameShapes(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var done = new List<string>();
        var failed = new List<string>();
        foreach (var item in ToolArgs.ObjectArray(args, "items"))
        {
            var shape = ToolArgs.String(item, "shape");
            var name = ToolArgs.String(item, "new_name");
            // An item whose new name equals its current address or name text is skipped and
            // counted neither as done nor as failed.
            if (shape == name)
            {
                continue;
            }
            try
            {
                await Task.Run(() => ctx.Ppt.RenameShape(ctx.WorkingPath, slide, shape, name), ct);
                done.Add($"{shape}→{name}");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (ex is not PptUserInterventionException)
            {
                failed.Add($"{shape}: {ex.GetBaseException().Message}");
            }
        }
        // The slide is marked touched and logged only when at least one rename worked, so an
        // all-failed call leaves ctx.Origins unchanged.
        if (done.Count > 0)
        {
            ctx.Origins.MarkTouched(slide);
            ctx.Changes.Add($"{slide}쪽 도형 {done.Count}개 이름 변경");
        }
        return $"{done.Count}개 이름을 바꿨습니다." + (failed.Count == 0 ? "" : "\n실패:\n" + string.Join("\n", failed));
    }

    /// <summary>'공백줄·빈 줄·빈 칸 삭제' 요청을 슬라이드 범위에 한 번에 적용한다.</summary>
    private static async Task<string> RemoveBlankLines(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var from = ToolArgs.Int(args, "from_slide");
        // to_slide defaults to from_slide, and a reversed range is swapped, so (5, 3) processes
        // slides 3 through 5.
        var to = ToolArgs.OptionalInt(args, "to_slide") ?? from;
        if (to < from)
        {
            (from, to) = (to, from);
        }

        var report = new StringBuilder();
        var total = 0;
        for (var slide = from; slide <= to; slide++)
        {
            var shapes = await Task.Run(() => ctx.Ppt.ListShapes(ctx.WorkingPath, slide), ct);
            var edits = new List<ParagraphEdit>();
            var count = 0;
            // Only shapes with text are read. Each one's FullText is planned separately, and the
            // edits for a whole slide are applied in one SetParagraphTexts call.
            foreach (var shape in shapes.Where(s => s.HasText))
            {
                var info = await Task.Run(() => ctx.Ppt.GetShapeInfo(ctx.WorkingPath, slide, shape.Address), ct);
                if (info is null || string.IsNullOrWhiteSpace(info.FullText))
                {
                    continue;
                }
                var (plan, planned) = BlankLinePlan(slide, shape.Address, info.FullText);
                if (planned != 0)
                {
                    edits.AddRange(plan);
                    count += planned;
                }
            }
            if (edits.Count == 0)
            {
                continue;
            }

            // markRed is false, so the edited text is not marked in red. Failures from the batch
            // are listed under the slide, but count is not reduced by them.
            var result = await Task.Run(() => ctx.Ppt.SetParagraphTexts(ctx.WorkingPath, edits, markRed: false), ct);
            ctx.Origins.MarkTouched(slide);
            ctx.Changes.Add($"{slide}쪽 빈 줄 {count}개 삭제");
            report.Append($"{slide}쪽: 빈 줄 {count}개 삭제\n");
            foreach (var failure in result.Failures)
            {
                report.Append($"  실패: {failure}\n");
            }
            total += count;
        }

        // When no slide had anything to delete, one summary line replaces the empty report.
        return total == 0 ? $"{from}~{to}쪽에 지울 빈 줄이 없습니다." : report.ToString();
    }

    /// <summary>
    /// 글 상자의 빈 문단을 지우는 편집 목록과 지울 빈 줄 수를 돌려준다. 상자 끝에 남은 Enter도 센다.
    /// 문단이 모두 비었으면 손대지 않는다.
    /// </summary>
    public static (IReadOnlyList<ParagraphEdit>, int) BlankLinePlan(int slide, string address, string fullText)
    {
        // FullText is split on \r paragraph marks. A trailing \r produces an empty last element,
        // and it is counted as a leftover Enter rather than as a paragraph.
        var paragraphs = fullText.Split('\r');
        var trailing = paragraphs.Length > 1 && paragraphs[^1].Length == 0;
        var count = trailing ? paragraphs.Length - 1 : paragraphs.Length;
        var emptyTail = 0;
        // This counts blank paragraphs from the end backwards. When every paragraph is blank,
        // emptyTail equals count and the box is left alone. Example: "\r\r" splits to three
        // empties, count 2, emptyTail 2.
        for (var i = count - 1; i >= 0 && string.IsNullOrWhiteSpace(paragraphs[i]); i--)
        {
            emptyTail++;
        }
        if (emptyTail == count)
        {
            return ([], 0); // 빈 상자
        }
        var edits = new List<ParagraphEdit>();
        // Every blank or whitespace-only paragraph gets a Delete edit with its 1-based position in
        // the current text. Example: "A\r\rB\r" gives a Delete for paragraph 2.
        for (var i = 0; i < count; i++)
        {
            if (string.IsNullOrWhiteSpace(paragraphs[i]))
            {
                edits.Add(new ParagraphEdit(slide, address, i + 1, "", ParagraphEditKind.Delete));
            }
        }
        // The trailing Enter adds one to the count even though it has no Delete edit of its own.
        // The example "A\r\rB\r" plans 2.
        var planned = edits.Count + (trailing ? 1 : 0);
        // Example: "A\r" has no blank paragraphs but has a trailing Enter. A single Replace of
        // paragraph 1 with "A" is planned so the batch is not empty, and planned is 1.
        if (trailing && edits.Count == 0)
        {
            // 끝의 Enter만 남은 경우 첫 문단을 그대로 다시 넣는다.
            edits.Add(new ParagraphEdit(slide, address, 1, paragraphs[0], ParagraphEditKind.Replace));
        }

        return (edits, planned);
    }

    /// <summary>
    /// 도형의 문단을 새 문단으로 바꾸고 줄 측정 결과를 돌려준다.
    /// ¶는 문단 나누기로 읽힌다(<see cref="ParagraphFitPlanner.SplitPilcrows"/>).
    /// </summary>
    private static async Task<string> FillAsync(AgentToolContext ctx, int slide, string shape,
        IReadOnlyList<string> paragraphs, CancellationToken ct)
    {
        // An empty list is refused rather than clearing the box, and the message points the model
        // to delete_shape instead.
        if (paragraphs.Count == 0)
        {
            throw new AgentToolException("paragraphs가 비었습니다. 지우려면 delete_shape를 쓰세요.");
        }

        var info = await Task.Run(() => ctx.Ppt.GetShapeInfo(ctx.WorkingPath, slide, shape), ct)
            ?? throw new AgentToolException($"{slide}쪽에서 텍스트 도형 '{shape}'를 찾지 못했습니다.");

        // The planner gets the current paragraph count, so it can reuse overlapping paragraphs and
        // add or drop the rest, as the set_paragraphs description states.
        var edits = ParagraphFitPlanner.Plan(slide, shape, ParagraphFitPlanner.CountParagraphs(info.FullText), paragraphs);

        // The slide is marked touched and the change logged even when some edits failed. Those
        // failures come first in the reply, ahead of the new line measurement.
        var result = await Task.Run(() => ctx.Ppt.SetParagraphTexts(ctx.WorkingPath, edits, markRed: false), ct);
        ctx.Origins.MarkTouched(slide);
        ctx.Changes.Add($"{slide}쪽 {shape} 문단 {paragraphs.Count}개로 교체");
        var failed = result.Failures.Count == 0 ? "" : "실패:\n" + string.Join("\n", result.Failures) + "\n";
        return failed + await MeasureAsync(ctx, slide, shape, ct);
    }

    private static async Task<string> ReplaceText(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shape = ToolArgs.String(args, "shape");
        var find = ToolArgs.String(args, "find");
        // A missing replace means an empty string, so replace_text can also delete the found text.
        var replace = ToolArgs.OptionalString(args, "replace") ?? "";
        // 문단 경계는 넘어 바꾸지 않는다. 여러 문단을 고칠 때는 set_paragraphs를 쓴다.
        if (find.Contains('\n') || find.Contains('\r') || find.Contains('¶'))
        {
            throw new AgentToolException("replace_text는 문단 경계를 넘어 바꿀 수 없습니다. 여러 문단을 고치려면 set_paragraphs로 문단 전체를 다시 넣으세요.");
        }

        // Only the replacement is normalized. find is passed as given and must match the current
        // text, which read_text shows.
        var count = await Task.Run(() => ctx.Ppt.ReplaceTextInShape(ctx.WorkingPath, slide, shape, find, ParagraphFitPlanner.NormalizeParagraph(replace)), ct);
        // Zero matches raise an error, so nothing is logged or marked touched for a replacement
        // that did nothing.
        if (count == 0)
        {
            throw new AgentToolException($"'{find}'를 {shape}에서 찾지 못했습니다. read_text로 현재 문구를 확인하세요.");
        }

        ctx.Origins.MarkTouched(slide);
        ctx.Changes.Add($"{slide}쪽 {shape} '{find}' → '{replace}' {count}곳");
        return $"{count}곳 바꿈\n" + await MeasureAsync(ctx, slide, shape, ct);
    }

    private static async Task<string> RenameShape(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shape = ToolArgs.String(args, "shape");
        var name = ToolArgs.String(args, "new_name");
        // When the names are identical the call returns without touching ctx.Origins or the change
        // log.
        if (shape == name)
        {
            return $"이미 '{name}'입니다.";
        }
        await Task.Run(() => ctx.Ppt.RenameShape(ctx.WorkingPath, slide, shape, name), ct);
        ctx.Origins.MarkTouched(slide);
        ctx.Changes.Add($"{slide}쪽 {shape} 이름 → {name}");
        return $"{shape} → {name}";
    }

    private static async Task<string> SetGeometry(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shape = ToolArgs.String(args, "shape");
        var geometry = new ShapeGeometry(
            ToolArgs.OptionalFloat(args, "left"),
            ToolArgs.OptionalFloat(args, "top"),
            ToolArgs.OptionalFloat(args, "width"),
            ToolArgs.OptionalFloat(args, "height"));
        // At least one of the four values must be given. Any value left null stays unchanged, as
        // the tool description says.
        if (geometry == new ShapeGeometry(null, null, null, null))
        {
            throw new AgentToolException("left/top/width/height 중 하나는 있어야 합니다.");
        }

        await Task.Run(() => ctx.Ppt.SetShapeGeometry(ctx.WorkingPath, slide, shape, geometry), ct);
        ctx.Origins.MarkTouched(slide);
        ctx.Changes.Add($"{slide}쪽 {shape} 위치·크기 변경");
        return $"{shape} 배치를 바꿨습니다.";
    }

    /// <summary>
    /// 도형을 지운다. 그룹 이름을 주면 그룹을 통째로 지운다.
    /// with_contents=true면 그 도형 영역 안에 든 도형도 함께 지운다.
    /// </summary>
    private static async Task<string> DeleteShape(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shape = ToolArgs.String(args, "shape");
        var targets = new List<string> { shape };
        // With with_contents, the container is found in a fresh list by address or name, and every
        // smaller shape whose centre lies inside it is added. Contents are named by @Id when they
        // have one, so deleting earlier shapes cannot change how later ones are found.
        if (ToolArgs.OptionalBool(args, "with_contents") == true)
        {
            var shapes = await Task.Run(() => ctx.Ppt.ListShapes(ctx.WorkingPath, slide), ct);
            var container = shapes.FirstOrDefault(s => s.Address == shape || s.Name == shape)
                            ?? throw new AgentToolException($"{slide}쪽에서 도형 '{shape}'를 찾지 못했습니다.");
            targets.AddRange(InsideOf(container, shapes).Select(s => s.Id > 0 ? $"@{s.Id}" : s.Address));
        }

        // 안에 든 도형부터 지운다.
        foreach (var target in targets.AsEnumerable().Reverse())
        {
            await Task.Run(() => ctx.Ppt.DeleteShape(ctx.WorkingPath, slide, target), ct);
        }

        ctx.Origins.MarkTouched(slide);
        // Only the named shape is removed from AddedShapes. Shapes deleted as contents stay listed
        // there.
        ctx.AddedShapes.Remove((slide, shape));
        ctx.Changes.Add(targets.Count == 1 ? $"{slide}쪽 {shape} 삭제" : $"{slide}쪽 {shape}와 안의 도형 {targets.Count - 1}개 삭제");
        return targets.Count == 1 ? $"{shape}를 지웠습니다." : $"{shape}와 그 안의 도형 {targets.Count - 1}개를 지웠습니다.";
    }

    /// <summary>가운데가 그 안에 들고 그보다 작은 도형.</summary>
    public static IReadOnlyList<ShapeEntry> InsideOf(ShapeEntry container, IReadOnlyList<ShapeEntry> shapes)
        => shapes.Where(s => !ReferenceEquals(s, container) && s.Address != container.Address
                             && s.Left + s.Width / 2f >= container.Left && s.Left + s.Width / 2f <= container.Left + container.Width
                             && s.Top + s.Height / 2f >= container.Top && s.Top + s.Height / 2f <= container.Top + container.Height
                             && s.Width * s.Height < container.Width * container.Height)
                  .ToList();

    private static async Task<string> AddTextShape(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        // An explicit shape kind wins over rounded. rounded = true only matters when no shape is
        // given, and it then picks RoundedRectangle.
        var kind = ToolArgs.OptionalString(args, "shape") is { } shape ? ParseKind(shape)
            : ToolArgs.OptionalBool(args, "rounded") == true ? TextShapeKind.RoundedRectangle
            : TextShapeKind.Rectangle;
        // Missing arguments fall back to fixed values: position 0,0, size 100×20, 10pt black text,
        // padding 8, line width 0.75, left alignment. A null fill or line color is passed on as
        // null.
        var request = new TextShapeRequest(
            Text: ToolArgs.OptionalString(args, "text") ?? "",
            Left: ToolArgs.OptionalFloat(args, "left") ?? 0,
            Top: ToolArgs.OptionalFloat(args, "top") ?? 0,
            Width: ToolArgs.OptionalFloat(args, "width") ?? 100,
            Height: ToolArgs.OptionalFloat(args, "height") ?? 20,
            Name: ToolArgs.OptionalString(args, "name"),
            Kind: kind,
            FillColor: ToolArgs.OptionalString(args, "fill_color"),
            FontName: ToolArgs.OptionalString(args, "font_name") ?? "",
            FontSize: ToolArgs.OptionalFloat(args, "font_size") ?? 10,
            Bold: ToolArgs.OptionalBool(args, "bold") == true,
            FontColor: ToolArgs.OptionalString(args, "font_color") ?? "#000000",
            AutoWidth: ToolArgs.OptionalBool(args, "auto_width") == true,
            RightEdge: ToolArgs.OptionalFloat(args, "right_edge"),
            Padding: ToolArgs.OptionalFloat(args, "padding") ?? 8,
            Align: ParseAlign(ToolArgs.OptionalString(args, "align")),
            LineColor: ToolArgs.OptionalString(args, "line_color"),
            LineWidth: ToolArgs.OptionalFloat(args, "line_width") ?? 0.75f);
        // The returned name is the one ctx.Ppt assigned, which may differ from the requested name.
        // That returned name is what AddedShapes records for LintAsync.
        var name = await Task.Run(() => ctx.Ppt.AddTextShape(ctx.WorkingPath, slide, request), ct);
        ctx.Origins.MarkTouched(slide);
        ctx.AddedShapes.Add((slide, name));
        ctx.Changes.Add($"{slide}쪽 텍스트 상자 '{name}' 추가");
        return $"'{name}'을 추가했습니다.";
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces and accepts a few aliases, such as oval or
    /// circle for Ellipse. Unknown values, including rectangle, become Rectangle instead of raising
    /// an error.
    /// </summary>
    private static TextShapeKind ParseKind(string value) => value.Trim().ToLowerInvariant() switch
    {
        "rounded" or "rounded_rectangle" => TextShapeKind.RoundedRectangle,
        "diamond" => TextShapeKind.Diamond,
        "ellipse" or "oval" or "circle" => TextShapeKind.Ellipse,
        "triangle" => TextShapeKind.Triangle,
        "chevron" => TextShapeKind.Chevron,
        "pentagon" or "homeplate" => TextShapeKind.Pentagon,
        "right_arrow" or "arrow" => TextShapeKind.RightArrow,
        _ => TextShapeKind.Rectangle,
    };

    /// <summary>
    /// A null or unknown value gives Left, so a missing align is never an error. "middle" is
    /// accepted as Center.
    /// </summary>
    private static TextAlign ParseAlign(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "center" or "middle" => TextAlign.Center,
        "right" => TextAlign.Right,
        _ => TextAlign.Left,
    };

    private static async Task<string> AddLine(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        // Need raises an error naming the missing coordinate, so all four endpoints are required
        // even if the schema check is skipped.
        static float Need(JsonElement a, string n) => ToolArgs.OptionalFloat(a, n) ?? throw new AgentToolException($"인자 '{n}'(숫자)가 필요합니다.");
        // "start" maps to ArrowHeads.Begin. Any other or missing value draws a plain line.
        var arrow = ToolArgs.OptionalString(args, "arrow")?.ToLowerInvariant() switch
        {
            "end" => ArrowHeads.End,
            "start" => ArrowHeads.Begin,
            "both" => ArrowHeads.Both,
            _ => ArrowHeads.None,
        };
        var request = new LineRequest(
            Need(args, "x1"), Need(args, "y1"), Need(args, "x2"), Need(args, "y2"),
            Color: ToolArgs.OptionalString(args, "color") ?? "#000000",
            Width: ToolArgs.OptionalFloat(args, "width") ?? 1,
            Arrows: arrow,
            Dashed: ToolArgs.OptionalBool(args, "dashed") == true,
            Name: ToolArgs.OptionalString(args, "name"));
        var name = await Task.Run(() => ctx.Ppt.AddLine(ctx.WorkingPath, slide, request), ct);
        ctx.Origins.MarkTouched(slide);
        ctx.Changes.Add($"{slide}쪽 선 '{name}' 추가");
        return $"선 '{name}'을 그렸습니다.";
    }

    private static async Task<string> AddTable(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        if (!args.TryGetProperty("rows", out var rowsEl) || rowsEl.ValueKind != JsonValueKind.Array)
        {
            throw new AgentToolException("인자 'rows'(행마다 칸 배열)가 필요합니다.");
        }
        // A row that is not an array becomes a one-cell row. A non-string cell keeps its raw JSON
        // text, so a number 12 becomes "12" and true becomes "true".
        var rows = rowsEl.EnumerateArray()
            .Select(r => r.ValueKind == JsonValueKind.Array
                ? r.EnumerateArray().Select(c => c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : c.GetRawText()).ToArray()
                : new[] { r.ValueKind == JsonValueKind.String ? r.GetString() ?? "" : r.GetRawText() })
            .ToArray();
        if (rows.Length == 0)
        {
            throw new AgentToolException("rows가 비었습니다.");
        }

        // A number list may mix numbers and numeric strings, because strings are parsed with
        // float.Parse. A missing or non-array value gives null.
        IReadOnlyList<float>? floats(string name)
        {
            if (!args.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            return e.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Number ? v.GetSingle() : float.Parse(v.GetString() ?? "0")).ToArray();
        }

        static IReadOnlyList<JsonElement> objects(JsonElement a, string name)
            => a.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Array
                ? e.EnumerateArray().Where(o => o.ValueKind == JsonValueKind.Object).ToArray()
                : [];

        // row2 and col2 default to row and col, so a merge that gives only one corner covers a
        // single cell.
        var merges = objects(args, "merges").Select(m => new TableMerge(
            ToolArgs.Int(m, "row"), ToolArgs.Int(m, "col"),
            ToolArgs.OptionalInt(m, "row2") ?? ToolArgs.Int(m, "row"),
            ToolArgs.OptionalInt(m, "col2") ?? ToolArgs.Int(m, "col"))).ToArray();
        // Each style field stays null when it is not given, including font_size, which this code
        // reads even though the schema does not list it.
        var styles = objects(args, "cell_styles").Select(s => new TableCellStyle(
            ToolArgs.Int(s, "row"), ToolArgs.Int(s, "col"),
            ToolArgs.OptionalString(s, "fill"), ToolArgs.OptionalString(s, "font_color"),
            ToolArgs.OptionalBool(s, "bold"), ToolArgs.OptionalString(s, "align") is { } a ? ParseAlign(a) : null,
            ToolArgs.OptionalFloat(s, "font_size"))).ToArray();

        // col_aligns: 열마다 글 맞춤.
        IReadOnlyList<TextAlign>? colAligns = null;
        if (args.TryGetProperty("col_aligns", out var aligns) && aligns.ValueKind == JsonValueKind.Array)
        {
            colAligns = aligns.EnumerateArray().Select(e => ParseAlign(e.GetString())).ToArray();
        }

        // Defaults are width 600, row height 20, font 10, and one header row. col_widths stays
        // null when it is not given.
        var request = new TableRequest(
            ToolArgs.OptionalFloat(args, "left") ?? 0,
            ToolArgs.OptionalFloat(args, "top") ?? 0,
            ToolArgs.OptionalFloat(args, "width") ?? 600,
            rows,
            floats("col_widths"),
            ToolArgs.OptionalFloat(args, "row_height") ?? 20,
            ToolArgs.OptionalFloat(args, "font_size") ?? 10,
            HeaderRows: ToolArgs.OptionalInt(args, "header_rows") ?? 1,
            HeaderFill: ToolArgs.OptionalString(args, "header_fill") ?? "#1F3864",
            HeaderFontColor: ToolArgs.OptionalString(args, "header_font_color") ?? "#FFFFFF",
            BandFill: ToolArgs.OptionalString(args, "band_fill"),
            BorderColor: ToolArgs.OptionalString(args, "border_color") ?? "#BFBFBF",
            ColumnAligns: colAligns,
            Merges: merges,
            CellStyles: styles,
            Name: ToolArgs.OptionalString(args, "name"));
        var layout = await Task.Run(() => ctx.Ppt.AddTable(ctx.WorkingPath, slide, request), ct);
        ctx.Origins.MarkTouched(slide);
        ctx.Changes.Add($"{slide}쪽 표 '{layout.Name}' 추가({rows.Length}행)");
        // The reply lists the actual row tops and column lefts from the layout ctx.Ppt returns, so
        // later shapes can be lined up with the table.
        return $"표 '{layout.Name}'을 만들었습니다. 행 top: {string.Join(", ", layout.RowTops.Select(v => v.ToString("0.#")))} " +
               $"/ 열 left: {string.Join(", ", layout.ColumnLefts.Select(v => v.ToString("0.#")))}";
    }

    private static async Task<string> GroupShapes(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shapes = ToolArgs.StringArray(args, "shapes");
        var name = await Task.Run(() => ctx.Ppt.GroupShapes(ctx.WorkingPath, slide, shapes, ToolArgs.OptionalString(args, "name")), ct);
        ctx.Origins.MarkTouched(slide);
        ctx.Changes.Add($"{slide}쪽 도형 {shapes.Count}개를 그룹 '{name}'으로 묶음");
        return $"도형 {shapes.Count}개를 그룹 '{name}'으로 묶었습니다.";
    }

    private static async Task<string> UngroupShape(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shape = ToolArgs.String(args, "shape");
        var names = await Task.Run(() => ctx.Ppt.UngroupShape(ctx.WorkingPath, slide, shape), ct);
        ctx.Origins.MarkTouched(slide);
        ctx.Changes.Add($"{slide}쪽 그룹 '{shape}' 풀기");
        return "그룹을 풀었습니다: " + string.Join(", ", names);
    }

    private static async Task<string> ClearSlide(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        // Without keep, an empty list is passed, so every shape on the slide is removed.
        var keep = args.TryGetProperty("keep", out _) ? ToolArgs.StringArray(args, "keep") : Array.Empty<string>();
        var removed = await Task.Run(() => ctx.Ppt.ClearSlide(ctx.WorkingPath, slide, keep), ct);
        ctx.Origins.MarkTouched(slide);
        ctx.Changes.Add($"{slide}쪽 도형 {removed}개 삭제(비우기)");
        return $"{slide}쪽에서 도형 {removed}개를 지웠습니다." + (keep.Count > 0 ? " 남긴 도형: " + string.Join(", ", keep) : "");
    }

    /// <summary>
    /// 원본 슬라이드를 복제하고 제목·쪽 머리글만 남긴 빈 슬라이드를 만든다.
    /// </summary>
    private static async Task<string> NewBlankSlide(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var source = ToolArgs.Int(args, "source");
        var after = ToolArgs.Int(args, "after");
        IReadOnlyList<string>? keep = args.TryGetProperty("keep", out _) ? ToolArgs.StringArray(args, "keep") : null;
        // NewBlankSlideAsync does the real work, so draw_schedule can use the same
        // duplicate-then-clear sequence.
        var index = await NewBlankSlideAsync(ctx, source, after, keep, ToolArgs.OptionalString(args, "title"), ct);
        return $"{index}쪽에 빈 슬라이드를 만들었습니다(← {source}쪽 복제). 뒤 슬라이드 번호가 1씩 밀렸습니다.";
    }

    /// <summary>빈 슬라이드를 만들고 새 슬라이드 번호를 돌려준다. keep을 주지 않으면 위쪽(60pt 위)의 최상위 글 상자를 남긴다.
    /// title이 있으면 머리글 중 가장 넓은 상자가 남아 있을 때 그 상자에 넣는다.</summary>
    public static async Task<int> NewBlankSlideAsync(AgentToolContext ctx, int source, int after,
        IReadOnlyList<string>? keep, string? title, CancellationToken ct)
    {
        // Order matters: the slide is duplicated and recorded, then its shapes are listed, then it
        // is cleared, and only then is the title written into a kept box.
        var index = await Task.Run(() => ctx.Ppt.DuplicateSlide(ctx.WorkingPath, source, after), ct);
        ctx.Origins.RecordDuplicate(source, index);
        var shapes = await Task.Run(() => ctx.Ppt.ListShapes(ctx.WorkingPath, index), ct);
        // Header boxes are top-level shapes (not inside a group) that have text and a top above
        // 60pt. Their addresses form the default keep list.
        var header = shapes.Where(s => s.GroupPath == "" && s.HasText && s.Top < 60).ToList();
        keep ??= header.Select(s => s.Address).ToList();
        await Task.Run(() => ctx.Ppt.ClearSlide(ctx.WorkingPath, index, keep), ct);
        if (!string.IsNullOrWhiteSpace(title))
        {
            // The title goes into the largest header box by area, and only when that box was kept.
            // If the caller's keep list leaves it out, the title is dropped silently.
            var titleBox = header.OrderByDescending(s => s.Width * s.Height).FirstOrDefault();
            if (titleBox is not null && keep.Contains(titleBox.Address))
            {
                await FillAsync(ctx, index, titleBox.Address, [title], ct);
            }
        }

        ctx.Origins.MarkTouched(index);
        ctx.Changes.Add($"{index}쪽 빈 슬라이드 추가(← {source}쪽)");
        return index;
    }

    private static async Task<string> DrawSchedule(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        // md는 인자로 직접 주거나 md_path로 파일에서 읽는다.
        string? md = ToolArgs.OptionalString(args, "md");
        // An inline md wins. md_path is read only when md is blank, after trimming spaces and
        // surrounding quotes from the path.
        if (string.IsNullOrWhiteSpace(md) && ToolArgs.OptionalString(args, "md_path") is { } path)
        {
            path = path.Trim().Trim('"');
            if (!File.Exists(path))
            {
                throw new AgentToolException("일정 md 파일이 없습니다: " + path);
            }
            md = await File.ReadAllTextAsync(path, ct);
        }
        if (string.IsNullOrWhiteSpace(md))
        {
            throw new AgentToolException("md(내용) 또는 md_path(파일 경로)가 필요합니다.");
        }
        var document = ScheduleMarkdown.Parse(md);
        // A parse that gives neither tasks nor milestone groups is rejected with the expected
        // markdown layout.
        if (!document.AllTasks.Any() && document.MilestoneGroups.Count == 0)
        {
            throw new AgentToolException("md에서 일정을 찾지 못했습니다. '## 1. 구분' 아래 '| 항목 | 시작 | 끝 |' 표 형식이어야 합니다.");
        }

        var slide = ToolArgs.OptionalInt(args, "slide");
        if (slide is null)
        {
            // Without a target slide, the schedule needs a template slide. It is duplicated after
            // after, or right after itself when after is missing, and its title is set through
            // NewBlankSlideAsync.
            var template = ToolArgs.OptionalInt(args, "template_slide")
                ?? throw new AgentToolException("slide(그릴 슬라이드) 또는 template_slide(복제할 슬라이드)가 필요합니다.");
            slide = await NewBlankSlideAsync(ctx, template, ToolArgs.OptionalInt(args, "after") ?? template,
                keep: null, title: ToolArgs.OptionalString(args, "title"), ct);
        }

        // area is null when no position or size was given.
        var area = ScheduleAreaFrom(args);
        IReadOnlyList<string>? palette = args.TryGetProperty("palette", out _) ? ToolArgs.StringArray(args, "palette") : null;
        // Any style other than gantt or inbar, including a missing one, draws the table style.
        var style = ToolArgs.OptionalString(args, "style")?.ToLowerInvariant() switch
        {
            "gantt" => ScheduleStyle.Gantt,
            "inbar" or "in_bar" => ScheduleStyle.InBar,
            _ => ScheduleStyle.Table,
        };
        var options = new ScheduleOptions(
            Style: style,
            Area: area,
            Palette: palette,
            HeaderFill: "#0A3671",
            SubHeaderFill: "#DCE4EF",
            BandFill: "#F3F6FB",
            GridColor: "#D3DCEA",
            Accent: ToolArgs.OptionalString(args, "accent") ?? "#E46C0A",
            TextColor: "#1F2937",
            FontName: "");
        // The renderer is built over the same ctx.Ppt and working file. Its Summary text is
        // written both to the change log and to the reply.
        var result = await Task.Run(() => new ScheduleRenderer(ctx.Ppt, ctx.WorkingPath).Draw(slide.Value, document, options), ct);
        ctx.Origins.MarkTouched(slide.Value);
        ctx.Changes.Add($"{slide}쪽 {result.Summary}");
        return $"{slide}쪽에 그렸습니다. {result.Summary}";
    }

    private static ScheduleArea? ScheduleAreaFrom(JsonElement args)
    {
        // Any one of the four numbers turns on a custom area. The missing ones are taken from
        // ScheduleArea.Default, so giving only top = 120 keeps the default left, width and height.
        var hasAny = ToolArgs.OptionalFloat(args, "left") is not null || ToolArgs.OptionalFloat(args, "top") is not null
                     || ToolArgs.OptionalFloat(args, "width") is not null || ToolArgs.OptionalFloat(args, "height") is not null;
        if (!hasAny)
        {
            return null;
        }
        var d = ScheduleArea.Default;
        return new ScheduleArea(
            ToolArgs.OptionalFloat(args, "left") ?? d.Left,
            ToolArgs.OptionalFloat(args, "top") ?? d.Top,
            ToolArgs.OptionalFloat(args, "width") ?? d.Width,
            ToolArgs.OptionalFloat(args, "height") ?? d.Height);
    }

    private static async Task<string> SetTextColor(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shape = ToolArgs.String(args, "shape");
        var find = ToolArgs.String(args, "find");
        var color = ToolArgs.String(args, "color");
        // The count from SetTextColor is reported as is. The slide is marked touched and logged
        // even when that count is zero.
        var count = await Task.Run(() => ctx.Ppt.SetTextColor(ctx.WorkingPath, slide, shape, find, color), ct);
        ctx.Origins.MarkTouched(slide);
        ctx.Changes.Add($"{slide}쪽 {shape} '{find}' 글자색 {color}");
        return $"{count}곳 색을 바꿨습니다.";
    }

    private static async Task<string> SetTextFormat(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var shape = ToolArgs.String(args, "shape");

        // Every field is optional and null means "leave as is", so the patch changes only the
        // values that were given.
        var patch = new TextFormatPatch(
            Size: ToolArgs.OptionalFloat(args, "size"),
            Bold: ToolArgs.OptionalBool(args, "bold"),
            Color: ToolArgs.OptionalString(args, "color"),
            Spacing: ToolArgs.OptionalFloat(args, "spacing"),
            FontName: ToolArgs.OptionalString(args, "font_name"));
        await Task.Run(() => ctx.Ppt.SetTextFormat(ctx.WorkingPath, slide, shape, patch), ct);
        ctx.Origins.MarkTouched(slide);
        ctx.Changes.Add($"{slide}쪽 {shape} 서식 변경");
        return $"{shape} 서식을 바꿨습니다.\n" + await MeasureAsync(ctx, slide, shape, ct);
    }

    private static async Task<string> LintSlide(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        var explicitBaseline = ToolArgs.OptionalInt(args, "baseline_slide");
        // An explicit baseline_slide is passed on, and LintAsync uses it only when it differs from
        // slide.
        var issues = await LintAsync(ctx, slide, explicitBaseline, ct);
        return $"{slide}쪽 " + LayoutLint.Describe(issues);
    }

    private static async Task<string> RenderSlide(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var slide = ToolArgs.Int(args, "slide");
        // Without a question, a default request asks about overflowing text, overlapping shapes
        // and misalignment.
        var question = ToolArgs.OptionalString(args, "question") ?? "이 슬라이드에서 글자가 상자를 넘치거나, 도형이 겹치거나, 정렬이 어긋난 곳을 구체적으로 지적해줘.";
        // The thumbnail is a file path. It is deleted in the finally block whether or not the
        // description succeeds, and errors from that delete are ignored.
        var png = await ctx.Ppt.GetSlideThumbnailAsync(ctx.WorkingPath, slide) ?? throw new AgentToolException($"{slide}쪽을 렌더하지 못했습니다.");
        try
        {
            if (ctx.DescribeImage is null)
            {
                return $"{slide}쪽 렌더 완료(이미지 확인 모델 없음). lint_slide 결과로 판단하세요.";
            }
            return $"{slide}쪽 렌더 확인: " + await ctx.DescribeImage(png, question, ct);
        }
        finally
        {
            try { File.Delete(png); } catch { }
        }
    }

    private static Task<string> Finish(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        // The summary is only stored on the context. Whatever drives the agent loop reads
        // FinishSummary from there.
        ctx.FinishSummary = ToolArgs.String(args, "summary");
        return Task.FromResult("종료합니다.");
    }

    /// <summary>슬라이드를 규칙으로 검사한다. 이 슬라이드에 추가한 도형은 따로 알려 준다.</summary>
    public static async Task<IReadOnlyList<LintIssue>> LintAsync(AgentToolContext ctx, int slide, int? baselineSlide,
        CancellationToken ct)
    {
        // Shapes this session added to the slide are passed to the collector so the lint can
        // report them apart from template shapes.
        var added = ctx.AddedShapes.Where(a => a.Slide == slide).Select(a => a.Name).ToHashSet();
        var target = await Task.Run(() => SlideLintCollector.Collect(ctx.Ppt, ctx.WorkingPath, slide, added), ct);
        ValdeVo.PowerPoint.LintSlide? baseline = null;
        // Baseline order: an explicit other slide in the working file first; then the same slide
        // in the original file, mapped through OriginalIndexOf; then the slide it was duplicated
        // from in the working file. If none applies, the baseline stays null.
        if (baselineSlide is { } explicitSlide && explicitSlide != slide)
        {
            baseline = await Task.Run(() => SlideLintCollector.Collect(ctx.Ppt, ctx.WorkingPath, explicitSlide, null), ct);
        }
        else if (ctx.BaselinePath is { } original)
        {
            // 원본 파일이 있으면 그 파일의 같은 슬라이드를 기준으로 쓴다.
            var originalSlide = ctx.Origins.OriginalIndexOf(slide);
            baseline = await Task.Run(() => SlideLintCollector.Collect(ctx.Ppt, original, originalSlide, null), ct);
        }
        else if (ctx.Origins.BaselineOf(slide) is { } origin)
        {
            baseline = await Task.Run(() => SlideLintCollector.Collect(ctx.Ppt, ctx.WorkingPath, origin, null), ct);
        }

        return LayoutLint.Check(target, baseline, LintSettings.FromRules(PptRules.Current));
    }

    private static Task<string> SearchSource(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var src = ctx.Sources ?? throw new AgentToolException("첨부된 원문이 없습니다.");
        // limit defaults to 5 and is clamped to 3..10, so 1 becomes 3 and 20 becomes 10.
        var hits = src.Search(ToolArgs.String(args, "query"), Math.Clamp(ToolArgs.OptionalInt(args, "limit") ?? 5, 3, 10));
        return Task.FromResult(hits.Count == 0 ? "찾은 쪽이 없습니다. 다른 낱말로 검색하세요." : string.Join("\n\n", hits.Select(h => $"[{h.Document} p.{h.Page}] {h.Snippet}")));
    }

    /// <summary>
    /// 카드 작성 요청 전체를 카드 파이프라인으로 처리한다. 첨부된 원문이 없으면 안내만 남긴다.
    /// </summary>
    private static async Task<string> FillCards(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        // ctx.UserRequest wins when it is non-empty. The request argument is only a fallback, and
        // the call fails when both are missing.
        var request = ctx.UserRequest is { Length: > 0 } r ? r : ToolArgs.OptionalString(args, "request")
                      ?? throw new AgentToolException("request(사용자 요청)가 필요합니다.");
        // When there are no sources, the message is stored as FinishSummary and also returned, so
        // the run ends with that message instead of running the pipeline.
        if (ctx.Sources is null || ctx.Sources.Outline(null).StartsWith("첨부된 원문이 없습니다", StringComparison.Ordinal))
        {
            return ctx.FinishSummary = "카드에 채울 원문이 없습니다. [원문 첨부]로 보고서 파일이나 폴더를 붙이거나, 요청에 폴더 경로를 적어 다시 보내 주세요.";
        }

        var result = await new CardPipeline(ctx).RunFromRequestAsync(request, ct);
        // The lead text depends on whether the pipeline left PendingCards. A non-null value means
        // the request text was prepared for the user to paste into an outside model and apply
        // later.
        ctx.FinishSummary = ctx.PendingCards is not null
            ? "작성 요청문을 준비했습니다. [복사]해서 사용하는 고급 모델(ChatGPT·Claude 등)에 붙여넣고, 받은 답을 붙여넣어 [적용]해 주세요.\n" + result
            : "카드 작성을 마쳤습니다. 남은 위반이 있으면 상자를 짚어 후속 요청해 주세요.\n" + result;
        return result;
    }

    /// <summary>
    /// 원문 한 문서에서 요약문·개요 등 핵심 절을 찾아 발췌하고, 요약 모델이 있으면 요점을 정리해 돌려준다.
    /// </summary>
    private static async Task<string> BriefSource(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var sources = ctx.Sources ?? throw new AgentToolException("첨부된 원문이 없습니다.");
        var document = ToolArgs.String(args, "document");
        var focus = ToolArgs.OptionalString(args, "focus") ?? DefaultBriefFocus;

        // Excerpts are searched with the fixed BriefQueries list. An empty result sends the model
        // to source_outline.
        var excerpts = await Task.Run(() => sources.Excerpts(document, BriefQueries, 2, 14000), ct);
        if (excerpts.Length == 0)
        {
            return "관련 절을 찾지 못했습니다. source_outline으로 목차를 보세요.";
        }
        // Without a summarizer, the raw excerpts are returned unchanged.
        if (ctx.Summarize is null)
        {
            return excerpts;
        }

        const string job =
            "아래는 국가 R&D 기획보고서의 발췌다. 발표 카드에 넣을 내용을 정리하라.\n" +
            "항목: " + "{0}\n" +
            "규칙: 발췌에 있는 사실만 쓴다. 각 항목은 개조식 한 줄(30~45자), '~개발', '~구축', '~한계'처럼 명사형으로 끝낸다. " +
            "항목마다 근거 쪽을 (p.N)으로 붙인다. 머리말·설명 없이 항목만 쓴다.";
        // {0} in the prompt is replaced by focus, so a caller's focus replaces DefaultBriefFocus.
        var summary = await ctx.Summarize(string.Format(job, focus), excerpts, ct);
        // The first line of the excerpts, followed by " 요점", is used as the heading for the
        // summary.
        return excerpts.Split('\n')[0] + " 요점\n" + summary;
    }

    private static Task<string> SourceOutline(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var src = ctx.Sources ?? throw new AgentToolException("첨부된 원문이 없습니다.");
        return Task.FromResult(src.Outline(ToolArgs.OptionalString(args, "document")));
    }

    private static Task<string> ReadSource(AgentToolContext ctx, JsonElement args, CancellationToken ct)
    {
        var src = ctx.Sources ?? throw new AgentToolException("첨부된 원문이 없습니다.");
        var from = ToolArgs.Int(args, "from_page");
        var to = ToolArgs.OptionalInt(args, "to_page") ?? from;
        // to_page defaults to from_page, and Math.Max stops a smaller to_page from reversing the
        // range, so (5, 3) reads only page 5.
        return Task.FromResult(src.Read(ToolArgs.String(args, "document"), from, Math.Max(from, to)));
    }

    /// <summary>
    /// brief_source가 원문에서 찾는 절 검색어.
    /// </summary>
    public static readonly IReadOnlyList<string> BriefQueries =
    [
        "요약문", "연구개발 개요", "목적 필요성", "현황 문제점 한계", "연구개발 내용", "최종목표", "세부 연구내용"
    ];

    /// <summary>
    /// Used as the brief_source focus when none is given. It asks for one overview sentence, 2–3
    /// problems and 5–6 development items.
    /// </summary>
    public const string DefaultBriefFocus = "개요 1문장(과제가 무엇을 개발하는지), 문제점 2~3개(현행 한계), 연구개발 내용 5~6개(개발 항목)";
}
