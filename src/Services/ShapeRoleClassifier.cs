using System.Collections.Generic;
using System.Linq;
using ValdeVo.Models;

namespace ValdeVo.Services;

/// <summary>
/// Shape의 의미적 역할을 자동 분류한다.
///
/// 분류 방식:
/// 1. 사용자가 직접 지정한 Role (최우선)
/// 2. 텍스트 내용 + 위치 + 폰트 크기 기반 Heuristic
/// </summary>
public static class ShapeRoleClassifier
{
    /// <summary>
    /// 슬라이드 전체를 분류한다. Key: (SlideIndex, ShapeName), Value: ShapeRole
    /// </summary>
    public static Dictionary<(int, string), ShapeRole> Classify(
        PresentationAnalysis analysis,
        Dictionary<(string, int, string), ShapeRoleLabel> userLabels,
        string presentationName)
    {
        var result = new Dictionary<(int, string), ShapeRole>();

        // 전체 슬라이드에서 동일 텍스트가 3회 이상 반복되는 shape = Chapter 추정
        var textFreq = new Dictionary<string, int>();
        foreach (var s in analysis.Shapes)
        {
            if (s.IsEmpty || s.IsImage) continue;
            var norm = NormalizeText(s.FullText);
            // Only texts under 100 characters are counted, so long repeated body text does not
            // become a chapter.
            if (norm.Length > 0 && norm.Length < 100)
                textFreq[norm] = textFreq.GetValueOrDefault(norm) + 1;
        }
        // Three occurrences anywhere in the deck qualify, even three on a single slide.
        var masterTexts = textFreq
            .Where(kv => kv.Value >= 3)
            .Select(kv => kv.Key)
            .ToHashSet();

        // 슬라이드별 최대 폰트 크기 (Title 후보)
        var slideMaxFont = new Dictionary<int, float>();
        foreach (var s in analysis.Shapes)
        {
            // Shapes without a font size are ignored. A slide with only such shapes gets no entry,
            // so the largest-font rule never fires there.
            if (s.IsEmpty || s.IsImage || s.FontSize <= 0) continue;
            if (!slideMaxFont.TryGetValue(s.SlideIndex, out var cur) || s.FontSize > cur)
                slideMaxFont[s.SlideIndex] = s.FontSize;
        }

        foreach (var s in analysis.Shapes)
        {
            // Two shapes with the same name on one slide share a key, and the later one wins.
            var key = (s.SlideIndex, s.ShapeName);

            // 1. 사용자 라벨 우선
            if (userLabels.TryGetValue(
                    (presentationName, s.SlideIndex, s.ShapeName), out var label))
            {
                result[key] = label.Role;
                continue;
            }

            // 2. Heuristic 분류
            if (s.IsImage)
            {
                result[key] = ClassifyImage(s);
                continue;
            }

            if (s.IsEmpty)
            {
                result[key] = ShapeRole.Unknown;
                continue;
            }

            result[key] = ClassifyText(s, masterTexts, slideMaxFont);
        }

        return result;
    }

    private static ShapeRole ClassifyText(
        PptSlideInfo shape,
        HashSet<string> masterTexts,
        Dictionary<int, float> slideMaxFont)
    {
        // Checks run in order and the first match wins. A name containing "Footer" beats repeated
        // text, and a short number such as "12" becomes PageNumber before the Chapter check.
        var name = shape.ShapeName;
        var text = shape.FullText.Trim();

        // Shape 이름에 "Slide Number" / "슬라이드 번호"
        if (name.Contains("Slide Number", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("슬라이드 번호", StringComparison.Ordinal))
            return ShapeRole.PageNumber;

        if (name.Contains("Footer", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("바닥글", StringComparison.Ordinal))
            return ShapeRole.Footer;

        // 순수 숫자 짧은 텍스트 = 페이지 번호
        if (text.Length <= 4 && int.TryParse(text.Trim(), out _))
            return ShapeRole.PageNumber;

        // 마스터 반복 텍스트 = Chapter
        if (masterTexts.Contains(NormalizeText(text)))
            return ShapeRole.Chapter;

        // Shape 이름에 "Title" / "제목"
        if (name.Contains("Title", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("제목", StringComparison.Ordinal))
            return ShapeRole.Title;

        // 슬라이드 내 최대 폰트 = Title 후보
        if (shape.FontSize > 0 &&
            slideMaxFont.TryGetValue(shape.SlideIndex, out var maxFont) &&
            Math.Abs(shape.FontSize - maxFont) < 0.5f &&
            shape.LineCount <= 3)
            return ShapeRole.Title;

        return ShapeRole.Body;
    }

    private static ShapeRole ClassifyImage(PptSlideInfo shape)
    {
        // 매우 작은 이미지 = 불릿 아이콘
        if (shape.BoxHeight < 30f && shape.BoundHeight < 30f)
            return ShapeRole.BulletIcon;
        return ShapeRole.ContentImage;
    }

    private static string NormalizeText(string text)
        => text.Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
}
