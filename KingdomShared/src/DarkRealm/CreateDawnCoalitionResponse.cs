namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Ответ на создание Dawn Coalition.
/// </summary>
public record CreateDawnCoalitionResponse(
    bool Success,
    string? ErrorCode,
    string? Message,
    DawnCoalitionDto? Coalition
);
