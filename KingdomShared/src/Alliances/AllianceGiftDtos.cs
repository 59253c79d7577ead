using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// King / Vice / Minister 큰 선물 전송 요청.
/// SourcePool = "required" (의무) | "voluntary" (자발 풀).
/// </summary>
public record SendKingsGiftRequest(
    Guid    RequestId,
    int?    RecipientPlayerId,
    AllianceRank? TargetRankGroup,
    string  SourcePool,
    long    HonorFromFunds  = 0,
    string  ResourceType    = "",
    long    ResourceAmount  = 0,
    string  Note            = "");

/// <summary>개별 큰 선물 수령(Claim).</summary>
public record ClaimAllianceGiftRequest(Guid RequestId, int GiftId);

/// <summary>모든 수신 대기 큰 선물 일괄 수령.</summary>
public record ClaimAllAllianceGiftsRequest(Guid RequestId);

/// <summary>큰 선물 Send/Claim 응답.</summary>
public record AllianceGiftOpResponse(
    bool   Success,
    string ErrorCode      = "",
    string Message        = "",
    int    GiftsClaimed   = 0,
    long   HonorClaimed   = 0,
    AllianceGiftsOverviewDto? GiftsOverview = null);

/// <summary>
/// 명예 한 주기 점수 랭킹의 한 행.
/// </summary>
public record AllianceRankingEntryDto(
    int RankPosition,
    int PlayerId,
    string DisplayName,
    AllianceRank Rank,
    string Title,
    long Score,
    int WarningsCount);
