/*
 * Exercises the MCP tools end to end. Each test builds a deck file with the Ppt helpers, connects
 * an McpClient to a server over a catalog on that PptComService, and calls tools by name with
 * anonymous-object arguments. It then checks both the reply text and the document state, read back
 * through the service or from the file. Connect hands the server to the client, so disposing the
 * client stops it. Ok fails the test with the tool's own message when isError is set, and Images
 * decodes base64 image items to pixel sizes so render sizes can be compared exactly.
 */
using System.Text.Json.Nodes;
using ValdeVo.Mcp;
using ValdeVo.Models;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

/// <summary>The catalog's tools called over HTTP: McpServer → McpToolCatalog → PptComService on the PowerPoint stand-in.</summary>
public class McpToolTests
{
    static McpClient Connect(IPptComService ppt)
    {
        var server = McpProtocolTests.Start(ppt, out var address);
        return new McpClient(address, server);
    }

    /// <summary>
    /// Returns the joined text items so callers can assert on wording; the tool name and message go
    /// into the assert text to show why a call failed.
    /// </summary>
    static async Task<string> Ok(McpClient mcp, string tool, object arguments)
    {
        var (text, isError, _) = await mcp.CallAsync(tool, arguments);
        Assert.False(isError, $"{tool}: {text}");
        return text;
    }

    /// <summary>The pixel sizes of the PNG items of a tool result.</summary>
    static List<(int W, int H)> Images(JsonArray content) => content.Where(c => (string?)c!["type"] == "image")
        .Select(c => PptxPictureReader.ReadImageSize(new MemoryStream(Convert.FromBase64String((string)c!["data"]!)))!.Value).ToList();

    [Fact]
    public async Task Documents_are_listed_opened_navigated_and_measured()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("제목", "첫 쪽", FontSize: 24)], [new TextBox("본문", "둘째 쪽"), new Pic("사진", TestDeck.Png(40, 20))]);
        using var mcp = Connect(ppt);

        Assert.Contains("열린 문서가 없습니다", await Ok(mcp, "list_presentations", new { }));
        // 창을 닫았는데 PowerPoint에 남은 문서에 창을 띄운다. (PowerPoint에 없는 파일은 셸 연결로 여는데, 여기에는 그 연결이 없다.)
        Ppt.App.Presentations.Open(path, 0, 0, 0);
        // Opened through the application with no window, the deck is listed with its slide count
        // and a no-window mark. open_presentation then gives that document a window, and its reply
        // marks it editable.
        Assert.Contains("deck.pptx · 2쪽 · 창 없음", await Ok(mcp, "list_presentations", new { }));
        Assert.Contains("2쪽 · 편집 가능", await Ok(mcp, "open_presentation", new { path }));
        Assert.True(ppt.IsOpenInWindow(path));
        // Once the document has a window, its line gains the ▶ mark and the full path.
        Assert.Contains($"▶ deck.pptx · 2쪽 · {path}", await Ok(mcp, "list_presentations", new { }));

        // go_to_slide moves the active presentation's current slide, and list_presentations then
        // reports the slide being viewed.
        await Ok(mcp, "go_to_slide", new { slide = 2 });
        Assert.Equal(2, ppt.GetActivePresentation()!.CurrentSlide);
        Assert.Contains("보고 있는 쪽: deck.pptx 2쪽", await Ok(mcp, "list_presentations", new { }));

        // Both text boxes use the same single font, counted as two places on slides 1 and 2.
        // Querying by font_name instead lists each use with slide, shape name, size and text.
        var fonts = await Ok(mcp, "list_fonts", new { file = path });
        Assert.Contains("글꼴 1종", fonts);
        var font = ppt.ListSlideFonts(path, 1).Single().FontName;
        Assert.Contains($"- {font}: 2곳 · 2쪽 (1,2)", fonts);
        Assert.Contains("- 1쪽 [제목] 24pt · 첫 쪽", await Ok(mcp, "list_fonts", new { font_name = font }));

        // document_size reports the one embedded picture file with its slide, shape name and 40×20
        // pixel size.
        var size = await Ok(mcp, "document_size", new { file = path });
        Assert.Contains("그림 파일 1개", size);
        Assert.Contains("2쪽 「사진」", size);
        Assert.Contains("40×20px", size);
    }

    [Fact]
    public async Task Markdown_and_pdf_are_exported_with_ranges_and_overwrite()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("제목", "첫 쪽")], [new TextBox("제목", "둘째 쪽")], [new TextBox("제목", "셋째 쪽")]);
        var folder = TestDeck.TempFolder();
        using var mcp = Connect(ppt);

        var md = Path.Combine(folder, "덱.md");
        // Markdown export writes the text of all three slides, and slide images go into a 덱_assets
        // folder named after the output file, slide-03.png among them.
        Assert.Contains($"3쪽을 내보냈습니다: {md}", await Ok(mcp, "export_markdown", new { file = path, output_path = md }));
        Assert.Contains("둘째 쪽", File.ReadAllText(md));
        Assert.True(File.Exists(Path.Combine(folder, "덱_assets", "slide-03.png")));

        var pdf = Path.Combine(folder, "덱.pdf");
        // The slides range "1-2" limits the PDF to two of the three pages, and the reply states
        // both counts.
        Assert.Contains("2쪽 (문서 3쪽, 고른 쪽 1-2)", await Ok(mcp, "export_pdf", new { file = path, output_path = pdf, slides = "1-2" }));
        Assert.Equal(2, TestDeck.PdfPages(pdf));

        // An existing output is refused unless overwrite is true, and the refused call leaves the
        // two-page file untouched. With overwrite, the full three-page export replaces it.
        var again = await mcp.CallAsync("export_pdf", new { file = path, output_path = pdf });
        Assert.True(again.IsError);
        Assert.Contains("overwrite=true", again.Text);
        Assert.Equal(2, TestDeck.PdfPages(pdf));
        await Ok(mcp, "export_pdf", new { file = path, output_path = pdf, overwrite = true });
        Assert.Equal(3, TestDeck.PdfPages(pdf));
    }

    [Fact]
    public async Task Slides_and_regions_are_rendered_as_images_and_a_contact_sheet()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("제목", "첫 쪽", 50, 50, 300, 60)], [new TextBox("제목", "둘째 쪽")]);
        using var mcp = Connect(ppt);

        // A single slide renders at 960×540 pixels, and the reply text names the file and slide.
        var one = await mcp.CallAsync("render_slide", new { file = path, slide = 1 });
        Assert.Equal(("deck.pptx 1쪽", false), (one.Text, one.IsError));
        Assert.Equal([(960, 540)], Images(one.Content));

        // Separate rendering returns one image per slide, with a text line for each after the
        // header.
        var separate = await mcp.CallAsync("render_slides", new { file = path, slides = new[] { 1, 2 } });
        Assert.Equal("deck.pptx 2쪽\n1쪽\n2쪽", separate.Text);
        Assert.Equal([(960, 540), (960, 540)], Images(separate.Content));

        // 축소판: 두 칸(320px, 9:16 비율) 한 줄.
        var sheet = await mcp.CallAsync("render_slides", new { file = path, from = 1, to = 2, sheet = true });
        Assert.Equal("deck.pptx 1,2쪽 축소판", sheet.Text);
        // 8 + 2 × (320 + 8) = 664 pixels wide, and 8 + 20 + 180 + 8 = 216 pixels high, where 180
        // is 320 × 9/16.
        Assert.Equal([(8 + 2 * (320 + 8), 8 + 20 + 180 + 8)], Images(sheet.Content));

        // 도형 둘레 6pt를 pt당 2px로.
        var region = await mcp.CallAsync("render_region", new { file = path, slide = 1, shape = "제목", scale = 2 });
        Assert.False(region.IsError, region.Text);
        Assert.Contains("「제목」", region.Text);
        // The 300×60pt box plus 6pt on each side is 312×72pt; at scale 2 that is 624×144 pixels.
        Assert.Equal([((300 + 12) * 2, (60 + 12) * 2)], Images(region.Content));
    }

    [Fact]
    public async Task Pictures_are_placed_split_replaced_and_recropped()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("제목", "그림 쪽", 20, 460, 300, 40), new TextBox("자리", "[그림 삽입]", 400, 300, 200, 150)]);
        var folder = TestDeck.TempFolder();
        var wide = TestDeck.PngFile(folder, "넓은.png", 200, 100);
        var tall = TestDeck.PngFile(folder, "높은.png", 100, 200, 50);
        using var mcp = Connect(ppt);

        // A 200×100px picture placed in a 100×100pt frame is fitted by cover. Half its width
        // shows, so a quarter is cropped from each side, giving Crop.Left 0.25.
        var added = await Ok(mcp, "add_picture", new { file = path, slide = 1, path = wide, left = 20, top = 20, width = 100, height = 100, name = "덮기" });
        Assert.Contains("원본 200×100px", added);
        var cover = ppt.ListShapes(path, 1).Single(s => s.Name == "덮기");
        Assert.Equal((20f, 100f, 0.25f), (cover.Left, cover.Width, MathF.Round(cover.Picture!.Crop.Left, 3)));
        // The embedded image keeps its original 200×100 pixels; only the crop hides part of it.
        Assert.Contains(PptxPictureReader.ReadDocumentSize(path)!.Pictures, p => (p.PixelWidth, p.PixelHeight) == (200, 100));

        // With gap 0, the 300pt-wide box splits into two 150pt cells, one per path, named in
        // order.
        await Ok(mcp, "add_pictures_in_box", new { file = path, slide = 1, paths = new[] { wide, tall }, box = new { left = 20, top = 200, width = 300, height = 100 },
            gap = 0, names = new[] { "왼", "오른" } });
        var split = ppt.ListShapes(path, 1).Where(s => s.Name is "왼" or "오른").Select(s => (s.Name, s.Left, s.Top, s.Width, s.Height));
        Assert.Equal([("왼", 20f, 200f, 150f, 100f), ("오른", 170f, 200f, 150f, 100f)], split);

        // 칸 안의 「[그림 삽입]」 글상자를 지우고 그 자리에 넣는다.
        var boxed = await Ok(mcp, "replace_pictures_in_box", new { file = path, slide = 1, paths = new[] { tall }, box = new { left = 400, top = 300, width = 200, height = 150 } });
        // The reply names the removed placeholder and its kind. The new picture takes the box's
        // exact frame.
        Assert.Contains("자리(글상자)", boxed);
        var shapes = ppt.ListShapes(path, 1);
        Assert.DoesNotContain(shapes, s => s.Name == "자리");
        Assert.Single(shapes, s => s.Picture is not null && (s.Left, s.Top, s.Width, s.Height) == (400f, 300f, 200f, 150f));

        // Focus x=1 pins the picture's right edge. The hidden half of the 200×100 picture in the
        // 100×100 frame is cut wholly from the left, so Left becomes 0.5 and Right 0.
        var recropped = await Ok(mcp, "set_picture_crop", new { file = path, slide = 1, shape = "덮기", focus = new { x = 1, y = 0.5 } });
        Assert.Contains("자르기를 바꿨습니다", recropped);
        var crop = ppt.ListShapes(path, 1).Single(s => s.Name == "덮기").Picture!.Crop;
        Assert.Equal((0.5f, 0f), (MathF.Round(crop.Left, 3), MathF.Round(crop.Right, 3)));

        // 사용자가 창에서 그림을 옮기면 replace_picture는 멈추고, force면 덮어쓴다.
        var deck = Ppt.OpenInWindow(path);
        // After the shape is moved in the open window, replace_picture returns an error naming
        // force=true. With force it goes ahead.
        deck.Slides[1].Shapes["덮기"].Left = 40f;
        var refused = await mcp.CallAsync("replace_picture", new { file = path, slide = 1, shape = "덮기", path = tall });
        Assert.True(refused.IsError);
        Assert.Contains("force=true", refused.Text);
        await Ok(mcp, "replace_picture", new { file = path, slide = 1, shape = "덮기", path = tall, force = true });
        deck.Save();
        var replaced = ppt.ListShapes(path, 1).Single(s => s.Name == "덮기");
        // The replaced picture keeps the frame as moved in the window (left 40, not the 20 it was
        // placed at) and records the new source path.
        Assert.Equal((40f, 20f, 100f, 100f), (replaced.Left, replaced.Top, replaced.Width, replaced.Height));
        Assert.Equal(tall, replaced.Picture!.SourcePath);
    }

    [Fact]
    public async Task Pictures_are_previewed_planned_compressed_and_credited()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("제목", "그림 쪽", 20, 460, 300, 40), new Pic("사진", TestDeck.Png(200, 100), 50, 50, 100, 50),
            new Pic("큰 사진", TestDeck.Png(2000, 1000), 400, 50, 100, 50)]);
        var folder = TestDeck.TempFolder();
        var wide = TestDeck.PngFile(folder, "넓은.png", 200, 100);
        var tall = TestDeck.PngFile(folder, "높은.png", 100, 200, 50);
        using var mcp = Connect(ppt);

        // 미리보기: 긴 변 900px에 여백(왼 34, 위 22, 오른 12, 아래 12).
        var preview = await mcp.CallAsync("image_preview", new { path = wide, width = 100, height = 100 });
        Assert.Contains("원본 200×100px", preview.Text);
        Assert.Contains("x 0.25~0.75, y 0.00~1.00", preview.Text);
        Assert.Equal([(34 + 900 + 12, 22 + 450 + 12)], Images(preview.Content));

        // Three candidates in two columns make two rows: 8 + 2 × 308 = 624 wide and 8 + 2 × (34 +
        // 225 + 8) = 542 high.
        var sheet = await mcp.CallAsync("image_sheet", new { paths = new[] { wide, tall, wide }, columns = 2 });
        Assert.Contains("후보 3장", sheet.Text);
        Assert.Contains("2. " + tall + " — 100×200px", sheet.Text);
        Assert.Equal([(8 + 2 * 308, 8 + 2 * (34 + 225 + 8))], Images(sheet.Content));

        // picture_preview only draws a proposed crop (left 0.2) over the placed picture. The
        // shape's own crop is still none afterwards.
        var placed = await mcp.CallAsync("picture_preview", new { file = path, slide = 1, shape = "사진", crop = new { left = 0.2 } });
        Assert.False(placed.IsError, placed.Text);
        Assert.Contains("원본 200×100px", placed.Text);
        Assert.Contains("바꿔 볼 영역(노란 점선)", placed.Text);
        Assert.Equal([(34 + 900 + 12, 22 + 450 + 12)], Images(placed.Content));
        Assert.True(ppt.ListShapes(path, 1).Single(s => s.Name == "사진").Picture!.Crop.IsNone);

        // 압축: confirm 없이는 보여 주기만, confirm이면 큰 그림만 쪽 크기의 150dpi로 줄인다.
        var shown = await Ok(mcp, "compress_pictures", new { file = path, dpi = 150 });
        Assert.Contains("「큰 사진」", shown);
        Assert.Contains("건너뜀: 1쪽 「사진」", shown);
        Assert.Contains("고치지 않았습니다", shown);
        Assert.Contains(PptxPictureReader.ReadDocumentSize(path)!.Pictures, p => p.PixelWidth == 2000);
        // With confirm, the large picture is resampled to 208×104, the rounded target worked out
        // above.
        Assert.Contains("적용: 1개를 바꿨습니다", await Ok(mcp, "compress_pictures", new { file = path, dpi = 150, confirm = true }));
        var compressed = PptxPictureReader.ReadDocumentSize(path)!.Pictures.Single(p => p.ShapeName == "큰 사진");
        Assert.Equal((208, 104), (compressed.PixelWidth, compressed.PixelHeight));

        // 그림 계획: dry_run은 고치지 않고, 실제로는 칸을 나눠 넣고 축소판을 준다. @focus=는 그림마다 잡힌다.
        var plan = new[] { "# 칸마다 그림", "1|칸|넓은.png@focus=1,0.5;높은.png", "1|없는칸|넓은.png" };
        var cells = new JsonObject { ["칸"] = new JsonObject { ["left"] = 20, ["top"] = 200, ["width"] = 203, ["height"] = 100 } };
        // dry_run describes the two side-by-side pictures without touching the slide, which still
        // holds only its two original pictures.
        var dry = await Ok(mcp, "apply_picture_plan", new { file = path, plan, base_dir = folder, cells, dry_run = true });
        Assert.Contains("| 1 | 칸 | 할 일 | 2장 나란히", dry);
        Assert.Equal(2, ppt.ListShapes(path, 1).Count(s => s.Picture is not null));
        // The real run fills the known cell and reports the unknown cell as an error row without
        // failing the whole call. It returns one image.
        var real = await mcp.CallAsync("apply_picture_plan", new { file = path, plan, base_dir = folder, cells });
        Assert.False(real.IsError, real.Text);
        Assert.Contains("| 1 | 칸 | 넣음 |", real.Text);
        Assert.Contains("| 1 | 없는칸 | 오류 |", real.Text);
        Assert.Single(Images(real.Content));
        var planned = ppt.ListShapes(path, 1).Where(s => s.Picture is not null && s.Top == 200).OrderBy(s => s.Left).ToList();
        // The 203pt cell holds two 100pt pictures with 3pt between them, so the second starts at
        // 123. The first, 200×100 with focus 1,0.5, is cropped like set_picture_crop above: Left
        // 0.5, Right 0.
        Assert.Equal([(20f, 100f), (123f, 100f)], planned.Select(s => (s.Left, s.Width)));
        Assert.Equal((0.5f, 0f), (MathF.Round(planned[0].Picture!.Crop.Left, 3), MathF.Round(planned[0].Picture!.Crop.Right, 3)));

        // 출처: add_picture의 source·license를 쪽별로 모아 파일과 발표자 메모에 쓴다.
        await Ok(mcp, "add_picture", new { file = path, slide = 1, path = tall, left = 600, top = 300, width = 50, height = 100, source = "기관 A", license = "CC BY 4.0" });
        var md = Path.Combine(folder, "출처.md");
        // write_notes also writes the credit line into slide 1's speaker notes. Pictures added
        // without a source are listed as unrecorded.
        var credits = await Ok(mcp, "export_picture_credits", new { file = path, output_path = md, write_notes = true });
        Assert.Contains(": 기관 A (CC BY 4.0) · 파일 높은.png", File.ReadAllText(md));
        Assert.Contains("출처 미기록", credits);
        Assert.Equal("그림 출처: 기관 A (CC BY 4.0)", TestDeck.Notes(path, 1));
    }

    [Fact]
    public async Task Slides_are_imported_deleted_with_confirm_and_moved()
    {
        var ppt = Ppt.Fresh();
        // Each deck has one slide per title with a single 제목 text box, so Ppt.Titles reads back
        // the slide order.
        string Deck(params string[] titles) => Ppt.Deck(titles.Select(t => new Item[] { new TextBox("제목", t) }).ToArray());
        var path = Deck("가", "나", "다");
        var other = Deck("하나", "둘", "셋");
        using var mcp = Connect(ppt);

        // Slides 1 and 2 of the other deck, inserted after slide 3, become slides 4 and 5.
        Assert.Contains("4~5쪽(2쪽)", await Ok(mcp, "import_slides", new { file = path, source = other, from = 1, to = 2, after = 3 }));
        Assert.Equal(["가", "나", "다", "하나", "둘"], Ppt.Titles(ppt, path));

        // 창에 열리지 않은 파일은 바로 저장되니 confirm이 있어야 지운다.
        var refused = await mcp.CallAsync("delete_slides", new { file = path, slides = "4-5" });
        Assert.True(refused.IsError);
        Assert.Contains("confirm=true", refused.Text);
        Assert.Equal(5, Ppt.Titles(ppt, path).Count());
        Assert.Contains("- 4쪽 하나", await Ok(mcp, "delete_slides", new { file = path, slides = new[] { 4, 5 }, confirm = true }));
        Assert.Equal(["가", "나", "다"], Ppt.Titles(ppt, path));

        // Moving slide 1 to position 3 shifts the others up, so 가,나,다 becomes 나,다,가, and the saved
        // file shows the same order.
        await Ok(mcp, "move_slide", new { file = path, slide = 1, to = 3 });
        Assert.Equal(["나", "다", "가"], Ppt.Titles(ppt, path));
        Assert.Equal("가", TestDeck.Text(path, 3, "제목"));

        // 창에 열린 문서는 confirm 없이 지우고, 저장은 사용자가 한다.
        Ppt.OpenInWindow(path);
        // The deletion shows in the open document, but the file is not saved, so slide 3 of the
        // file on disk still reads 가.
        await Ok(mcp, "delete_slides", new { file = path, slides = new[] { 3 } });
        Assert.Equal(["나", "다"], Ppt.Titles(ppt, path));
        Assert.Equal("가", TestDeck.Text(path, 3, "제목"));
    }

    [Fact]
    public async Task Agent_tools_read_and_write_through_the_catalog()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("제목", "원래 제목"), new TextBox("본문", "본문", Top: 200)]);
        using var mcp = Connect(ppt);

        var shapes = await Ok(mcp, "list_shapes", new { file = path, slide = 1 });
        Assert.Contains("제목", shapes);
        Assert.Contains("원래 제목", shapes);

        // set_paragraphs writes one paragraph per array item into the named shape. The other shape
        // on the slide keeps its text.
        await Ok(mcp, "set_paragraphs", new { file = path, slide = 1, shape = "제목", paragraphs = new[] { "새 제목", "둘째 문단" } });
        Assert.Equal("새 제목\n둘째 문단", TestDeck.Text(path, 1, "제목"));
        Assert.Equal("본문", TestDeck.Text(path, 1, "본문"));
    }
}
