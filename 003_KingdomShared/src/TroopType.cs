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
    }
}
