/*
 * Reads resource-node population settings from an embedded JSON resource the first time they are
 * asked for, and offers two random helpers for spawning nodes. GetPopulationDefaults triggers the
 * lazy load through EnsureLoaded and returns the one shared ResourcePopulationDefaults instance,
 * so every caller sees the same object. Each positive numeric setting from the file is clamped
 * into a fixed range, and a zero, negative or missing value keeps the built-in default. The pick
 * methods use only their arguments and a caller-supplied Random, not the loaded state.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kingdom.Shared;

public static class ResourceNodeDefinitionLoader
{
    /// <summary>
    /// Set only after Load returns, so a load that throws (missing resource, bad JSON) leaves it
    /// false and the next call tries again.
    /// </summary>
    private static bool _loaded;

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Holds the built-in defaults until Load replaces it; GetPopulationDefaults hands out this
    /// same instance.
    /// </summary>
    private static ResourcePopulationDefaults _populationDefaults = new ResourcePopulationDefaults();

    public static ResourcePopulationDefaults GetPopulationDefaults()
    {
        EnsureLoaded();
        return _populationDefaults;
    }

    /// <summary>
    /// Adds a random offset of -1 to +2 to the castle level (Next's upper bound is exclusive),
    /// treats levels below 1 as 1 and clamps to 1..60. For example, castle level 5 gives 4, 5, 6 or
    /// 7, and castle level 1 gives 1, 1, 2 or 3.
    /// </summary>
    public static int PickNodeLevelForCastle(int castleLevel, Random rng)
    {
        int baseLvl = Math.Max(1, castleLevel);
        int offset = rng.Next(-1, 3);
        return Math.Clamp(baseLvl + offset, 1, 60);
    }

    /// <summary>
    /// Roulette-wheel choice: negative weights count as zero, diamonds count as zero when
    /// disallowed, and a draw below the total is walked through the bands in the order Food, Wood,
    /// Stone, Iron, Diamonds. With 30/30/25/12/3 (total 100), a draw of 0-29 gives Food, 30-59
    /// Wood, 60-84 Stone, 85-96 Iron and 97-99 Diamonds.
    /// </summary>
    public static ResourceType PickWeightedResourceType(
        int weightFood,
        int weightWood,
        int weightStone,
        int weightIron,
        int weightDiamonds,
        Random rng,
        bool allowDiamonds = true)
    {
        int wFood = Math.Max(0, weightFood);
        int wWood = Math.Max(0, weightWood);
        int wStone = Math.Max(0, weightStone);
        int wIron = Math.Max(0, weightIron);
        int wDiamonds = allowDiamonds ? Math.Max(0, weightDiamonds) : 0;

        int total = wFood + wWood + wStone + wIron + wDiamonds;
        // Food is the fallback when every weight is zero or negative.
        if (total <= 0) return ResourceType.Food;

        int pick = rng.Next(total);
        if (pick < wFood) return ResourceType.Food;
        pick -= wFood;
        if (pick < wWood) return ResourceType.Wood;
        pick -= wWood;
        if (pick < wStone) return ResourceType.Stone;
        pick -= wStone;
        if (pick < wIron) return ResourceType.Iron;
        // Reached only inside the diamonds band, which has zero width when diamonds are
        // disallowed.
        return ResourceType.Diamonds;
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        Load();
        _loaded = true;
    }

    private static void Load()
    {
        var json = LoadEmbeddedJson("Kingdom.Shared.Data.resource_nodes.json");
        // A JSON null document gives an empty root, so every setting keeps its built-in default.
        var root = JsonSerializer.Deserialize<ResourceNodesJsonRoot>(json, JsonOptions) ?? new ResourceNodesJsonRoot();
        var d = new ResourcePopulationDefaults();

        if (root.PopulationConfig is { } pc)
        {
            // Enabled is copied as-is; when the key is absent, RawResourcePopulationConfig's
            // default of true applies.
            d.Enabled = pc.Enabled;
            // For example, a TickIntervalSeconds of 5 becomes 15, and 100000 becomes 86400.
            if (pc.TickIntervalSeconds > 0) d.TickIntervalSeconds = Math.Clamp(pc.TickIntervalSeconds, 15, 86400);
            if (pc.MaxSpawnsPerTick > 0) d.MaxSpawnsPerTick = Math.Clamp(pc.MaxSpawnsPerTick, 1, 500);
            if (pc.LocalRadius > 0) d.LocalRadius = Math.Clamp(pc.LocalRadius, 400, 8000);
            if (pc.MinNodesNearActiveCity > 0) d.MinNodesNearActiveCity = Math.Clamp(pc.MinNodesNearActiveCity, 1, 20);
            if (pc.ActiveWindowMinutes > 0) d.ActiveWindowMinutes = Math.Clamp(pc.ActiveWindowMinutes, 15, 10080);
            if (pc.GlobalCap > 0) d.GlobalCap = Math.Clamp(pc.GlobalCap, 10, 2000);
            if (pc.MinDistFromCities > 0) d.MinDistFromCities = Math.Clamp(pc.MinDistFromCities, 100, 2000);
            if (pc.MinDistBetweenNodes > 0) d.MinDistBetweenNodes = Math.Clamp(pc.MinDistBetweenNodes, 150, 2000);
            // Weights are taken whenever the typeWeights object is present, including zero, which
            // drops that type from PickWeightedResourceType's draw. Omitted keys get the
            // RawTypeWeights defaults.
            if (pc.TypeWeights is { } tw)
            {
                d.WeightFood = Math.Max(0, tw.Food);
                d.WeightWood = Math.Max(0, tw.Wood);
                d.WeightStone = Math.Max(0, tw.Stone);
                d.WeightIron = Math.Max(0, tw.Iron);
                d.WeightDiamonds = Math.Max(0, tw.Diamonds);
            }
        }

        // Swapped in only after parsing finishes, so a throw partway through leaves the previous
        // defaults in place.
        _populationDefaults = d;
    }

    private static string LoadEmbeddedJson(string resourceName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // A missing resource raises FileNotFoundException, which reaches callers of
        // GetPopulationDefaults on each call until a load succeeds.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new FileNotFoundException($"Embedded resource not found: {resourceName}. Ensure it is set as EmbeddedResource in csproj.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private class ResourceNodesJsonRoot
    {
        [JsonPropertyName("_note")] public string? Note { get; set; }
        public RawResourcePopulationConfig? PopulationConfig { get; set; }
    }

    /// <summary>
    /// These initializers apply to keys absent from the JSON and equal those on
    /// ResourcePopulationDefaults, so a missing key and a missing section give the same values.
    /// </summary>
    private class RawResourcePopulationConfig
    {
        public bool Enabled { get; set; } = true;
        public int TickIntervalSeconds { get; set; } = 300;
        public int MaxSpawnsPerTick { get; set; } = 80;
        public int LocalRadius { get; set; } = 2400;
        public int MinNodesNearActiveCity { get; set; } = 3;
        public int ActiveWindowMinutes { get; set; } = 180;
        public int GlobalCap { get; set; } = 180;
        public int MinDistFromCities { get; set; } = 220;
        public int MinDistBetweenNodes { get; set; } = 400;
        public RawTypeWeights? TypeWeights { get; set; }
    }

    private class RawTypeWeights
    {
        public int Food { get; set; } = 30;
        public int Wood { get; set; } = 30;
        public int Stone { get; set; } = 25;
        public int Iron { get; set; } = 12;
        public int Diamonds { get; set; } = 3;
    }
}

public class ResourcePopulationDefaults
{
    public bool Enabled { get; set; } = true;
    public int TickIntervalSeconds { get; set; } = 300;
    public int MaxSpawnsPerTick { get; set; } = 80;
    public int LocalRadius { get; set; } = 2400;
    public int MinNodesNearActiveCity { get; set; } = 3;
    public int ActiveWindowMinutes { get; set; } = 180;
    public int GlobalCap { get; set; } = 180;
    public int MinDistFromCities { get; set; } = 220;
    public int MinDistBetweenNodes { get; set; } = 400;
    public int WeightFood { get; set; } = 30;
    public int WeightWood { get; set; } = 30;
    public int WeightStone { get; set; } = 25;
    public int WeightIron { get; set; } = 12;
    public int WeightDiamonds { get; set; } = 3;
}
