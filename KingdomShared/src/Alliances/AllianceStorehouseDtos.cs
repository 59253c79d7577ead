using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// 聯盟倉庫 response。
/// 前端單次載入完成：當前資源池、捐獻狀態、自己今日配送上限、最近會計流水。
/// </summary>
public record AllianceStorehouseDto(
    int AllianceId,
    int AllianceLevel,
    bool IsUnlocked,
    long AllianceFunds,
    long Food,
    long Wood,
    long Stone,
    long Iron,
    int UpkeepPercent,
    long MyRemainingDailyDistributeCap,
    long MyMaxDailyDistributeCap,
    long RecipientDailyCap,
    int RecipientMinMemberDays,
    AllianceDonationStatusDto DonationStatus,
    bool CanViewLedger,
    List<AllianceTreasuryLedgerDto> LedgerEntries);

/// <summary>
/// 聯盟捐獻 request body。
/// Target 預設為 funds；TechNodeId 可省略。
/// </summary>
public record AllianceDonateRequest(
    System.Guid RequestId,
    string ResourceType,
    string Target = "funds",
    string? TechNodeId = null);

/// <summary>
/// 存入倉庫 request body。
/// </summary>
public record StorehouseDepositRequest(
    System.Guid RequestId,
    string ResourceType,
    long Amount);

/// <summary>
/// 倉庫配送 request body。
/// </summary>
public record StorehouseDistributeRequest(
    System.Guid RequestId,
    int RecipientPlayerId,
    string ResourceType,
    long Amount,
    string Note = "");
