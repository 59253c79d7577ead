/*
 * Defines immutable request records for creating and editing alliance notices, each with a request
 * id, title, content and defaulted dispatch settings.
 */
using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Only RequestId, Title and Content must be given; every other field falls back to its default.
/// </summary>
public record CreateNoticeRequest(
    Guid RequestId,
    string Title,
    string Content,
    string Category = "General",
    bool IsPinned = false,
    bool MustAcknowledge = false,
    DateTime? ExpiresUtc = null,
    DispatchType Type = DispatchType.Announcement,
    DispatchPriority Priority = DispatchPriority.Normal,
    int TargetRanksMask = 0,
    int? RallyTargetX = null,
    int? RallyTargetY = null,
    DateTime? EventTimeUtc = null
);

/// <summary>
/// Unlike the create request, this names an existing notice by NoticeId and has no IsPinned field.
/// </summary>
public record EditNoticeRequest(
    Guid RequestId,
    int NoticeId,
    string Title,
    string Content,
    string Category = "General",
    bool MustAcknowledge = false,
    DateTime? ExpiresUtc = null,
    DispatchType Type = DispatchType.Announcement,
    DispatchPriority Priority = DispatchPriority.Normal,
    int TargetRanksMask = 0,
    int? RallyTargetX = null,
    int? RallyTargetY = null,
    DateTime? EventTimeUtc = null
);
