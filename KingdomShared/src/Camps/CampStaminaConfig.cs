namespace Kingdom.Shared.Camps;

/// <summary>
/// 공격/정찰 스태미나 비용 설정 (캠프 전용). 값은 설정에서 조회.
/// </summary>
public record CampStaminaConfig(int AttackCost, int ScoutCost);
