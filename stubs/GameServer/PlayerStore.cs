// A plain stand-in of the game's server, written for this project.
using System.Collections.Concurrent;
using System.Text.Json;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Kingdom.Shared.Heroes;
using Kingdom.Shared.Placement;

namespace Kingdom.GameServer;

/// <summary>
/// One account and everything the server holds for it. State, heroes and stamina are read and
/// changed under a lock on the player (see <see cref="Update"/> and <see cref="Read"/>). Each
/// area's routes file adds what it keeps for the player in a part of its own.
/// </summary>
public sealed partial class Player
{
    /// <summary>
    /// What the areas settle before the player's state is read (timers that ended on the server's
    /// clock, resources accrued since the last read); each area adds its step once.
    /// </summary>
    public static readonly List<Action<Player, DateTime>> Settlers = new();

    public int Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public GameStateDto State { get; init; } = new();
    public HeroRosterDto Heroes { get; init; } = new();
    /// <summary>A new account starts full; 10 and 2 are the camp loader's default costs.</summary>
    public StaminaDto Stamina { get; set; } = new(100, 100, 10, 2, null);
    /// <summary>The player's city on the world map.</summary>
    public WorldNodeDto CityNode { get; init; } = new();

    public void Update(Action<Player> change)
    {
        lock (this) change(this);
    }

    public T Read<T>(Func<Player, T> read)
    {
        lock (this) return read(this);
    }

    /// <summary>Set by a settle that ended a timer; the world clock pushes the state and clears it.</summary>
    public bool TimerEnded { get; set; }

    /// <summary>Runs every area's settle step at the server's present time.</summary>
    public void Settle()
    {
        lock (this)
        {
            var now = DateTime.UtcNow;
            if (NextTimerEnd() <= now) TimerEnded = true;
            foreach (var settle in Settlers) settle(this, now);
        }
    }

    /// <summary>
    /// The earliest end of the timers the player's state holds (building upgrades and construction,
    /// training, the scout level, watch towers, the troops a rally holds), or null with none running.
    /// The seconds-left timers count from the last city settle. The world clock settles the player
    /// once it has passed.
    /// </summary>
    public DateTime? NextTimerEnd() => Read(p =>
    {
        var since = p.CitySettledAt ?? DateTime.MinValue;
        var state = p.State;
        var ends = state.Buildings.SelectMany(b => new[] { b.IsUpgrading ? b.UpgradeSecondsLeft : (int?)null, b.IsTraining ? b.TrainingSecondsLeft : null })
            .Append(state.IsScoutUpgrading ? state.ScoutUpgradeSecondsLeft : null)
            .OfType<int>().Select(seconds => since.AddSeconds(seconds))
            .Concat(state.Defenses.WallTowers.Select(t => t.UpgradeEndUtc).OfType<DateTime>())
            .Concat(p.RallyTroops is { } rally ? new[] { rally.ReturnsUtc } : Array.Empty<DateTime>())
            .ToList();
        return ends.Count > 0 ? ends.Min() : (DateTime?)null;
    });

    /// <summary>The state as the client reads it, settled and with the balances stamped as calculated now.</summary>
    public string StateJson() => Read(p =>
    {
        p.Settle();
        p.State.Resources.LastCalculatedAt = DateTime.UtcNow;
        return JsonSerializer.Serialize(p.State, JsonSerializerOptions.Web);
    });
}

/// <summary>
/// Accounts, session tokens and the shared world, all in memory. A login with a new user name
/// creates the account with its starting state.
/// </summary>
public sealed partial class PlayerStore
{
    private readonly ConcurrentDictionary<string, Player> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Player> _byToken = new();
    private readonly Random _rng = new();
    private readonly object _createLock = new();
    private List<WorldNodeDto>? _wildNodes;
    private int _nextPlayerId;
    private int _nextNodeId;

    /// <summary>Anti-cheat reports as they arrived.</summary>
    public ConcurrentQueue<SecurityAuditLogDto> SecurityLog { get; } = new();

    public Player? Find(string username) => _byName.TryGetValue(username, out var p) ? p : null;

    public IReadOnlyList<Player> Players => _byName.Values.OrderBy(p => p.Id).ToList();

    /// <summary>The player named <paramref name="username"/>, created with this password if new.</summary>
    public Player GetOrCreate(string username, string password)
    {
        lock (_createLock)
        {
            if (_byName.TryGetValue(username, out var existing)) return existing;
            var player = CreatePlayer(username, password);
            _byName[username] = player;
            return player;
        }
    }

    public string IssueToken(Player player)
    {
        var token = Guid.NewGuid().ToString("N");
        _byToken[token] = player;
        return token;
    }

    public Player? FromToken(string? token) =>
        !string.IsNullOrEmpty(token) && _byToken.TryGetValue(token, out var p) ? p : null;

    public void RevokeToken(string token) => _byToken.TryRemove(token, out _);

    /// <summary>The camps and resource fields of the world, made once by the shared generator.</summary>
    public IReadOnlyList<WorldNodeDto> WildNodes
    {
        get
        {
            lock (_createLock)
            {
                if (_wildNodes != null) return _wildNodes;
                var nodes = new List<WorldNodeDto>();
                for (int level = 1; level <= 15; level++)
                {
                    nodes.Add(WorldMapGenerator.CreateRandomResourceNode(level));
                    nodes.Add(WorldMapGenerator.CreateRandomMonsterNode(level));
                }
                foreach (var n in nodes) n.Id = ++_nextNodeId;
                return _wildNodes = nodes;
            }
        }
    }

    private Player CreatePlayer(string username, string password)
    {
        int id = ++_nextPlayerId;
        var cities = _byName.Values.Select(p => (p.CityNode.WorldX, p.CityNode.WorldY)).ToList();
        var nodes = WildNodes.Select(n => (n.WorldX, n.WorldY)).ToList();
        CitySpawnPlanner.TryPickSpawn(SpawnPolicy.StarterFirst, cities, nodes, _rng, out int x, out int y, out _);
        string cityName = $"{username}'s City";

        var state = new GameStateDto
        {
            Player = new PlayerDto { Id = id, DisplayName = username, Role = Admins.Contains(username) ? "Admin" : "Player" },
            City = new CityDto { Id = id, PlayerId = id, Name = cityName, WorldX = x, WorldY = y },
            Commander = new CommanderDto { Id = id, Name = username, Level = 1 },
            Defenses = new CityDefensesDto { PlayerId = id },
            // The client's starting balances (GameLoopManager's resource properties).
            Resources = new ResourcesDto { Food = 1200, Wood = 1000, Stone = 800, Iron = 400, Gold = 500000, Diamonds = 150 },
            KnightsCount = GameConstants.StarterKnightCount,
            ScoutsCount = GameConstants.StarterScoutCount,
            AvailableTroops = GameConstants.StarterKnightCount,
            TroopCounts =
            {
                [(int)TroopType.Knights] = GameConstants.StarterKnightCount,
                [(int)TroopType.Scout] = GameConstants.StarterScoutCount,
            },
        };
        // The castle (CityBuildingRules: castle copy 0 at level 1), placed where the client keeps
        // its keep, and the farm that the tutorial's "Upgrade your Farm" step has the player click.
        state.Buildings.Add(new BuildingDto { Id = 1, Type = BuildingType.Castle, Level = 1, PosX = 460f, PosY = 191.25f });
        state.Buildings.Add(new BuildingDto { Id = 2, Type = BuildingType.Farm, Level = 1, PosX = 1000f, PosY = 700f });

        return new Player
        {
            Id = id,
            Username = username,
            Password = password,
            State = state,
            CityNode = new WorldNodeDto
            {
                Id = ++_nextNodeId,
                Name = cityName,
                NodeType = WorldNodeType.PlayerCity,
                WorldX = x,
                WorldY = y,
                Level = 1,
                ZoneLevel = WorldMapGenerator.GetZoneLevel(x, y),
                OwnerPlayerId = id,
                OwnerName = username,
            },
        };
    }
}
