using System.Collections.Generic;

namespace Kingdom.Shared.Capital;

/// <summary>capital.preview 응답 — 비용, 연맹 레벨/보유 Zone 수 요건, 전쟁 상태.</summary>
public record CapitalPreviewResponse(
    bool CanFound,
    string DenyReason,
    int ZoneId,
    string ZoneName,
    int WorldX,
    int WorldY,
    long CostAllianceFunds,
    int CurrentAllianceLevel,
    int RequiredAllianceLevel,
    int CurrentOwnedZones,
    int RequiredOwnedZones,
    bool HasActiveWar,
    double NearestCityDistanceTiles,
    List<string>? FailedReasons = null);
