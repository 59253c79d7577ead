/*
 * One player's entry in an alliance rally: leader flag, troops by type, heroes and UTC join time.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

public record AllianceRallyMemberDto(
    int PlayerId,
    string DisplayName,
    bool IsLeader,
    int TroopCount,
    long Power,
    Dictionary<TroopType, int> TroopBreakdown,
    List<string> HeroNames,
    DateTime JoinedUtc
);
