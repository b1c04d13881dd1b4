namespace ValdeVo.PowerPoint;

using ValdeVo.Models;

/// <summary>린트가 받는 도형 작업본.</summary>
/// <param name="Address">슬라이드 범위 주소.</param>
/// <param name="IsAdded">이번 작업으로 추가한 도형.</param>
/// <param name="Id">도형 id — 0이면 주소만 쓴다.</param>
public sealed record LintShape(
    string Address, string Name, float Left, float Top, float Width, float Height,
    IReadOnlyList<TextLineInfo> Lines, float BoundHeight = 0, TextFormatInfo? Format = null,
    bool IsAdded = false, int Id = 0)
{
    /// <summary>
    /// A shape counts as texted only when it has measured lines. Counterpart matches by Id when Id
    /// &gt; 0, then falls back to the address, including when that id is absent from the baseline.
    /// </summary>
    public bool HasText => Lines.Count > 0;

    /// <summary>새 도형이면 null — 같은 id(없으면 주소)의 짝.</summary>
    public LintShape? Counterpart(LintSlide? baseline)
        => baseline?.Shapes.FirstOrDefault(b => Id > 0 && b.Id == Id)
           ?? baseline?.Shapes.FirstOrDefault(b => b.Address == Address);
}

public sealed record LintIssue(LintRule Rule, string Address, string Message);

public enum LintRule { BaselineLines, Overflow, OrphanWord, TitleBalance, Sibling, Overlap }
