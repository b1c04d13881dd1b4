using ValdeVo.Models;
using Xunit;

namespace ValdeVo.Tests;

public class PptReadTests
{
    [Fact]
    public void Slides_shapes_tables_and_formats_are_read()
    {
        var ppt = Ppt.Fresh();
        var png = TestDeck.PngFile(TestDeck.TempFolder(), "사진.png", 40, 20);
        var path = Ppt.Deck(
            [new TextBox("제목 1", "사업 개요", 40, 20, 640, 50, 28, TitlePlaceholder: true),
             new Group("묶음", new TextBox("상자", "왼쪽", 40, 100, 200, 40), new TextBox("상자", "오른쪽", 300, 100, 200, 40)),
             new Table("표 1", [["구분", "금액"], ["인건비", "1,200"]], 40, 300, 400, 80)],
            [new TextBox("본문", "둘째 쪽\n두 번째 문단", 40, 40, 300, 80, 14)]);
        ppt.PlacePictures(path, 2, [new PictureRequest(png, 400, 40, 200, 100) { Credit = "사진: 기관" }]);

        Assert.Equal([(1, "사업 개요"), (2, "둘째 쪽 두 번째 문단")], ppt.ListSlides(path));

        var shapes = ppt.ListShapes(path, 1);
        Assert.Equal(["제목 1", "상자", "상자", "표 1"], shapes.Select(s => s.Name));
        Assert.Equal(14, shapes[0].Type);
        Assert.Equal(("묶음", 300f), (shapes[2].GroupPath, shapes[2].Left));
        Assert.NotEqual(shapes[1].Address, shapes[2].Address);
        Assert.Equal((2, 2), (shapes[3].TableRows, shapes[3].TableColumns));
        var picture = ppt.ListShapes(path, 2).Single(s => s.Picture is not null).Picture!;
        Assert.Equal((40, 20, "사진: 기관"), (picture.PixelWidth, picture.PixelHeight, picture.Credit));
        Assert.Equal(png, picture.SourcePath);

        Assert.Equal([["구분", "금액"], ["인건비", "1,200"]], ppt.ReadTable(path, 1, "표 1"));
        Assert.Equal("오른쪽", ppt.GetShapeInfo(path, 1, shapes[2].Address).FullText);
        var body = ppt.GetShapeInfo(path, 2, "본문");
        Assert.Equal(("둘째 쪽\r두 번째 문단", 80f, 14f), (body.FullText, body.BoxHeight, body.FontSize));

        var layout = ppt.GetSlideLayout(path, 2);
        Assert.Equal((720f, 540f), (layout.SlideWidth, layout.SlideHeight));
        Assert.Contains(layout.Shapes, s => s.Name == "본문" && s.Category == ShapeCategory.Text && s.TextLines!.Count == 2);
        Assert.Contains(layout.Shapes, s => s.Category == ShapeCategory.Image);

        var format = ppt.GetTextFormat(path, 1, "제목 1");
        Assert.Equal((28f, false), (format.Size, format.Bold));
    }
}
