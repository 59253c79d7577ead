using System;

namespace Kingdom.Shared.Alliances;

/// <summary>A notice shown in an alliance's Notice Board tabs.
/// <see cref="ReadCount"/> / <see cref="AcknowledgedCount"/> / <see cref="TotalMemberCount"/> and
/// <see cref="IsReadByMe"/> / <see cref="IsAcknowledgedByMe"/> travel with the notice, so the client
/// can tell whether a notice is unread without a second round-trip.
/// 
/// Alliance Alerts extension fields (defaulted so existing constructions are unaffected):
/// - <see cref="Type"/>: which kind of dispatch the notice is.
/// - <see cref="Priority"/>: the dispatch priority.
/// - <see cref="TargetRanksMask"/>: bit mask of targeted alliance ranks.
/// - <see cref="RallyTargetX"/>/<see cref="RallyTargetY"/>: optional map coordinates.
/// - <see cref="EventTimeUtc"/>: optional scheduled time in UTC.</summary>
public record NoticeDto(
    int Id,
    int AllianceId,
    string Title,
    string Content,
    string Category,
    bool IsPinned,
    bool MustAcknowledge,
    int AuthorPlayerId,
    string AuthorDisplayName,
    AllianceRank AuthorRank,
    DateTime CreatedUtc,
    DateTime? EditedUtc,
    string? EditedByDisplayName,
    DateTime? ExpiresUtc,
    int ReadCount,
    int TotalMemberCount,
    bool IsReadByMe,
    bool IsAcknowledgedByMe,
    DateTime? LastRemindedUtc = null,
    DispatchType Type = DispatchType.Announcement,
    DispatchPriority Priority = DispatchPriority.Normal,
    int TargetRanksMask = 0,
    int? RallyTargetX = null,
    int? RallyTargetY = null,
    DateTime? EventTimeUtc = null,
    int AcknowledgedCount = 0);
