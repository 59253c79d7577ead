using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

// ==========================================================================
// 共享 DTO
// --------------------------------------------------------------------------
// 這支檔案集中放置客戶端回報遙測與管理面查詢會直接用到的公開資料傳輸物件。
// ==========================================================================

namespace Kingdom.Shared.Content;

/// <summary>
/// 客戶端回報事件 DTO。
/// </summary>
/// <param name="RequestId">請求唯一識別碼。</param>
/// <param name="EventType">事件型別；例如 manifest_download_started。</param>
/// <param name="ManifestVersion">對應 Manifest 版本。</param>
/// <param name="Platform">對應平台渠道。</param>
/// <param name="ClientBuild">對應客戶端 Build 編號。</param>
/// <param name="OccurredUtc">事件發生時間（UTC）。</param>
/// <param name="PackId">相關資源包識別代碼；Manifest 事件可為空。</param>
/// <param name="PackVersion">相關資源包版本。</param>
/// <param name="Stage">對應資源生命週期階段。</param>
/// <param name="SecurityCode">事件使用的結構化安全代碼。</param>
/// <param name="Success">此事件是否屬於成功結果。</param>
/// <param name="BytesTransferred">事件傳輸位元組數。</param>
/// <param name="DurationMs">事件耗時毫秒數。</param>
/// <param name="CacheHit">是否直接由本機快取命中。</param>
/// <param name="DiagnosticSummary">可觀測性診斷摘要。</param>
public record ContentClientEventDto(
    Guid RequestId,
    string EventType,
    int ManifestVersion,
    string Platform,
    int ClientBuild,
    DateTime OccurredUtc,
    string? PackId = null,
    int? PackVersion = null,
    ContentStage? Stage = null,
    ContentSecurityCode? SecurityCode = null,
    bool Success = true,
    long BytesTransferred = 0,
    long DurationMs = 0,
    bool CacheHit = false,
    string? DiagnosticSummary = null)
{
    /// <summary>
    /// 請求唯一識別碼。
    /// </summary>
    public Guid RequestId { get; init; } = RequestId;

    /// <summary>
    /// 客戶端事件類型。
    /// </summary>
    public string EventType { get; init; } = EventType;

    /// <summary>
    /// 事件發生時所基於的 Manifest 版本。
    /// </summary>
    public int ManifestVersion { get; init; } = ManifestVersion;

    /// <summary>
    /// 平台代碼。
    /// </summary>
    public string Platform { get; init; } = Platform;

    /// <summary>
    /// 客戶端 Build 編號。
    /// </summary>
    public int ClientBuild { get; init; } = ClientBuild;

    /// <summary>
    /// 事件發生時間（UTC）。
    /// </summary>
    public DateTime OccurredUtc { get; init; } = OccurredUtc;

    /// <summary>
    /// 資源包識別代碼；Manifest 事件可為空。
    /// </summary>
    public string? PackId { get; init; } = PackId;

    /// <summary>
    /// 資源包版本號；可為空。
    /// </summary>
    public int? PackVersion { get; init; } = PackVersion;

    /// <summary>
    /// 資源生命週期階段；可為空。
    /// </summary>
    public ContentStage? Stage { get; init; } = Stage;

    /// <summary>
    /// 結構化安全代碼；可為空。
    /// </summary>
    public ContentSecurityCode? SecurityCode { get; init; } = SecurityCode;

    /// <summary>
    /// 此事件是否為成功結果。
    /// </summary>
    public bool Success { get; init; } = Success;

    /// <summary>
    /// 事件傳輸的位元組數。
    /// </summary>
    public long BytesTransferred { get; init; } = BytesTransferred;

    /// <summary>
    /// 事件耗時（毫秒）。
    /// </summary>
    public long DurationMs { get; init; } = DurationMs;

    /// <summary>
    /// 是否由本機快取直接命中。
    /// </summary>
    public bool CacheHit { get; init; } = CacheHit;

    /// <summary>
    /// 可觀測性診斷摘要文字；可為空。
    /// </summary>
    public string? DiagnosticSummary { get; init; } = DiagnosticSummary;
}

/// <summary>
/// 遙測批次請求 DTO。
/// </summary>
/// <param name="RequestId">請求唯一識別碼。</param>
/// <param name="Events">客戶端事件列表。</param>
public record ContentTelemetryBatchRequestDto(
    Guid RequestId,
    List<ContentClientEventDto> Events)
{
    /// <summary>
    /// 此請求的唯一識別碼。
    /// </summary>
    public Guid RequestId { get; init; } = RequestId;

    /// <summary>
    /// 客戶端事件列表。
    /// </summary>
    public List<ContentClientEventDto> Events { get; init; } = Events;
}

/// <summary>
/// 資源安全事件累計通知 DTO。
/// </summary>
/// <param name="AlertTitle">警告標題。</param>
/// <param name="AlertMessage">警告內容。</param>
/// <param name="IncidentCount">安全事件累積次數。</param>
/// <param name="DistinctPlayerCount">受影響的不重複玩家數。</param>
/// <param name="TriggeredUtc">觸發時間（UTC）。</param>
/// <param name="SecurityCodes">相關安全代碼列表。</param>
public record ContentSecurityAlertDto(
    string AlertTitle,
    string AlertMessage,
    int IncidentCount,
    int DistinctPlayerCount,
    DateTime TriggeredUtc,
    List<string> SecurityCodes)
{
    /// <summary>
    /// 警報標題。
    /// </summary>
    public string AlertTitle { get; init; } = AlertTitle;

    /// <summary>
    /// 警報內容。
    /// </summary>
    public string AlertMessage { get; init; } = AlertMessage;

    /// <summary>
    /// 安全事件累計次數。
    /// </summary>
    public int IncidentCount { get; init; } = IncidentCount;

    /// <summary>
    /// 受影響的不重複玩家數。
    /// </summary>
    public int DistinctPlayerCount { get; init; } = DistinctPlayerCount;

    /// <summary>
    /// 觸發時間（UTC）。
    /// </summary>
    public DateTime TriggeredUtc { get; init; } = TriggeredUtc;

    /// <summary>
    /// 該警報所涉及的安全代碼列表。
    /// </summary>
    public List<string> SecurityCodes { get; init; } = SecurityCodes;
}

/// <summary>
/// 指定 Pack 的成功/失敗統計摘要 DTO。
/// </summary>
/// <param name="PackId">資源包唯一識別代碼。</param>
/// <param name="Platform">平台渠道。</param>
/// <param name="TotalAttempts">總嘗試次數。</param>
/// <param name="SuccessCount">成功次數。</param>
/// <param name="FailureCount">失敗次數。</param>
/// <param name="SuccessRatePercent">成功率百分比。</param>
public record PackSuccessRateDto(
    string PackId,
    string Platform,
    int TotalAttempts,
    int SuccessCount,
    int FailureCount,
    double SuccessRatePercent)
{
    /// <summary>
    /// 資源包唯一識別代碼。
    /// </summary>
    public string PackId { get; init; } = PackId;

    /// <summary>
    /// 平台代碼。
    /// </summary>
    public string Platform { get; init; } = Platform;

    /// <summary>
    /// 總嘗試次數。
    /// </summary>
    public int TotalAttempts { get; init; } = TotalAttempts;

    /// <summary>
    /// 成功次數。
    /// </summary>
    public int SuccessCount { get; init; } = SuccessCount;

    /// <summary>
    /// 失敗次數。
    /// </summary>
    public int FailureCount { get; init; } = FailureCount;

    /// <summary>
    /// 成功率百分比。
    /// </summary>
    public double SuccessRatePercent { get; init; } = SuccessRatePercent;
}
