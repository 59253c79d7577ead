using System;

namespace Kingdom.Shared.Capital;

/// <summary>capital.preview — 현재 위치에 수도가 설치 가능한지 서버에 확인.</summary>
public record CapitalPreviewRequest(
    Guid RequestId,
    int ZoneId,
    int WorldX,
    int WorldY);
