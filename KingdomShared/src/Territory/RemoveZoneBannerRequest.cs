/*
 * Request record that names one banner by id and carries a request Guid.
 */
using System;

namespace Kingdom.Shared.Territory
{
    public record RemoveZoneBannerRequest(
        Guid RequestId,
        int BannerId);
}
