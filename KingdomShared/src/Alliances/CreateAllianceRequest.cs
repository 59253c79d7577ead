/*
 * Inputs for creating an alliance, including entry thresholds and an emblem held as JSON text.
 */
using System;

namespace Kingdom.Shared.Alliances;

public record CreateAllianceRequest(
    Guid RequestId,
    string Name,
    string Tag,
    string Description,
    string Language,
    RecruitmentMode RecruitmentMode,
    int MinCastleLevel,
    long MinPower,
    string EmblemJson,
    bool UseRoyalCharterItem = false);
