using ValdeVo.Models;
using Xunit;

namespace ValdeVo.Tests;

public class PptSlideShapeTests
{
    static string Deck(params string[] titles) => Ppt.Deck(titles.Select(t => new Item[] { new TextBox("제목", t) }).ToArray());

    [Fact]
    public void Slides_are_duplicated_moved_deleted_and_imported()
    {
        var ppt = Ppt.Fresh();
        var path = Deck("가", "나", "다");

        Assert.Equal(1, ppt.DuplicateSlide(path, 3, 0));
        Assert.Equal(["다", "가", "나", "다"], Ppt.Titles(ppt, path));
        ppt.MoveSlide(path, 1, 4);
        Assert.Equal(["가", "나", "다", "다"], Ppt.Titles(ppt, path));

        Assert.Equal([(1, "가"), (4, "다")], ppt.DeleteSlides(path, [4, 1]));
        Assert.Equal(["나", "다"], Ppt.Titles(ppt, path));
        Assert.Throws<InvalidOperationException>(() => ppt.DeleteSlides(path, [1, 2]));
        Assert.Throws<ArgumentOutOfRangeException>(() => ppt.DeleteSlides(path, [3]));
        Assert.Equal(["나", "다"], Ppt.Titles(ppt, path));

        var other = Deck("하나", "둘", "셋");
        Assert.Equal(2, ppt.ImportSlide(other, 3, path, 1));
        Assert.Equal(["나", "셋", "다"], Ppt.Titles(ppt, path));
        Assert.Equal((2, 4), ppt.ImportSlides(other, 1, 2, path, 3));
        Assert.Equal(["나", "셋", "다", "하나", "둘"], Ppt.Titles(ppt, path));
    }

    [Fact]
    public void Shapes_are_renamed_moved_added_grouped_and_cleared()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("상자", "왼쪽", 40, 100, 200, 40), new TextBox("상자", "오른쪽", 300, 100, 200, 40), new TextBox("꼬리", "끝", 40, 400)]);
        var right = ppt.ListShapes(path, 1)[1].Address;

        ppt.RenameShape(path, 1, right, "오른 상자");
        ppt.SetShapeGeometry(path, 1, "오른 상자", new ShapeGeometry(Left: 320, Width: 150));
        var moved = ppt.ListShapes(path, 1).Single(s => s.Name == "오른 상자");
        Assert.Equal((320f, 100f, 150f, 40f), (moved.Left, moved.Top, moved.Width, moved.Height));

        var box = ppt.AddTextShape(path, 1, new TextShapeRequest("새 글", 40, 200, 200, 40, Name: "추가 상자", Kind: TextShapeKind.RoundedRectangle,
            FillColor: "#DCE4EF", Bold: true, Align: TextAlign.Center, LineColor: "#1F3864"));
        var many = ppt.AddTextShapes(path, 1, [new TextShapeRequest("하나", 300, 200, 80, 30), new TextShapeRequest("둘", 400, 200, 80, 30, Kind: TextShapeKind.Ellipse)]);
        var line = ppt.AddLine(path, 1, new LineRequest(40, 300, 400, 300, "#FF0000", 2, ArrowHeads.End, Dashed: true, Name: "화살표"));
        Assert.Equal(("추가 상자", "화살표", 2), (box, line, many.Count));
        Assert.Equal("새 글", TestDeck.Text(path, 1, "추가 상자"));
        Assert.Equal("둘", TestDeck.Text(path, 1, many[1]));

        var table = ppt.AddTable(path, 1, new TableRequest(40, 320, 400, [["구분", "내용", ""], ["가", "첫 줄", "끝"]],
            Merges: [new TableMerge(1, 2, 1, 3)], CellStyles: [new TableCellStyle(2, 1, Fill: "#FFF2CC", Bold: true)], Name: "일정표"));
        Assert.Equal(("일정표", 3, 2), (table.Name, table.ColumnWidths.Count, table.RowHeights.Count));
        Assert.Equal([["구분", "내용", ""], ["가", "첫 줄", "끝"]], ppt.ReadTable(path, 1, "일정표").Select(r => r.ToArray()).ToArray());
        var xml = TestDeck.SlideXml(path, 1);
        Assert.Contains("<a:tailEnd type=\"triangle\"", xml);
        Assert.Contains("gridSpan=\"2\"", xml);
        Assert.Contains("FFF2CC", xml);

        var group = ppt.GroupShapes(path, 1, ["상자", "오른 상자"], "상자 묶음");
        Assert.Equal(["상자 묶음", "상자 묶음"], ppt.ListShapes(path, 1).Where(s => s.Name.Contains("상자") && s.GroupPath != "").Select(s => s.GroupPath));
        Assert.Equal(["상자", "오른 상자"], ppt.UngroupShape(path, 1, group).Order());
        Assert.DoesNotContain(ppt.ListShapes(path, 1), s => s.GroupPath != "");

        ppt.DeleteShape(path, 1, "꼬리");
        Assert.DoesNotContain("꼬리", TestDeck.Read(path, 1).Keys);
        int before = ppt.ListShapes(path, 1).Count;
        Assert.Equal(before - 2, ppt.ClearSlide(path, 1, ["추가 상자", "화살표"]));
        Assert.Equal(["추가 상자", "화살표"], ppt.ListShapes(path, 1).Select(s => s.Name).Order());
    }
}
