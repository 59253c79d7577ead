namespace Kingdom.Shared
{
    /// <summary>
    /// Shieldmen and Knights share value 0, so parsing or converting that value yields one name;
    /// never switch on both aliases.
    /// </summary>
    public enum TroopType
    {
        Knights = 0,
        Shieldmen = 0, // Alias for Knights
        Infantry = 0, // Alias for Knights
        Spearmen = 1,
        Cavalry = 2,
        Bowmen = 3,
        Mages = 4,
        Scout = 5,
        Scouts = 5, // Alias for Scout
        // Crown Levies: the alliance capital's garrison troops (train, heal, garrison overview).
        CrownLevy = 6,
        CrownSkirmisher = 7,
        CrownArbalist = 8,
        CrownCrossbow = 9,
        CrownMedium = 10,
        CrownHeavy = 11,
        CrownKnight = 12,
        CrownMounted = 13,
        // A city's fortifications listed among its defenders in reports; not a trainable troop.
        Citadel = 14,
    }
}
