namespace ValdeVo.Models;

/// <summary>
/// 텍스트 상자 안의 한 줄 정보(분석 표시용)
/// </summary>
public record TextLineInfo(
    int LineNumber,        // 줄 번호 (0부터)
    string Text,           // 이 줄의 글자
    LineBreakType BreakType, // 다음 줄과 어떻게 이어지나
    string BulletText = "", // 글머리표/번호 글자 (예: "1)", "가.")
    int IndentLevel = 0,    // 들여쓰기 단계 (0=본문, 1=1단계, 2=2단계)
    float FontSize = 12f    // 글자 크기 (pt)
)
{
    /// <summary>글머리표가 있는지</summary>
    public bool HasBullet => !string.IsNullOrEmpty(BulletText);

    /// <summary>들여쓰기에 따른 왼쪽 여백 (1단계당 약 0.22인치 = 16픽셀)</summary>
    public double IndentMargin => IndentLevel <= 1 ? 0 : (IndentLevel - 1) * 16;

    /// <summary>줄바꿈 종류 표시 아이콘</summary>
    public string BreakIcon => BreakType switch
    {
        LineBreakType.AutoWrap => "→",
        LineBreakType.Enter => "↵",
        LineBreakType.ShiftEnter => "↓",
        _ => ""
    };

    /// <summary>줄바꿈 종류 표시 이름</summary>
    public string BreakLabel => BreakType switch
    {
        LineBreakType.AutoWrap => "auto",
        LineBreakType.Enter => "Enter",
        LineBreakType.ShiftEnter => "Shift+Enter",
        _ => ""
    };
}
