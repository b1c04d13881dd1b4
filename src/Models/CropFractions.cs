namespace ValdeVo.Models;

/// <summary>
/// 이미지 크롭 비율. 각 변의 잘라낼 양을 0.0~1.0 비율로 표현한다.
/// (0.10이면 해당 변에서 전체 길이의 10%를 잘라냄)
/// </summary>
public record CropFractions(float Left = 0, float Top = 0, float Right = 0, float Bottom = 0)
{
    public static readonly CropFractions None = new(0, 0, 0, 0);

    /// <summary>
    /// Sides under 0.0001 (0.01%) count as uncropped, which absorbs float noise.
    /// </summary>
    public bool IsNone =>
        Math.Abs(Left) < 0.0001 && Math.Abs(Top) < 0.0001 &&
        Math.Abs(Right) < 0.0001 && Math.Abs(Bottom) < 0.0001;

    public override string ToString()
        => $"L{Pct(Left)}% T{Pct(Top)}% R{Pct(Right)}% B{Pct(Bottom)}%";

    /// <summary>
    /// Example: 0.125 prints "12.5" and 0.1234 prints "12.3".
    /// </summary>
    private static string Pct(float v)
        => Math.Abs(v) < 0.0005f ? "0" : (v * 100).ToString("0.#");
}
