/*
 * Turns shape address strings into slide shape objects, reads bullet visibility from a text frame
 * and checks for a running PowerPoint instance. Both lookups parse the address and pass it to
 * ResolveShape, differing only in how they handle a missing shape.
 */
using System.Runtime.InteropServices;
using System.Windows;

using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    private static dynamic RequireShape(dynamic slide, int slideIndex, string address)
    {
        // A null result becomes an InvalidOperationException naming the slide index and the
        // address.
        return ResolveShape(slide, ShapeAddress.Parse(address)) ?? throw new InvalidOperationException($"{slideIndex}쪽에서 도형 '{address}'를 찾지 못했습니다.");
    }

    // address에 대응하는 도형(없으면 빈 시퀀스)을 반환.
    private static IEnumerable<object> MatchingShape(dynamic slide, string address)
    {
        var shape = ResolveShape(slide, ShapeAddress.Parse(address));
        return shape == null ? Array.Empty<object>() : new[] { shape };
    }

    // 문단 점표시 유무 — 앞쪽 최대 5개 단락 중 하나라도 점표시면 true.
    private static bool ReadHasBullet(dynamic textFrame)
    {
        try
        {
            dynamic paragraphs = textFrame.TextRange.Paragraphs;
            // The COM Paragraphs collection is 1-based, so the loop runs from 1 up to the capped
            // count.
            int count = Math.Min((int)paragraphs.Count, 5);
            for (int i = 1; i <= count; i++)
            {
                if ((int)paragraphs(i).ParagraphFormat.Bullet.Visible == MsoTrue) return true;
            }
        }
        catch { }
        // Reached when none of the first five paragraphs shows a bullet, or when any COM call
        // above throws.
        return false;
    }

    public bool IsPowerPointRunning
    {
        get
        {
            // Returns true only if the active-object lookup succeeds; a COMException means no
            // instance is available.
            try { OleGetActiveObject("PowerPoint.Application"); return true; }
            catch (COMException) { return false; }
        }
    }
}
