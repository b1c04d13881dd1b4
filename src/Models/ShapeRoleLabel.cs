using System;

namespace ValdeVo.Models;

/// <summary>
/// 사람/AI가 부여한 도형 역할 라벨.
///
/// 학습 샘플로 영속되어 향후 분류기 학습에 사용된다.
/// 피처(폰트/박스 비율/bullet 등)와 라벨을 함께 보존한다.
/// </summary>
public record ShapeRoleLabel(
    string PresentationName,
    int SlideIndex,
    string ShapeName,
    ShapeRole Role,
    DateTime LabeledAt,
    string Category,

    // ─── 분류기 피처 원본 스냅샷 ───
    float FontSize,
    bool IsBold,
    float WidthRatio,
    float HeightRatio,
    float TopRatio,
    float LeftRatio,
    int LineCount,
    bool HasBullet,
    int HalfWidthLength);
