using ValdeVo.Models;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

public class PptTextTests
{
    static string Deck() => Ppt.Deck(
        [new TextBox("제목", "2025년 사업 계획"), new TextBox("본문", "첫째 문단\n둘째 문단\n셋째 문단", Top: 150, Height: 120)],
        [new TextBox("본문", "사업 예산은 2025년 기준")]);

    [Fact]
    public void ReplaceText_and_rules_change_all_shapes_or_only_the_targets()
    {
        var ppt = Ppt.Fresh();
        var path = Deck();

        Assert.Equal(1, ppt.ReplaceText(path, "2025", "2026", [(2, "본문")]));
        Assert.Equal("2025년 사업 계획", TestDeck.Text(path, 1, "제목"));
        Assert.Equal("사업 예산은 2026년 기준", TestDeck.Text(path, 2, "본문"));
        Assert.Equal(2, ppt.ReplaceText(path, "사업", "과제"));
        Assert.Equal("2025년 과제 계획", TestDeck.Text(path, 1, "제목"));

        var changes = ppt.ApplyRules(path, [new ReplaceRule { Find = "과제", Replace = "연구" }, new ReplaceRule { Find = "없는 말", Replace = "x" }]);
        Assert.Equal([(1, "제목", "2025년 과제 계획", "2025년 연구 계획"), (2, "본문", "과제 예산은 2026년 기준", "연구 예산은 2026년 기준")], changes);
        Assert.Equal("연구 예산은 2026년 기준", TestDeck.Text(path, 2, "본문"));

        Assert.Equal(3, ppt.ReplaceTextInShape(path, 1, "본문", "문단", "단락"));
        Assert.Equal("첫째 단락\n둘째 단락\n셋째 단락", TestDeck.Text(path, 1, "본문"));
    }

    [Fact]
    public void Paragraph_edits_replace_insert_delete_mark_red_and_restore()
    {
        var ppt = Ppt.Fresh();
        var path = Deck();

        var result = ppt.SetParagraphTexts(path, [
            new ParagraphEdit(1, "본문", 1, "고친 첫째"),
            new ParagraphEdit(1, "본문", 3, "덧붙인 넷째", ParagraphEditKind.Insert),
            new ParagraphEdit(1, "본문", 9, "없는 문단"),
            new ParagraphEdit(1, "없는 상자", 1, "x")], markRed: true);

        Assert.Equal("고친 첫째\n둘째 문단\n셋째 문단\n덧붙인 넷째", TestDeck.Text(path, 1, "본문"));
        Assert.Equal(2, result.Failures.Count);
        var runs = TestDeck.Read(path, 1)["본문"];
        Assert.Equal(["FF0000", null, null, "FF0000"], runs.Select(r => r.Color));

        ppt.RestoreParagraphColors(path, result.Snapshots);
        Assert.All(TestDeck.Read(path, 1)["본문"], r => Assert.NotEqual("FF0000", r.Color));

        ppt.SetParagraphTexts(path, [new ParagraphEdit(1, "본문", 2, "", ParagraphEditKind.Delete)], markRed: false);
        Assert.Equal("고친 첫째\n셋째 문단\n덧붙인 넷째", TestDeck.Text(path, 1, "본문"));

        ppt.SetShapeText(path, 2, "본문", "새 본문");
        Assert.Equal("새 본문", TestDeck.Text(path, 2, "본문"));
    }

    [Fact]
    public void Colors_formats_fonts_and_notes_are_written()
    {
        var ppt = Ppt.Fresh();
        var path = Deck();

        Assert.Equal(3, ppt.SetTextColor(path, 1, "본문", "문단", "#0070C0"));
        Assert.Equal(["0070C0", "0070C0", "0070C0"], TestDeck.Read(path, 1)["본문"].Where(r => r.Text == "문단").Select(r => r.Color));

        ppt.SetTextFormat(path, 1, "제목", new TextFormatPatch(Size: 32, Bold: true, Color: "#C00000", FontName: "Gulim"));
        var title = TestDeck.Read(path, 1)["제목"].Single();
        Assert.Equal((32f, true, "C00000", "Gulim"), (title.Size, title.Bold, title.Color, title.Font));
        Assert.Equal((32f, true), (ppt.GetTextFormat(path, 1, "제목").Size, ppt.GetTextFormat(path, 1, "제목").Bold));

        var rules = PptRules.Current;
        (rules.AllowedFonts, rules.FontFallbackMap, rules.DefaultFontFallback) = (["맑은 고딕"], new() { ["Gulim"] = "맑은 고딕" }, "맑은 고딕");
        Assert.True(ppt.NormalizeFonts(path) >= 1);
        Assert.Equal("맑은 고딕", TestDeck.Read(path, 1)["제목"].Single().Font);

        ppt.SetNotesParagraph(path, 2, "[출처]", "[출처] 2025 보고서");
        ppt.SetNotesParagraph(path, 2, "[메모]", "[메모] 확인 필요");
        ppt.SetNotesParagraph(path, 2, "[출처]", "[출처] 2026 보고서");
        ppt.SetNotesParagraph(path, 2, "[메모]", "");
        Assert.Equal("[출처] 2026 보고서", TestDeck.Notes(path, 2));
    }
}
