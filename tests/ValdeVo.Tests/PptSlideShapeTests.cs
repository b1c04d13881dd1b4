using ValdeVo.Models;
using Xunit;

namespace ValdeVo.Tests;

public class PptSlideShapeTests
{
    static string Deck(params string[] titles) => Ppt.Deck(titles.Select(t => new Item[] { new TextBox("제목", t) }).ToArray());

    [Fact]
    public void DeleteSlides_refuses_to_delete_every_slide_or_a_missing_one()
    {
        var ppt = Ppt.Fresh();
        var path = Deck("나", "다");

        Assert.Throws<InvalidOperationException>(() => ppt.DeleteSlides(path, [1, 2]));
        Assert.Throws<ArgumentOutOfRangeException>(() => ppt.DeleteSlides(path, [3]));
        Assert.Equal(["나", "다"], Ppt.Titles(ppt, path));
    }

    [Fact]
    public void Added_shapes_carry_their_fill_line_dash_and_cell_styles()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("제목", "도형 쪽")]);

        var box = ppt.AddTextShape(path, 1, new TextShapeRequest("새 글", 40, 200, 200, 40, Name: "추가 상자", Kind: TextShapeKind.RoundedRectangle,
            FillColor: "#DCE4EF", Bold: true, Align: TextAlign.Center, LineColor: "#1F3864"));
        var line = ppt.AddLine(path, 1, new LineRequest(40, 300, 400, 300, "#FF0000", 2, ArrowHeads.End, Dashed: true, Name: "화살표"));
        Assert.Equal(("추가 상자", "화살표"), (box, line));
        Assert.True(TestDeck.Read(path, 1)["추가 상자"].Single().Bold);

        ppt.AddTable(path, 1, new TableRequest(40, 320, 400, [["구분", "내용", ""], ["가", "첫 줄", "끝"]],
            Merges: [new TableMerge(1, 2, 1, 3)], CellStyles: [new TableCellStyle(2, 1, Fill: "#FFF2CC", Bold: true)], Name: "일정표"));
        var xml = TestDeck.SlideXml(path, 1);
        Assert.Contains("DCE4EF", xml);
        Assert.Contains("1F3864", xml);
        Assert.Contains("<a:tailEnd type=\"triangle\"", xml);
        Assert.Contains("prstDash", xml);
        Assert.Contains("gridSpan=\"2\"", xml);
        Assert.Contains("FFF2CC", xml);
    }
}
