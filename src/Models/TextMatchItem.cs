using CommunityToolkit.Mvvm.ComponentModel;

namespace ValdeVo.Models;

/// <summary>
/// 문장 찾고 바꾸기 결과의 한 줄(슬라이드별 개체 하나당 한 항목)
/// </summary>
public partial class TextMatchItem : ObservableObject
{
    /// <summary>
    /// These are init-only; only the selection flag changes afterwards and raises change
    /// notifications.
    /// </summary>
    public int SlideIndex { get; init; }
    public string ShapeName { get; init; } = "";
    public string ContextText { get; init; } = "";

    /// <summary>바꾸기 적용 시 이 개체를 바꿀지</summary>
    [ObservableProperty]
    private bool _isSelected = true;
}
