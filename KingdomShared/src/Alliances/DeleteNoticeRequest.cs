/*
 * Positional record naming one alliance notice, by integer id, to delete.
 */
using System;

namespace Kingdom.Shared.Alliances;

public record DeleteNoticeRequest(
    Guid RequestId,
    int NoticeId);
