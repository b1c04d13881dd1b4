namespace ValdeVo.Models;

/// <summary>
/// PPT 파일의 슬라이드 정보
/// </summary>
public record PptSlideInfo(
    int SlideIndex,
    string ShapeName,
    string FullText,
    string TextPreview,
    float BoundHeight,
    float BoxHeight,
    int LineCount,
    bool IsOverflow,
    float FontSize = 0f)
{
    public bool IsEmpty { get; init; }
    public bool IsImage { get; init; }
    public int MaxLineHw { get; set; }          // 긴 줄(반각 환산) — 이 줄이 실제 wrap 기준선
    public bool HasBullet { get; set; }         // 본문 단락에 bullet 마커 보유 여부

    /// <summary>매칭 결과에서 확인·수정된 역할.</summary>
    public ShapeRole Role { get; set; }
    /// <summary>True면 자동 매칭이 이 shape Role을 덮어쓰지 않는다(사용자 수정분 보호).</summary>
    public bool IsUserLabeled { get; set; }

    /// <summary>Role의 한글 약어(예: "제목", "소제").</summary>
    public string RoleAbbr => Role.ToAbbr();
    public string OverflowIcon => IsOverflow ? "⚠️" : "✅";

    /// <summary>전각 1 = 2, 반각/ASCII/CJK 구두점 1 = 1. 한글 글자수 = HalfWidthLength/2.</summary>
    public int HalfWidthLength => CalcHalfWidth(FullText);

    /// <summary>
    /// Counts half-width units: characters in the listed wide ranges count 2, all others 1, CR and
    /// LF 0. Example: "가a" gives 3. Each UTF-16 half of a surrogate pair counts 1.
    /// </summary>
    internal static int CalcHalfWidth(string s)
    {
        int len = 0;
        foreach (char c in s)
        {
            if (c == '\r' || c == '\n') continue;
            len += (c >= 0x1100 && c <= 0x115F)
                || (c >= 0x2E80 && c <= 0x9FFF)
                || (c >= 0xAC00 && c <= 0xD7AF)
                || (c >= 0xF900 && c <= 0xFAFF)
                || (c >= 0xFF01 && c <= 0xFF60)
                || (c >= 0xFFE0 && c <= 0xFFE6) ? 2 : 1;
        }
        return len;
    }

    /// <summary>슬라이드 머리(AnalyzePptAsync): 번호·표시 번호·제목(레이아웃 이름)·미리보기 그림.</summary>
    public PptSlideInfo(int slideIdx, string index, string title, string? imagePath)
        : this(slideIdx, index, "", title, 0f, 0f, 0, false) => ImagePath = imagePath;

    /// <summary>
    /// Header rows reuse the positional fields: ShapeName holds the display index and TextPreview
    /// the title. So Title and LayoutName always return the same value.
    /// </summary>
    public int SlideIdx => SlideIndex;
    public string Index => ShapeName;
    public string Title => TextPreview;
    public string LayoutName => TextPreview;
    public string? ImagePath { get; init; }

    /// <summary>도형 공통 속성(AnalyzeSlideShapes): 도형 id·크기·위치·회전·채우기·선.</summary>
    public PptSlideInfo(int slideIndex, int shapeId, string shapeName, float width, float height, float left, float top,
        float rotation, int fillVisible, int fillTransparency, float lineWeight)
        : this(slideIndex, shapeName, "", "", 0f, height, 0, false)
    {
        // Height already went into BoxHeight through the primary constructor, and the text fields
        // stay empty.
        ShapeId = shapeId; Width = width; Left = left; Top = top; Rotation = rotation;
        FillVisible = fillVisible; FillTransparency = fillTransparency; LineWeight = lineWeight;
    }

    public int ShapeId { get; init; }
    public float Width { get; init; }
    public float Left { get; init; }
    public float Top { get; init; }
    public float Rotation { get; init; }
    public int FillVisible { get; init; }
    public int FillTransparency { get; init; }
    public float LineWeight { get; init; }

    /// <summary>
    /// Zero lines gives 0 instead of dividing by zero. Example: BoundHeight 45, LineCount 3 gives
    /// 15.0.
    /// </summary>
    public float LineHeight => LineCount > 0 ? (float)Math.Round(BoundHeight / LineCount, 1) : 0;
    /// <summary>
    /// Only overflowing shapes report an amount. Example: BoundHeight 120.36, BoxHeight 100 gives
    /// 20.4.
    /// </summary>
    public float OverflowAmount => IsOverflow ? (float)Math.Round(BoundHeight - BoxHeight, 1) : 0;
}
