/*
 * Holds alliance notice results: read and acknowledgement counts for one notice with its member
 * rows, and the outcome of a notice operation.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

public record NoticeReceiptsDto(int NoticeId, int ReadCount, int AcknowledgedCount, int TotalMemberCount, bool CanViewFullList, List<NoticeReceiptMemberDto> Members);
/// <summary>
/// Only Success has to be given; the error code and message default to empty strings, Notice to
/// null and the unread count to zero.
/// </summary>
public record NoticeOpResponse(bool Success, string ErrorCode = "", string Message = "", NoticeDto? Notice = null, int UnreadNoticesCount = 0);
