// A plain stand-in of the game's server, written for this project.
using System.Collections.Concurrent;
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

/// <summary>A player's place in an alliance.</summary>
public sealed partial class AllianceMembership
{
    public int PlayerId { get; init; }
    public AllianceRank Rank { get; set; } = AllianceRank.Squire;
    public AllianceRole Roles { get; set; }
    public DateTime JoinedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// One alliance as the server holds it; read and changed under a lock on the alliance (see
/// <see cref="Update"/> and <see cref="Read"/>). Each area adds what it keeps in a part of its own.
/// </summary>
public sealed partial class Alliance
{
    public int Id { get; init; }
    public string Name { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
    public long Xp { get; set; }
    public List<AllianceMembership> Members { get; } = new();

    public AllianceMembership? Member(int playerId) => Members.FirstOrDefault(m => m.PlayerId == playerId);

    public void Update(Action<Alliance> change)
    {
        lock (this) change(this);
    }

    public T Read<T>(Func<Alliance, T> read)
    {
        lock (this) return read(this);
    }
}

public sealed partial class PlayerStore
{
    private int _nextAllianceId;

    /// <summary>Every alliance by id.</summary>
    public ConcurrentDictionary<int, Alliance> Alliances { get; } = new();

    /// <summary>The alliance the player is a member of, or null.</summary>
    public Alliance? AllianceOf(int playerId) =>
        Alliances.Values.FirstOrDefault(a => a.Read(x => x.Member(playerId) != null));

    /// <summary>Founds an alliance with <paramref name="king"/> as its King and only member.</summary>
    public Alliance CreateAlliance(Player king, string name, string tag)
    {
        var alliance = new Alliance { Id = Interlocked.Increment(ref _nextAllianceId), Name = name, Tag = tag };
        alliance.Members.Add(new AllianceMembership { PlayerId = king.Id, Rank = AllianceRank.King });
        Alliances[alliance.Id] = alliance;
        return alliance;
    }
}
