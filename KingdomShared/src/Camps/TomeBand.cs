namespace Kingdom.Shared.Camps;

/// <summary>
/// 레벨 구간별 묘비 획득 확률.
/// </summary>
public record TomeBand(
    int MinLevel,
    int MaxLevel,
    string TomeId,
    string DisplayName,
    double Chance);
