/*
 * World-map biome kinds with explicit values 0 to 15, so each name keeps its number even if
 * members are reordered.
 */
using System.Text.Json.Serialization;

namespace Kingdom.Shared
{
    public enum BiomeType
    {
        Plains = 0,
        EmeraldMeadows = 1,
        SilverRiverlands = 2,
        GoldenSavanna = 3,
        VerdantWetlands = 4,
        AmberSteppes = 5,
        AncientSylvan = 6,
        GraniteBadlands = 7,
        IronRidge = 8,
        FrostpeakSummit = 9,
        MysticGlades = 10,
        ScorchedCaldera = 11,
        DragonHighlands = 12,
        ObsidianCrags = 13,
        NetherBorderlands = 14,
        DarkRealm = 15
    }
}
