using ValdeVo.Agent;
using ValdeVo.Agent.Tools;
using ValdeVo.Llm;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

public class AgentToolTests
{
    /// <summary>Runs one tool call through ToolRegistry as the agent loop does; the outcome must not be an error.</summary>
    static async Task<string> Call(ToolRegistry tools, AgentToolContext ctx, string name, string json)
    {
        var outcome = await tools.ExecuteAsync(ctx, new LlmToolCall("c", name, json), default);
        Assert.False(outcome.IsError, name + ": " + outcome.Content);
        return outcome.Content;
    }

    /// <summary>
    /// Each Item array becomes one slide of the generated deck; the registry leaves out the source
    /// tools.
    /// </summary>
    static (ToolRegistry, AgentToolContext, string) Start(params Item[][] slides)
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck(slides);
        return (AgentFactory.CreateRegistry(includeSources: false), new AgentToolContext(ppt, path), path);
    }

    [Fact]
    public async Task Reading_tools_list_read_and_measure()
    {
        var (tools, ctx, _) = Start(
            [new TextBox("제목", "사업 개요"), new Table("표 1", [["구분", "금액"], ["인건비", "1,200"]])],
            [new TextBox("본문", "첫 문단\n둘째 문단", Width: 120)]);

        Assert.Contains("1. 사업 개요", await Call(tools, ctx, "list_slides", "{}"));
        var shapes = await Call(tools, ctx, "list_shapes", """{"slide": 1, "type": "table"}""");
        Assert.Contains("표 1", shapes);
        Assert.DoesNotContain("사업 개요", shapes);
        Assert.Contains("둘째 문단", await Call(tools, ctx, "read_text", """{"slide": 2, "shape": "본문"}"""));
        Assert.Contains("표 1 [R2C1]", await Call(tools, ctx, "read_table", """{"slide": 1, "shape": "표 1"}"""));
        // The text of 본문 holds a \n, which becomes a paragraph break, so line_breaks reports an
        // enter break.
        Assert.Contains("enter", await Call(tools, ctx, "line_breaks", """{"slide": 2, "shape": "본문"}"""));

        // A word where a slide number belongs, and an unknown tool name, come back as error
        // outcomes rather than thrown exceptions; the first one names the argument at fault.
        var bad = await tools.ExecuteAsync(ctx, new LlmToolCall("c", "read_text", """{"slide": "둘째"}"""), default);
        Assert.True(bad.IsError);
        Assert.Contains("slide", bad.Content);
        Assert.True((await tools.ExecuteAsync(ctx, new LlmToolCall("c", "no_tool", "{}"), default)).IsError);
    }

    [Fact]
    public async Task Slide_and_text_tools_change_the_deck_and_track_origins()
    {
        var (tools, ctx, path) = Start(
            [new TextBox("제목", "2025 계획"), new TextBox("본문", "첫 문단\n\n둘째 문단\n", Top: 150, Height: 150), new TextBox("꾸밈", "x", Top: 400)],
            [new TextBox("제목", "둘째 쪽")]);

        await Call(tools, ctx, "duplicate_slide", """{"source": 2, "after": 0}""");
        // Copying slide 2 to the front makes the copy slide 1 and moves the source to slide 3:
        // slide 3 maps back to original 2, and the copy's baseline is original slide 2 as well.
        Assert.Equal(2, ctx.Origins.OriginalIndexOf(3));
        Assert.Equal(2, ctx.Origins.BaselineOf(1));
        // Inserted after slide 3, the new slide is slide 4; it keeps only 제목 from source slide 2
        // and takes the new title.
        await Call(tools, ctx, "new_blank_slide", """{"source": 2, "after": 3, "keep": ["제목"], "title": "새 쪽"}""");
        Assert.Equal("새 쪽", TestDeck.Text(path, 4, "제목"));
        await Call(tools, ctx, "clear_slide", """{"slide": 2, "keep": ["제목", "본문"]}""");
        Assert.DoesNotContain("꾸밈", TestDeck.Read(path, 2).Keys);

        await Call(tools, ctx, "set_texts", """{"slide": 1, "items": [{"shape": "제목", "paragraphs": ["복제본 제목"]}]}""");
        Assert.Equal("복제본 제목", TestDeck.Text(path, 1, "제목"));
        await Call(tools, ctx, "replace_text", """{"slide": 2, "shape": "본문", "find": "둘째", "replace": "두 번째"}""");
        // The source text 첫 문단, blank, 둘째 문단, blank loses both its empty middle paragraph and its
        // empty last paragraph, which leaves the two lines asserted next.
        await Call(tools, ctx, "remove_blank_lines", """{"from_slide": 2}""");
        Assert.Equal("첫 문단\n두 번째 문단", TestDeck.Text(path, 2, "본문"));
        await Call(tools, ctx, "set_text_color", """{"slide": 2, "shape": "본문", "find": "첫", "color": "#FF0000"}""");
        await Call(tools, ctx, "set_text_format", """{"slide": 2, "shape": "본문", "size": 12, "bold": true}""");
        var runs = TestDeck.Read(path, 2)["본문"];
        Assert.Equal("FF0000", runs.Single(r => r.Text == "첫").Color);
        // Size and bold set over the whole shape keep the run split that the red 첫 made, so every
        // run is checked.
        Assert.All(runs, r => Assert.Equal((12f, true), (r.Size, r.Bold)));
        // Slide 3, the original second slide that was only shifted by the copy, is not counted as
        // touched.
        Assert.Equal([1, 2, 4], ctx.Origins.Touched.Order());
        Assert.Contains(ctx.Changes, c => c.Contains("빈 줄"));
    }

    [Fact]
    public async Task Shape_tools_rename_move_add_group_and_delete()
    {
        var (tools, ctx, path) = Start([new TextBox("상자", "가", 40, 100, 100, 40), new TextBox("상자", "나", 200, 100, 100, 40)]);
        // Both boxes are named 상자, so the second is reached by its address; rename_shapes then
        // finds the one 상자 still left.
        var second = ctx.Ppt.ListShapes(path, 1)[1].Address;

        await Call(tools, ctx, "rename_shape", $$"""{"slide": 1, "shape": "{{second}}", "new_name": "둘째"}""");
        await Call(tools, ctx, "rename_shapes", """{"slide": 1, "items": [{"shape": "상자", "new_name": "첫째"}]}""");
        // The left value is an expression: 200+40 gives 240, which the next line asserts.
        await Call(tools, ctx, "set_geometry", """{"slide": 1, "shape": "둘째", "left": "200+40", "width": 120}""");
        Assert.Equal((240f, 120f), ctx.Ppt.ListShapes(path, 1).Where(s => s.Name == "둘째").Select(s => (s.Left, s.Width)).Single());
        await Call(tools, ctx, "add_text_shape", """{"slide": 1, "text": "새 상자", "left": 40, "top": 300, "width": 200, "height": 40, "name": "추가", "shape": "rounded", "align": "center"}""");
        await Call(tools, ctx, "add_line", """{"slide": 1, "x1": 40, "y1": 360, "x2": 300, "y2": 360, "arrow": "start", "name": "선"}""");
        Assert.Contains("headEnd type=\"triangle\"", TestDeck.SlideXml(path, 1));
        await Call(tools, ctx, "add_table", """{"slide": 1, "left": 40, "top": 400, "width": 300, "rows": [["가", "나"], ["다", "라"]], "name": "표", "merges": [{"row": 2, "col": 1, "row2": 2, "col2": 2}]}""");
        Assert.Equal(2, ctx.Ppt.ReadTable(path, 1, "표").Count);
        Assert.Contains(("추가"), ctx.AddedShapes.Select(a => a.Name));

        await Call(tools, ctx, "group_shapes", """{"slide": 1, "shapes": ["첫째", "둘째"], "name": "묶음"}""");
        Assert.Equal(2, ctx.Ppt.ListShapes(path, 1).Count(s => s.GroupPath == "묶음"));
        await Call(tools, ctx, "ungroup_shape", """{"slide": 1, "shape": "묶음"}""");
        await Call(tools, ctx, "delete_shape", """{"slide": 1, "shape": "첫째"}""");
        // After the ungroup, 둘째 is a top-level shape again, ahead of the three shapes added later;
        // 첫째 is gone.
        Assert.Equal(["둘째", "추가", "선", "표"], ctx.Ppt.ListShapes(path, 1).Select(s => s.Name));
    }

    [Fact]
    public async Task Draw_schedule_lint_and_render_slide()
    {
        using var rig = new AgentRig();
        var path = Ppt.Deck([new TextBox("제목", "추진 일정"), new TextBox("메모", "짧은 메모", Top: 200, Height: 120)], [new TextBox("제목", "빈 쪽")]);
        var tools = AgentFactory.CreateRegistry(includeSources: false);
        var ctx = new AgentToolContext(rig.Ppt, path)
        {
            DescribeImage = (png, question, ct) => AgentFactory.DescribeImageAsync(rig.Llm, rig.Options.VisionModel, png, question, ct),
        };
        // The doubled backslash puts a JSON \n escape into the arguments, so the tool receives
        // real line breaks between the headings and table rows.
        const string md = "# 일정\\n## 1. 설계\\n| 조사 | 2025-03 | 2025-04 |\\n| 도면 | 2025-05 | 2025-06 |\\n## 이정표: 보고\\n| 착수 | 2025-03 초 |";

        foreach (var style in new[] { "table", "gantt", "inbar" })
        {
            // Each style is drawn after slide 2, so the newest schedule always sits on slide 3 and
            // pushes the earlier ones down; this gives the order inbar, gantt, table that is
            // asserted below.
            await Call(tools, ctx, "draw_schedule", $$"""{"md": "{{md}}", "style": "{{style}}", "template_slide": 2, "after": 2, "title": "{{style}}"}""");
            var shapes = rig.Ppt.ListShapes(path, 3);
            var texts = shapes.Select(s => s.TextPreview)
                .Concat(shapes.Where(s => s.TableRows > 0).SelectMany(t => rig.Ppt.ReadTable(path, 3, t.Address).SelectMany(row => row)));
            // Table cells are read as well as text previews, so the table style is checked through
            // its cell text.
            Assert.Superset(new HashSet<string> { "조사", "도면", "착수" }, texts.ToHashSet());
        }
        Assert.Equal(5, rig.Ppt.ListSlides(path).Count);
        Assert.Equal(["inbar", "gantt", "table"], rig.Ppt.ListSlides(path).Skip(2).Select(s => s.Name));
        Assert.Contains(rig.Ppt.ListShapes(path, 5), s => s.TableRows > 0);

        // 규칙은 처음 쓰인 설정 그대로다: 한 글자만 남은 마지막 줄, 넘친 제목.
        Assert.Contains("위반 없음", await Call(tools, ctx, "lint_slide", """{"slide": 1}"""));
        await Call(tools, ctx, "set_paragraphs", """{"slide": 1, "shape": "메모", "paragraphs": ["가나다라마바사아자차카타파하가정"]}""");
        // The sixteen characters wrap so that only the last one, 정, is left on the final line,
        // which the lint reports as an orphan.
        Assert.Contains("[OrphanWord] 메모 1문단 마지막 줄 '정'만 남음", await Call(tools, ctx, "lint_slide", """{"slide": 1}"""));
        await Call(tools, ctx, "set_paragraphs", """{"slide": 1, "shape": "제목", "paragraphs": ["아주 긴 제목이 상자를 넘쳐 여러 줄로 늘어나는 경우를 만들어 본다 아주 긴 제목이 상자를 넘친다"]}""");
        Assert.Contains("[Overflow] 제목", await Call(tools, ctx, "lint_slide", """{"slide": 1}"""));

        // 렌더한 쪽 그림을 질문과 함께 이미지 확인 모델에 보낸다.
        Assert.StartsWith("1쪽 렌더 확인: ", await Call(tools, ctx, "render_slide", """{"slide": 1, "question": "겹친 곳이 있나?"}"""));
        // The last recorded request is the image call: its first content part carries the question
        // and its second a data URL, whose base64 after the comma decodes to a 960 by 540 picture.
        var vision = rig.Server.Requests[^1];
        var parts = vision["messages"]![0]!["content"]!.AsArray();
        var url = (string)parts[1]!["image_url"]!["url"]!;
        Assert.Equal(("vision-model", "겹친 곳이 있나?"), ((string?)vision["model"], (string?)parts[0]!["text"]));
        Assert.Equal((960, 540), PptxPictureReader.ReadImageSize(new MemoryStream(Convert.FromBase64String(url[(url.IndexOf(',') + 1)..]))));
    }
}
