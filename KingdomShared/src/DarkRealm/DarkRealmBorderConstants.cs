namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// The border band around the Dark Realm, as distances from the hub in world units: it starts at
/// the Dark Realm's edge and reaches one Dark Realm radius further out.
/// </summary>
public static class DarkRealmBorderConstants
{
    public const int InnerRadius = (int)WorldMapGenerator.DarkRealmRadius;
    public const int OuterRadius = 2 * InnerRadius;
}
