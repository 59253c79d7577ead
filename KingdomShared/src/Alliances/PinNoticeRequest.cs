/*
 * Carries a notice id plus the pinned flag to apply to that notice.
 */
using System;

namespace Kingdom.Shared.Alliances;

public record PinNoticeRequest(
    Guid RequestId,
    int NoticeId,
    bool IsPinned);
