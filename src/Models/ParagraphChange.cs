using CommunityToolkit.Mvvm.ComponentModel;

namespace ValdeVo.Models;

/// <summary>
/// 사람용 확인 시트(FLChange .yml)의 한 방. 사용자가 수정 후보를 검토·선별하는 단위.
/// IsSelected(승인)만 런타임 상태이고 나머지는 .yml 단일 진실이다. 읽기 전용 표시 속성은 비저장.
/// </summary>
public partial class ParagraphChange : ObservableObject
{
    /// <summary>방 식별자. 키 후보 표기 = S{슬라이드}:N{도형이름}:{문단(1)}.</summary>
    public required string Id { get; init; }
    public required int SlideIndex { get; init; }
    public required string ShapeName { get; init; }
    public required int ParagraphIndex { get; init; }
    public required string OldText { get; init; }
    public required string NewText { get; init; }

    public ParagraphChangeKind Kind { get; init; } = ParagraphChangeKind.Replace;
    public string OverflowWarning { get; set; } = "";

    /// <summary>
    /// Starts true, so every candidate counts as approved until the user deselects it.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;

    /// <summary>
    /// No warning is an empty string, not null, because Length is read directly.
    /// </summary>
    public bool HasWarning => OverflowWarning.Length > 0;

    // ── 표시 전용(.yml 미기록) ──
    public string KindLabel => Kind switch
    {
        ParagraphChangeKind.Clear  => "문단 비움",
        ParagraphChangeKind.Insert => "문단 추가",
        _                          => "치환",
    };

    public string Location => $"{SlideIndex}쪽 · {ShapeName}";

    /// <summary>
    /// An empty paragraph gets a placeholder so a cleared or empty inserted paragraph still shows
    /// something in the sheet.
    /// </summary>
    public string OldDisplay => OldText.Length == 0 ? "(빈 문단)" : Show(OldText);
    public string NewDisplay => NewText.Length == 0 ? "(빈 문단)" : Show(NewText);

    // 네이티브 문단 구분 문자(U+000B)는 평문 검토 시트에서 줄바꿈으로 보이게 표시한다(apply·저장은 원문 사용).
    private static string Show(string s) => s.Replace("\u000B", "\n");
}
