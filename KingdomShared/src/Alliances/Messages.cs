using System;

namespace Kingdom.Shared.Alliances;

// ============================================================================
// PLAYER MESSAGES
// ============================================================================

// --- Player applies to an open alliance ---
public record JoinAllianceRequest(Guid RequestId, int AllianceId);

// --- Player applies with a message (for approval-required alliances) ---
public record ApplyToAllianceRequest(Guid RequestId, int AllianceId, string Message = "");

// --- Player cancels their pending application ---
public record CancelApplicationRequest(Guid RequestId, int ApplicationId);

// ============================================================================
// ALLIANCE OFFICER MESSAGES
// ============================================================================

// --- Officer reviews a pending application ---
public record ReviewApplicationRequest(Guid RequestId, int ApplicationId, bool Accept);

// --- Officer invites a player ---
public record InviteToAllianceRequest(Guid RequestId, int TargetPlayerId, string Message = "");

// --- Invited player responds to an invite ---
public record RespondToInviteRequest(Guid RequestId, int InviteId, bool Accept);

// ============================================================================
// ALLIANCE OWNER/OFFICER MESSAGES
// ============================================================================

// --- Owner or Officer changes a member's rank ---
public record ChangeMemberRankRequest(Guid RequestId, int TargetPlayerId, AllianceRank NewRank);

// --- Assign sub-roles to a member ---
public record AssignMemberRolesRequest(Guid RequestId, int TargetPlayerId, AllianceRole Roles);
