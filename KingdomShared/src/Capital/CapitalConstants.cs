namespace Kingdom.Shared.Capital;

/// <summary>
/// The world's hub, the centre of the map where the Dark Realm citadel stands, in world units;
/// capital relocation distances are measured from it.
/// </summary>
public static class CapitalConstants
{
    public const int HubX = (int)WorldMapGenerator.MapCenterX;
    public const int HubY = (int)WorldMapGenerator.MapCenterY;
}
