using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// 공지 읽음 표시 / 확인 요청.
/// Acknowledge=false → 읽음 표시
/// Acknowledge=true  → 확인 등록
/// </summary>
public record MarkNoticeReadRequest(
    Guid RequestId,
    int NoticeId,
    bool Acknowledge = false);
