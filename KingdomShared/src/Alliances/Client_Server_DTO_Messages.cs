using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances {
    /// <summary>
    /// Dữ liệu tổng quan về chiến tranh và liên minh của một Alliance.
    /// </summary>
    public record AllianceDiplomacyWarOverviewDto(
    int AllianceId,
    string AllianceTag,
    int AllianceLevel,
    long AllianceFunds,
    int CurrentAllies,
    int MaxAllies,
    long DeclareWarCostFunds,
    bool IsWarLocked,
    bool IsJoinLocked,
    bool CanProposeDiplomacy,
    bool CanConfirmDiplomacy,
    bool CanDeclareWar,
    bool CanProposeCeasefire,
    List<AllianceDiplomacyRelationDto> Relations,
    AllianceWarDto ActiveWar,
    List<AllianceWarDto> PastWars
);

    /// <summary>
    /// Yêu cầu đề xuất quan hệ ngoại giao mới.
    /// </summary>
    public record ProposeDiplomacyRequest(
        System.Guid RequestId,
        int TargetAllianceId,
        DiplomacyStatus DesiredStatus
    );

    /// <summary>
    /// Yêu cầu chấp nhận hoặc từ chối một lời mời ngoại giao.
    /// </summary>
    public record ConfirmDiplomacyRequest(
        System.Guid RequestId,
        long DiplomacyId,
        bool Accept = true
    );

    /// <summary>
    /// Yêu cầu phá vỡ một mối quan hệ ngoại giao đang tồn tại.
    /// </summary>
    public record BreakDiplomacyRequest(
        System.Guid RequestId,
        int TargetAllianceId
    );

    /// <summary>
    /// Yêu cầu tuyên chiến một Liên minh khác.
    /// </summary>
    public record DeclareAllianceWarRequest(
        System.Guid RequestId,
        int TargetAllianceId
    );
}
