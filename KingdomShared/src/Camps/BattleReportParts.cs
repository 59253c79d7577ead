namespace Kingdom.Shared.Camps;

/// <summary>One hero's line in a full camp battle report.</summary>
public record HeroBattleStatDto;

/// <summary>Troops of one type lost in a camp battle.</summary>
public record TroopLossDto;

/// <summary>One reward granted by a camp battle.</summary>
public record RewardGrantDto;
