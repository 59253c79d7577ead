using System;

namespace Kingdom.Shared.Capital;

/// <summary>capital.found.request — 연맹 수도 설치 요청. 비용 차감 + Capital 엔터티 생성.</summary>
public record FoundCapitalRequest(
    Guid RequestId,
    int ZoneId,
    int WorldX,
    int WorldY);
