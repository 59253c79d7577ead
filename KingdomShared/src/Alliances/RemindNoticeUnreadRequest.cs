using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// 미확인 회원 리마인드 요청.
/// </summary>
public record RemindNoticeUnreadRequest(
    Guid RequestId,
    int NoticeId);
