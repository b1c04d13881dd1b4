using ValdeVo.Models;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

public class StoreTests
{
    [Fact]
    public void Editor_stores_round_trip_tree_marks_labels_and_history()
    {
        // 트리 구조: 부모·자식과 사용자가 준 역할이 남고, 새로 생긴 도형은 맨 아래에 붙는다.
        var deck = "stores-" + Guid.NewGuid().ToString("N")[..6] + ".pptx";
        PptSlideInfo Shape(string name) => new(1, name, name, name, 10, 20, 1, false);
        var parent = new PptNode(Shape("그룹"));
        var child = new PptNode(Shape("제목"), parent);
        child.SetRole(ShapeRole.Title);
        parent.Children.Add(child);
        TreeStructureStore.Save(deck, [parent, new PptNode(Shape("본문"))]);

        var loaded = TreeStructureStore.Load(deck, [Shape("본문"), Shape("제목"), Shape("그룹"), Shape("새 상자")])!;
        Assert.Equal(["그룹", "본문", "새 상자"], loaded.Select(n => n.Shape.ShapeName));
        var title = Assert.Single(loaded[0].Children);
        Assert.Equal((ShapeRole.Title, true, loaded[0]), (title.Shape.Role, title.Shape.IsUserLabeled, title.Parent));
        Assert.Null(TreeStructureStore.Load("없는 문서.pptx", []));

        // 빨간 표시: 같은 문단은 한 번만, 지우면 비어 있다.
        var path = "/decks/" + deck;
        MarkStore.Add(path, [new(1, "본문", 2, 0x0000FF, -1), new(1, "본문", 3, 0x0000FF, -1)]);
        MarkStore.Add(path, [new(1, "본문", 2, 0x00FF00, -1)]);
        Assert.Equal([2, 3], MarkStore.Get(path).Select(m => m.ParagraphIndex));
        MarkStore.Clear(path);
        Assert.Empty(MarkStore.Get(path));

        // 역할 라벨: 같은 도형의 새 라벨이 앞의 것을 대신한다.
        ShapeRoleLabel Label(ShapeRole role) => new(deck, 2, "상자", role, DateTime.Now, "", 18, true, 0.5f, 0.1f, 0.1f, 0.1f, 1, false, 6);
        ShapeRoleLabelStore.Save(Label(ShapeRole.Body));
        ShapeRoleLabelStore.SaveMany([Label(ShapeRole.Caption)]);
        Assert.Equal(ShapeRole.Caption, ShapeRoleLabelStore.LoadAll()[(deck, 2, "상자")].Role);

        // 작업 이력: 최근 것부터.
        ChangeHistoryService.AppendMany([
            new(DateTime.Now, deck, "TextChange", 1, "본문", "옛", "새"),
            new(DateTime.Now, deck, "AutoFit", 0, "*", "", "")]);
        var recent = ChangeHistoryService.LoadRecent(2);
        Assert.Equal(["AutoFit", "TextChange"], recent.Select(e => e.ChangeType));
    }
}
