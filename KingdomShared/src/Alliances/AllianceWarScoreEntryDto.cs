/*
 * Records one scoring event in an alliance war, linking the war, the alliance and the player to
 * the points earned.
 */
using System;

namespace Kingdom.Shared.Alliances
{
    public record AllianceWarScoreEntryDto
        (
            long Id,
            int WarId,
            int AllianceId,
            string AllianceTag,
            int PlayerId,
            string DisplayName,
            string ScoreType,
            int Points,
            string Description,
            DateTime CreatedUtc);
}
