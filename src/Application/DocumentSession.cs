/*
 * Holds the open presentation and the selected slide as observable properties, and derives a
 * target label from both.
 */
using ValdeVo.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValdeVo.Application;

public partial class DocumentSession : ObservableObject
{
    [ObservableProperty]
    private PptPresentation? _presentation;

    [ObservableProperty]
    private int? _selectedSlideIndex;

    public string TargetText =>
        Presentation is null
            ? "대상 문서가 선택되지 않았습니다."
            : $"{Presentation.Name} · {(SelectedSlideIndex is null ? "슬라이드 미선택" : $"{SelectedSlideIndex}쪽")}";

    /// <summary>
    /// TargetText is computed rather than stored, so its change notice must be raised here. Without
    /// it, bound views would keep showing stale text.
    /// </summary>
    partial void OnPresentationChanged(PptPresentation? value) => OnPropertyChanged(nameof(TargetText));
    partial void OnSelectedSlideIndexChanged(int? value) => OnPropertyChanged(nameof(TargetText));
}
