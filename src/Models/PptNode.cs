using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ValdeVo.Models;

namespace ValdeVo.Models;

/// <summary>
/// 트리 노드 — 도형 하나와 그 자식 노드들. 펼침·선택·보임 상태와 역할 표시를 가진다.
/// </summary>
public partial class PptNode : ObservableObject
{
    [ObservableProperty] private PptNode? _parent;
    [ObservableProperty] private bool _isSelected;

    public PptSlideInfo Shape { get; } // .ShapeName/.SlideIndex가 이 안에 있다.
    /// <summary>
    /// Two shapes with the same name on one slide share an id.
    /// </summary>
    public string NodeId => $"{Shape.SlideIndex}:{Shape.ShapeName}";

    public string RoleAbbr => Shape.Role.ToAbbr();

    /// <summary>자식이 없으면 빈 문자열, 있으면 펼침 상태에 따른 표식.</summary>
    public string ExpanderGlyph => Children.Count == 0 ? "" : IsExpanded ? "▾" : "▸";

    public void SetRole(ShapeRole role)
    {
        Shape.Role = role;
        Shape.IsUserLabeled = true;
        // RoleAbbr reads through Shape, so its change has to be raised by hand. The role also
        // counts as user-set from here on.
        OnPropertyChanged(nameof(RoleAbbr));
    }

    public ObservableCollection<PptNode> Children { get; } = new();

    [ObservableProperty] private bool _isExpanded = true;

    [ObservableProperty] private bool _isVisible = true;

    public PptNode(PptSlideInfo shape, PptNode? parent = null)
    {
        Shape = shape;
        _parent = parent;
        // 자식 추가·제거는 펼침 표식만 바꾼다.
        Children.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ExpanderGlyph));
    }

    /// <summary>부모의 자식 목록에서 이 노드를 떼어 낸다.</summary>
    public void Detach()
    {
        if (Parent != null)
        {
            // Removing from Children also refreshes the old parent's expander glyph.
            Parent.Children.Remove(this);
            Parent = null;
        }
    }

    public bool IsDescendant(PptNode target)
    {
        // The walk goes up from target, so the result is also true when target is this node.
        for (var node = target; node != null; node = node.Parent)
            if (node == this) return true;
        return false;
    }

    /// <summary>
    /// ExpanderGlyph depends on IsExpanded, so it is raised together with it.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(ExpanderGlyph));
}
