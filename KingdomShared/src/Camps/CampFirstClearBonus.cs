using System.Collections.Generic;

namespace Kingdom.Shared.Camps;

/// <summary>
/// 첫 클리어 보상 배수. 관찰 기반 추정치.
/// </summary>
public record CampFirstClearBonus(
    double ResourceMultiplier,
    bool GuaranteedTome,
    List<int> StarstoneLevels);
