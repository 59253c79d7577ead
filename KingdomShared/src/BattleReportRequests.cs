namespace Kingdom.Shared;

/// <summary>
/// Request to clear every battle report in the inbox; only a request id is carried.
/// </summary>
public class ClearAllBattleReportsRequest
{
    public Guid RequestId { get; set; }
}

/// <summary>
/// Marks reports read in bulk; the request id travels with it so the call can be told apart from
/// others.
/// </summary>
public class MarkAllBattleReportsReadRequest
{
    public Guid RequestId { get; set; }
    /// <summary>When true, only Red/Amber (unread) messages are updated; Grey stays unread.</summary>
    public bool FavoritesOnly { get; set; }
}

/// <summary>
/// Shares one report to a chat channel; the channel string is sent as is and Channel defaults to
/// "World".
/// </summary>
public class ShareBattleReportRequest
{
    public Guid RequestId { get; set; }
    /// <summary>"Alliance" or "World" — default World so it works without being in an alliance.</summary>
    public string Channel { get; set; } = "World";
}

/// <summary>
/// Per-inbox counters; UnreadAll is never less than UnreadFavorites, and TotalAll is never less
/// than TotalFavorites.
/// </summary>
public class BattleReportUnreadCountsDto
{
    /// <summary>All unread messages (any state other than Read — includes Grey).</summary>
    public int UnreadAll { get; set; }
    /// <summary>Unread messages that are Red or Amber only (not Grey).</summary>
    public int UnreadFavorites { get; set; }
    /// <summary>Total messages in inbox (all reports, any state).</summary>
    public int TotalAll { get; set; }
    /// <summary>Total messages with Red or Amber state.</summary>
    public int TotalFavorites { get; set; }
}
