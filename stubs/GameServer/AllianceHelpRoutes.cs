// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

/// <summary>One member's open request for help with a timer.</summary>
public sealed class AllianceHelpRequest
{
    public int Id { get; init; }
    public int RequesterPlayerId { get; init; }
    public string RequestType { get; init; } = string.Empty;
    public int TimerId { get; init; }
    public int TargetLayer { get; init; }
    public string TimerDescription { get; init; } = string.Empty;
    public int MaxHelps { get; init; }
    public int OriginalDurationSeconds { get; init; }
    public int TotalSecondsReduced { get; set; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public HashSet<int> Helpers { get; } = new();
}

public sealed partial class Alliance
{
    /// <summary>The members' help requests, oldest first; one is dropped when full or its timer ended.</summary>
    public List<AllianceHelpRequest> HelpRequests { get; } = new();

    /// <summary>How many open requests of other members <paramref name="playerId"/> can still help.</summary>
    public int PendingHelpsFor(int playerId) =>
        HelpRequests.Count(h => h.RequesterPlayerId != playerId && !h.Helpers.Contains(playerId) && h.Helpers.Count < h.MaxHelps);
}
