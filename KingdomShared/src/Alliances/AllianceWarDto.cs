/*
 * Describes one war between an attacking and a defending alliance as an immutable positional
 * record: each side's identity and score, the phase with its deadlines, the ceasefire state, the
 * outcome and a list of recent score entries.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances
{
    /// <summary>
    /// Record equality compares RecentScores by list reference, not by the entries it holds.
    /// </summary>
    public record AllianceWarDto
      (int Id,
       int AttackerAllianceId,
       string AttackerTag,
       string AttackerName,
       int DefenderAllianceId,
       string DefenderTag,
       string DefenderName,
       AllianceWarStatus Status,
       string StatusName,
       int AttackerScore,
       int DefenderScore,
       DateTime DeclaredUtc,
       DateTime PrepEndsUtc,
       DateTime WarEndsUtc,
       DateTime CooldownEndsUtc,
       int SecondsRemainingInPhase,
       int? CeasefireProposedByAllianceId,
       bool CanProposeCeasefire,
       bool CanAcceptCeasefire,
       int? WinnerAllianceId,
       string ResultSummary,
       List<AllianceWarScoreEntryDto> RecentScores);
}
