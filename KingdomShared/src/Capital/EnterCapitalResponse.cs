namespace Kingdom.Shared.Capital;

/// <summary>state.enter_capital 응답. 성공/실패 + 새 수도 상태 + 플레이어 위치 동기화 정보.</summary>
public record EnterCapitalResponse(
    bool Success,
    string ErrorCode,
    string Message,
    CapitalDto? Capital = null,
    int PlayerZoneId = 0,
    bool IsInsideAllianceTerritory = false);
