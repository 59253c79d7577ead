using System.Collections.Generic;

namespace Kingdom.Shared.Camps;

/// <summary>
/// 레벨 도감. 수치는 관찰 기반 추정이므로 설정으로 분리.
/// </summary>
public record CampRewardTable(
    double ResourceFactor,
    double ExpBase,
    double ExpExponent,
    List<TomeBand> TomeBands,
    int MusterWritsBase,
    int ShardsBase,
    double RelicCodicesChance,
    int AetherBase,
    double StarstoneChance,
    int DailyStarstoneCap,
    int GoldBase = 0);
