/*
 * Plain records for submitting feedback and for an admin status change.
 */
namespace Kingdom.Shared.Feedback;

/// <summary>
/// Map and home coordinates are nullable, so they can be left out.
/// </summary>
public record SubmitFeedbackRequest(
    string Category,
    string Message,
    string ClientVersion,
    int ClientBuild,
    string Platform,
    string View,
    int? MapX,
    int? MapY,
    int? HomeX,
    int? HomeY
);

public record SubmitFeedbackResponse(
    bool Success,
    string? ErrorCode,
    string? Message
);

public record AdminFeedbackStatusRequest(
    string Status
);
