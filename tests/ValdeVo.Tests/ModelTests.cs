/*
 * Unit tests for helpers that need no server: the schedule Markdown reader, picture fitting
 * arithmetic, the pasted edit-plan parser, the overflow estimate, shape addresses and the shape
 * role classifier. Each test feeds hand-built input and checks the exact values produced, so the
 * expected numbers below state the rules these helpers keep.
 */
using ValdeVo.Models;
using ValdeVo.Schedule;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

public class ModelTests
{
    [Fact]
    public void ScheduleMarkdown_reads_groups_sections_month_parts_and_milestones()
    {
        // The single # heading is the title, ## headings are groups and ### headings sections. A
        // table may sit directly under a group. A ## heading with a colon becomes a milestone
        // group split into label and name.
        var doc = ScheduleMarkdown.Parse("""
            # 사업 일정
            ## 1. 설계
            ### 기본설계
            | 항목 | 시작 | 끝 |
            |---|---|---|
            | 현황 조사 | 2025-03 상순 | 2025-04 하순 |
            | 도면 | 2025-05-02 | 2025-06 |
            ## 2. 시공
            | 기초 | 2025-07 중순 | 2025-08 중순 |
            ## 이정표: 보고회
            | 착수보고 | 2025-03 초 |
            """);

        Assert.Equal("사업 일정", doc.Title);
        Assert.Equal(["설계", "시공"], doc.Groups.Select(g => g.Name));
        var survey = doc.Groups[0].Sections.Single(s => s.Name == "기본설계").Tasks[0];
        // A 상순 start becomes day 1 and a 하순 end the month's last day, so 2025-03 상순 to 2025-04 하순
        // is March 1 to April 30. A bare month as an end gives its last day, June 30.
        Assert.Equal((new DateTime(2025, 3, 1), new DateTime(2025, 4, 30)), (survey.Start, survey.End));
        Assert.Equal(new DateTime(2025, 6, 30), doc.Groups[0].Tasks.ElementAt(1).End);
        // 중순 means the 11th as a start and the 20th as an end.
        Assert.Equal((new DateTime(2025, 7, 11), new DateTime(2025, 8, 20)), (doc.Groups[1].Tasks.First().Start, doc.Groups[1].Tasks.First().End));
        var milestones = Assert.Single(doc.MilestoneGroups);
        // 초 on a milestone resolves to the 5th of the month.
        Assert.Equal(("이정표", "보고회", new DateTime(2025, 3, 5)), (milestones.Label, milestones.Name, milestones.Milestones[0].Date));
        // Month 13 is rejected rather than rolled into the next year.
        Assert.False(ScheduleMarkdown.TryParseDate("2025-13", false, out _));
    }

    [Fact]
    public void PictureFitter_fits_places_and_divides_boxes()
    {
        var box = new BoxF(0, 0, 100, 100);
        // A 2:1 picture covering a square box shows half its width, so a quarter is cropped from
        // each side.
        var (cover, coverCrop) = PictureFitter.Fit(200, 100, null, box, PictureFit.Cover);
        Assert.Equal(box, cover);
        Assert.Equal(new CropFractions(0.25f, 0, 0.25f, 0), coverCrop);
        var (contain, containCrop) = PictureFitter.Fit(200, 100, null, box, PictureFit.Contain);
        // Contain keeps the whole picture: 100×50, centred vertically at top 25.
        Assert.Equal(new BoxF(0, 25, 100, 50), contain);
        Assert.True(containCrop.IsNone);
        Assert.Equal((box, CropFractions.None), PictureFitter.Fit(200, 100, null, box, PictureFit.Stretch));
        // Cropping half from each side leaves no width to fit, so Fit throws.
        Assert.Throws<ArgumentException>(() => PictureFitter.Fit(200, 100, new CropFractions(0.5f, 0, 0.5f, 0), box, PictureFit.Cover));

        var focused = PictureFitter.Place(new PictureRequest("x.png", 0, 0, 100, 100) { Focus = new FocusPoint(1, 0.5f) }, 200, 100);
        Assert.Equal(0.5f, focused.crop.Left, 3);
        Assert.Equal(0f, focused.crop.Right, 3);
        // Zoom is refused together with Contain fitting.
        Assert.Throws<ArgumentException>(() => PictureFitter.Place(
            new PictureRequest("x.png", 0, 0, 100, 100, PictureFit.Contain) { Zoom = 2 }, 200, 100));

        // A 2×2 grid with gap 10 in a 100 box has cells of (100 − 10)/2 = 45, so the fourth cell
        // starts at 55,55.
        Assert.Equal(new BoxF(55, 55, 45, 45), PictureFitter.Grid(box, 2, 2, 10)[3]);
        var split = PictureFitter.Split(new BoxF(0, 0, 100, 40), 2, 0);
        Assert.Equal([new BoxF(0, 0, 50, 40), new BoxF(50, 0, 50, 40)], split);
        // Twenty columns need 19 × 10 = 190 of gaps inside 100, so Grid throws.
        Assert.Throws<ArgumentException>(() => PictureFitter.Grid(box, 1, 20, 10));

        // 자리를 지키지 않는 다시 자르기: 원본 그림의 자리에 맞춰 도형이 옮겨진다.
        var (moved, reset) = PictureFitter.Recrop(new BoxF(50, 0, 100, 100), 200, 100,
            new CropFractions(0.25f, 0, 0.25f, 0), new PictureCropRequest(Reset: true, KeepFrame: false));
        // The 100pt frame showed the middle half of the 200px picture at one point per pixel.
        // Reset without keeping the frame restores the full 200-wide picture, starting 50 further
        // left at x 0.
        Assert.Equal((new BoxF(0, 0, 200, 100), CropFractions.None), (moved, reset));
        var (kept, _) = PictureFitter.Recrop(box, 200, 100, CropFractions.None, new PictureCropRequest(Reset: true));
        // When the frame is kept, reset fits the whole picture inside it as Contain does: (0, 25,
        // 100, 50).
        Assert.Equal(new BoxF(0, 25, 100, 50), kept);
    }

    [Fact]
    public void PastedPlanParser_reads_ids_in_plain_and_table_lines()
    {
        var known = new[]
        {
            new ParagraphEntry("S1-1-1", 1, "제목", 1, 1, "옛 제목"),
            new ParagraphEntry("S1-2-1", 1, "본문", 2, 1, "첫 문단"),
            new ParagraphEntry("S1-2-2", 1, "본문", 2, 2, "둘째 문단"),
        };
        // Only lines inside the code fence are read. An id with a colon, a table row with the id
        // first and the new text last, an arrow to (삭제) for empty text, and id+ = for an insert
        // whose literal \n becomes a vertical tab are all accepted. Unknown ids give warnings; a
        // known id with no separator is returned unmatched.
        var result = PastedPlanParser.Parse("""
            ```
            S1-1-1: 새 제목
            | S1-2-1 | 첫 문단 | 고친 첫 문단 |
            S1-2-2 → (삭제)
            S1-2-2+ = 덧붙인 줄\n둘째 줄
            S9-1-1: 없는 문단
            S1-1-1 그냥 설명
            ```
            """, known);

        Assert.Equal(
            [("S1-1-1", "새 제목", false), ("S1-2-1", "고친 첫 문단", false), ("S1-2-2", "", false), ("S1-2-2", "덧붙인 줄\u000b둘째 줄", true)],
            result.Changes.Select(c => (c.Id, c.NewText, c.Insert)));
        Assert.Contains(result.Warnings, w => w.StartsWith("S9-1-1"));
        Assert.Equal(["S1-1-1 그냥 설명"], result.UnmatchedLines);
    }

    [Fact]
    public void OverflowEstimator_flags_a_line_that_no_longer_fits()
    {
        // 20pt 줄 2개로 상자 높이 40pt가 찬 상자, 한 줄에 반각 20자.
        var shape = new PptSlideInfo(1, "본문", "가나다라마바사아자차", "", 40, 40, 2, false) { MaxLineHw = 20 };
        // Ten full-width characters fill the 20 half-width units exactly. An eleventh wraps the
        // first line, and three 20pt lines exceed the 40pt box. MaxLineHw 0 turns the estimate
        // off.
        Assert.Equal("", OverflowEstimator.Estimate(shape, ["가나다라마바사아자차", "짧은 줄"]));
        Assert.Equal("2줄 → 3줄 예상 (상자 초과)", OverflowEstimator.Estimate(shape, ["가나다라마바사아자차카", "짧은 줄"]));
        Assert.Equal("", OverflowEstimator.Estimate(shape with { MaxLineHw = 0 }, ["아주 긴 줄아주 긴 줄아주 긴 줄아주 긴 줄"]));
    }

    [Fact]
    public void ShapeAddress_parses_and_formats_group_occurrence_id_and_cell()
    {
        var a = ShapeAddress.Parse("그룹 1/상자#2");
        Assert.Equal(["그룹 1"], a.GroupPath);
        Assert.Equal(("상자", 2), (a.Name, a.Occurrence));
        var candidates = new (IReadOnlyList<string>, string)[] { (["그룹 1"], "상자"), ([], "상자"), (["그룹 1"], "상자") };
        // Candidates 0 and 2 are both 상자 in 그룹 1, so occurrence 2 selects index 2. A fourth 상자
        // does not exist, which gives -1.
        Assert.Equal(2, a.Select(candidates));
        Assert.Equal(-1, ShapeAddress.Parse("상자#4").Select(candidates));

        // @ followed by a number addresses a shape by id and leaves Name empty; [RnCm] after a
        // name addresses a table cell.
        var id = ShapeAddress.Parse("@1234");
        Assert.Equal((1234, ""), (id.Id, id.Name));
        var cell = ShapeAddress.Parse("표 3 [R1C2]");
        Assert.Equal(("표 3", 1, 2, true), (cell.Name, cell.Row, cell.Col, cell.IsTableCell));

        // Format adds #n only when the name occurs more than once (2 of 3, not 1 of 1).
        // FormatStable uses the id instead.
        Assert.Equal("상자#2", ShapeAddress.Format("상자", 2, 3));
        Assert.Equal("상자", ShapeAddress.Format("상자", 1, 1));
        Assert.Equal("@77", ShapeAddress.FormatStable("상자", 2, 77));
    }

    [Fact]
    public void ShapeRoleClassifier_uses_labels_names_fonts_and_repeats()
    {
        PptSlideInfo Text(int slide, string name, string text, float size) => new(slide, name, text, text, 20, 30, 1, false, size);
        var shapes = new List<PptSlideInfo>();
        for (int s = 1; s <= 3; s++)
            shapes.AddRange([Text(s, "머리", "1. 사업 개요", 12), Text(s, "큰 글", $"핵심 메시지 {s}", 28), Text(s, "본문", $"설명 문단 {s}", 14)]);
        shapes.Add(Text(1, "Slide Number 3", "1", 10));
        shapes.Add(new PptSlideInfo(2, "아이콘", "", "", 20, 20, 0, false) { IsImage = true });
        shapes.Add(new PptSlideInfo(2, "사진", "", "", 200, 200, 0, false) { IsImage = true });
        var labels = new Dictionary<(string, int, string), ShapeRoleLabel>
        {
            // Labels are keyed by file, slide and shape name; this one marks slide 3's body as a
            // caption.
            [("deck.pptx", 3, "본문")] = new("deck.pptx", 3, "본문", ShapeRole.Caption, DateTime.Now, "", 14, false, 0, 0, 0, 0, 1, false, 8),
        };

        var roles = ShapeRoleClassifier.Classify(new PresentationAnalysis([], shapes, []), labels, "deck.pptx");

        // The numbered heading repeated at 12pt on every slide is read as a chapter, the 28pt text
        // as a title and the 14pt text as body. The stored label overrides slide 3's body.
        Assert.Equal(ShapeRole.Chapter, roles[(1, "머리")]);
        Assert.Equal(ShapeRole.Title, roles[(1, "큰 글")]);
        Assert.Equal(ShapeRole.Body, roles[(1, "본문")]);
        Assert.Equal(ShapeRole.Caption, roles[(3, "본문")]);
        Assert.Equal(ShapeRole.PageNumber, roles[(1, "Slide Number 3")]);
        // Of the two text-less images on slide 2, the 20×20 one is read as a bullet icon and the
        // 200×200 one as content.
        Assert.Equal(ShapeRole.BulletIcon, roles[(2, "아이콘")]);
        Assert.Equal(ShapeRole.ContentImage, roles[(2, "사진")]);
    }
}
