/*
 * Claim request keyed by a Guid, with an optional target hero id.
 */
using System;

namespace Kingdom.Shared.Capital;

public record ClaimShrineOfValorRequest(Guid RequestId, string? TargetHeroDefId = null);
