namespace ValdeVo.Agent.Cards;

/// <summary>템플릿 속 카드 예. 모델이 문체와 길이감을 보게 한다.</summary>
public sealed record CardLayoutSample(
    string Title,
    IReadOnlyList<(string Role, IReadOnlyList<string> Items)> Sections);
