/*
 * Enums for world landmarks, decorative terrain, city biomes and the props placed in city scenes.
 * Names such as DarkForest and DarkRealm recur across these enums, but each is a separate value of
 * a separate type.
 */
namespace Kingdom.Shared
{
    public enum LandmarkType
    {
        RuinedWatchtower,
        AncientStoneCircle,
        FallenStarCrater,
        AbandonedKeep,
        GreatBridge,
        Lighthouse,
        DwarvenMine,
        SunkenTemple,
        DarkForest
    }

    public enum DecorativeTerrainType
    {
        Hills,
        Forest,
        Marsh,
        DarkForest
    }

    public enum CityBiomeType
    {
        LushMeadow,
        HighlandRidge,
        AutumnValley,
        EmeraldGlade,
        SunlitPlateau,
        FantasyForest,
        SnowMountains,
        AridSteppe,
        Desert,
        SciFiCity,
        DarkRealm
    }

    /// <summary>
    /// Values run implicitly from OakTree = 0 to BeachGrassTuft = 33, so inserting a member
    /// mid-list shifts every later value. Adding members after BeachGrassTuft keeps the existing
    /// numbers.
    /// </summary>
    public enum CityPropType
    {
        OakTree,
        PineTree,
        BirchTree,
        AutumnTree,
        WillowTree,
        Bush,
        Boulder,
        FlowerCluster,
        ShoreReeds,
        GlowingCrystal,
        SnowPine,
        Cactus,
        RuinPillar,
        AncientStatue,
        TechSpire,
        SciFiBeacon,
        FallenLog,
        RiverRock,
        FernBush,
        DarkRealmCrystal,
        DarkRealmPortal,
        DarkRealmMushroom,
        DarkRealmTree,
        Deer,
        Sheep,
        WildHorse,
        WildBoar,
        Rabbit,
        Sapling,
        TreeFantasy,
        TreePineGreen,
        PalmTree,
        DeadTree,
        BeachGrassTuft,

        // Aliases: the terrain generator and the 3D view name these props this way.
        TreeOak = OakTree,
        /// <summary>
        /// Each alias equals an existing member, so parsing either name gives the same value and
        /// the aliases add no new props.
        /// </summary>
        TreePine = PineTree,
        TreeAutumn = AutumnTree,
        TreeWillow = WillowTree,
        TreeSnowPine = SnowPine,
        TreeDark = DarkRealmTree,
        Shrub = Bush,
        Flower = FlowerCluster,
        Cattail = ShoreReeds,
        Fern = FernBush,
        LogStump = FallenLog,
        Horse = WildHorse,
        Boar = WildBoar
    }
}
