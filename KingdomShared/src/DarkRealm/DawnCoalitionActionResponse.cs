namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Ответ на действия (invite/accept/leave/rewards) по Dawn Coalition.
/// </summary>
public record DawnCoalitionActionResponse(
    bool Success,
    string? ErrorCode,
    string? Message,
    DawnCoalitionDto? Coalition
);
