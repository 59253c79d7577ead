/*
 * A view name plus optional map and home coordinates, each defaulting to null.
 */
namespace Kingdom.Client.UI;

public readonly record struct FeedbackContext(
    string View,
    int? MapX = null,
    int? MapY = null,
    int? HomeX = null,
    int? HomeY = null);
