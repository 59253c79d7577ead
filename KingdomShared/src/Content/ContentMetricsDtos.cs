using System.Collections.Generic;

namespace Kingdom.Shared.Content;

/// <summary>
/// Represents a specific security event code and its occurrence volume over the 24-hour and 7-day windows.
/// </summary>
public record SecurityCodeMetricDto(
    string SecurityCode,
    string DisplayName,
    string Description,
    int Count24h,
    int Count7d,
    string Trend);

/// <summary>
/// Represents a rollup of synchronization TTP (time-to-play) and package success health metrics.
/// </summary>
public record ContentMetricsDto(
    ContentSecurityAlertDto ActiveAlert,
    double OverallSuccessRate24h,
    double CacheHitRatePercent24h,
    double TimeToPlayP50Seconds,
    double TimeToPlayP95Seconds,
    double PinRotationReadinessPercent,
    int TargetPinRotationBuild,
    int TotalClientsEvaluated,
    List<PackSuccessRateDto> PackSuccessRates,
    List<SecurityCodeMetricDto> SecurityEvents);
