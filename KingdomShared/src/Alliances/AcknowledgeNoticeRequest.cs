/*
 * Positional record naming one alliance notice, by integer id, to acknowledge.
 */
using System;

namespace Kingdom.Shared.Alliances;

public record AcknowledgeNoticeRequest(
    Guid RequestId,
    int NoticeId);
