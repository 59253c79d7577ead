/*
 * Reports the unprotected amount available, the capped loss, and whether the daily cap was hit.
 */
namespace Kingdom.Shared.DarkRealm;

public record ProtectedResourceLossResult(
    long UnprotectedAvailable,
    long CappedLossAmount,
    bool HitDailyCap);
