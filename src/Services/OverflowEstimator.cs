using System;
using System.Collections.Generic;
using System.Linq;
using ValdeVo.Models;

namespace ValdeVo.Services;

public static class OverflowEstimator
{
    // 상자에 다 들어가는지 미리 짐작한다.
    //   줄 하나가 차지하는 높이 = 상자 높이 ÷ 현재 줄 수
    //   예상 줄 수 = 새 문단마다 (반각 환산 폭 ÷ 줄 최대폭), 올림
    //   상자 높이보다 크면 넘친다
    // PowerPoint가 실제 세로 채우기 때는 글자를 줄인다. 그래서 줄 수(마지막 줄) 대신
    // 높이로 보며, 넘쳐도 PPT가 글자를 줄여 맞출 수 있다 — 그래서 "초과 예상(경고)"
    // 이고 줄 수가 늘어나는(오류) 표시와 구분해 쓴다.
    public static string Estimate(PptSlideInfo shape, IReadOnlyList<string> newParagraphs)
    {
        // A zero or negative size gives no usable ratio, and LineCount 0 would divide by zero. An
        // empty result means no warning.
        if (shape.MaxLineHw <= 0 || shape.LineCount <= 0 || shape.BoundHeight <= 0 || shape.BoxHeight <= 0)
        {
            return "";
        }
        // Example: BoundHeight 120 over 4 lines gives 30 per line, so 5 estimated lines make 150,
        // which is compared with BoxHeight plus the tolerance.
        var lineHeight = shape.BoundHeight / shape.LineCount;
        var estimatedLines = newParagraphs.Sum(p => EstimateLines(p, shape.MaxLineHw));
        if (estimatedLines <= 0) return "";
        var estimatedHeight = estimatedLines * lineHeight;
        if (estimatedHeight <= shape.BoxHeight + PptRules.Current.OverflowTolerance) return "";

        var nowLines = shape.LineCount;
        return estimatedLines <= nowLines
            ? "상자 초과 예상"
            : $"{nowLines}줄 → {estimatedLines}줄 예상 (상자 초과)";
    }

    // 문단 안의 줄(세로 탭으로 나뉜 조각)마다 통째로 잰다. 줄 최대폭을 넘지
    // 않는 줄은 1줄이고, 넘는 줄만 ceil 로 올림한다.
    static int EstimateLines(string paragraph, int maxLineHw)
    {
        var lines = 0;
        foreach (var line in paragraph.Split('\u000b'))
        {
            var w = PptSlideInfo.CalcHalfWidth(line);
            lines += w <= 0 ? 1 : (int)Math.Ceiling(w / (double)maxLineHw);
        }
        return lines;
    }
}
