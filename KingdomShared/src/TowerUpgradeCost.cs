namespace Kingdom.Shared;

/// <summary>
/// Resource cost and build/upgrade duration for a project, including city towers.
/// </summary>
/// <param name="DurationSeconds">Wall clock seconds until construction completes.</param>
public record TowerUpgradeCost(int Food, int Wood, int Stone, int Iron, int DurationSeconds, int Diamonds = 0);
