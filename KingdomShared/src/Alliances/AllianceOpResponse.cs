/*
 * Outcome of an alliance operation, with optional error details and resulting alliance.
 */
namespace Kingdom.Shared.Alliances;

public record AllianceOpResponse(
    bool Success,
    string ErrorCode = "",
    string Message = "",
    int? AllianceId = null,
    AllianceDetailDto? Alliance = null);
