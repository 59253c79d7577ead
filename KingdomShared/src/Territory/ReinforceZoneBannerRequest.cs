/*
 * Holds a banner id, troop counts per TroopType, and hero ids that default to null.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Territory
{
    public record ReinforceZoneBannerRequest(
        Guid RequestId,
        int BannerId,
        Dictionary<TroopType, int> Troops,
        List<string>? HeroIds = null);
}
