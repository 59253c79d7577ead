/*
 * Carries one chat message report: the reporter and reported player, an optional message excerpt,
 * a reason, a numeric status and a creation time.
 */
using System;

namespace Kingdom.Shared.Alliances;

public record ChatReportDto(long Id, int MessageId, int ReporterPlayerId, string ReporterDisplayName, int ReportedPlayerId, string ReportedDisplayName, string? MessageExcerpt, string Reason, int Status, DateTime CreatedUtc);
