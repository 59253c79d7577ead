using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Create alliance help — called when user taps "Request Help" on a timer.
/// </summary>
public record CreateAllianceHelpRequest(
    Guid RequestId,
    string RequestType,                // "Building" | "Troops"
    int   TimerId       = 0,           // BuildingQueue ID if Building
    int   TargetLayer   = 0            // Troop layer ID if Troops
);

/// <summary>
/// Send Help (One instance) — user taps Help command on the request card.
/// </summary>
public record SendAllianceHelpOneRequest(
    Guid RequestId,
    int  HelpRequestId
);

/// <summary>
/// Send Help (All, same type) — bulk send.
/// </summary>
public record SendAllianceHelpAllRequest(
    Guid RequestId
);

/// <summary>
/// Alliance Help operation response.
/// </summary>
public record AllianceHelpOpResponse(
    bool   Success,
    string ErrorCode      = "",
    string Message        = "",
    int    HelpsSent      = 0,
    int    TotalSecondsReduced = 0,
    long   HonorGranted   = 0,
    AllianceHelpOverviewDto? HelpOverview = null
);

/// <summary>
/// WebSocket broadcast — alliance members receive this when someone helps.
/// </summary>
public record AllianceHelpWsEventDto(
    int    AllianceId,
    int    RequesterPlayerId,
    int    HelpsReceivedCount,
    int    TotalSecondsReduced,
    string ToastMessage,
    int    PendingHelpsCount = 0
);
