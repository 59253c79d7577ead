/*
 * Wraps one integer of permission flags and, unlike its sibling requests, carries no RequestId.
 */
namespace Kingdom.Shared.Alliances;

public record SetMemberPermissionsRequest(int PermissionFlags);
