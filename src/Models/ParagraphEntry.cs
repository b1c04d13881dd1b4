namespace ValdeVo.Models;

/// <summary>
/// 파워포인트 슬라이드의 한 문단. ID는 "S{슬라이드번호}-{텍스트박스순번}-{문단번호}" 형식.
/// 예: S3-2-5 (3번 슬라이드의 2번째 텍스트박스 5번째 문단)
/// </summary>
public record ParagraphEntry(
    string Id,
    int SlideIndex,
    string ShapeName,
    int ShapeSeq,
    int ParagraphIndex,
    string Text)
{
    /// <summary>
    /// Whitespace-only text also counts as empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Text);

    public string Display => IsEmpty ? EmptyMarker : Text;

    public const string EmptyMarker = "(빈 문단)";

    /// <summary>
    /// Numbers are not zero-padded, so as strings "S10-1-1" sorts before "S2-1-1".
    /// </summary>
    public static string MakeId(int slideIndex, int shapeSeq, int paragraphIndex)
        => $"S{slideIndex}-{shapeSeq}-{paragraphIndex}";
}
