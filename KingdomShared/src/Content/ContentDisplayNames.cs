namespace Kingdom.Shared.Content;

/// <summary>
/// Player-facing titles, messages, stage and priority labels for content updates.
/// </summary>
public static class ContentDisplayNames
{
    /// <summary>Returns the dialog title for a content security code.</summary>
    public static string GetSecurityCodeTitle(ContentSecurityCode code) => code switch
    {
        ContentSecurityCode.SIG_INVALID or ContentSecurityCode.KEY_UNKNOWN or ContentSecurityCode.KEY_REVOKED =>
            "Content Signature Rejected",

        ContentSecurityCode.SEQ_ROLLBACK or ContentSecurityCode.MANIFEST_EXPIRED or ContentSecurityCode.ENV_MISMATCH =>
            "Content Catalog Rejected",

        ContentSecurityCode.PIN_MISMATCH or ContentSecurityCode.TLS_PLAINTEXT_REFUSED =>
            "Secure Connection Failed",

        ContentSecurityCode.CACHE_TAMPER =>
            "Content Cache Damaged",

        _ => "Content Download Rejected"
    };

    /// <summary>Returns the player-facing message for a content security code.</summary>
    public static string GetSecurityCodeMessage(ContentSecurityCode code) => code switch
    {
        ContentSecurityCode.SIG_INVALID =>
            "The content catalog's signature is invalid. The game keeps its current content.",

        ContentSecurityCode.KEY_UNKNOWN =>
            "The content catalog is signed by an unknown key. The game keeps its current content.",

        ContentSecurityCode.KEY_REVOKED =>
            "The content catalog is signed by a revoked key. The game keeps its current content.",

        ContentSecurityCode.SEQ_ROLLBACK =>
            "The server offered an older content catalog than the one installed. It was refused.",

        ContentSecurityCode.MANIFEST_EXPIRED =>
            "The content catalog has expired. Please try again later.",

        ContentSecurityCode.ENV_MISMATCH =>
            "The content catalog is meant for another environment or platform.",

        ContentSecurityCode.PIN_MISMATCH =>
            "The content server's certificate does not match the pinned keys. The connection was closed.",

        ContentSecurityCode.TLS_PLAINTEXT_REFUSED =>
            "The content server offered an unencrypted connection. It was refused.",

        ContentSecurityCode.HASH_MISMATCH =>
            "A downloaded content file is corrupt (hash mismatch). It will be downloaded again.",

        ContentSecurityCode.FILESET_MISMATCH =>
            "A content pack does not hold the files its catalog lists.",

        ContentSecurityCode.ZIP_UNSAFE =>
            "A content pack archive is unsafe and was rejected.",

        ContentSecurityCode.DISALLOWED_TYPE =>
            "A content pack holds a file type that is not allowed.",

        ContentSecurityCode.MAGIC_MISMATCH =>
            "A content file's data does not match its file type.",

        ContentSecurityCode.DECODE_LIMIT =>
            "A content file exceeds the allowed size or dimensions.",

        ContentSecurityCode.CACHE_TAMPER =>
            "Installed content was changed on disk and will be repaired.",

        _ => "Content could not be verified. The game keeps its current content."
    };

    /// <summary>Returns the icon shown beside a content pack's stage.</summary>
    public static string GetStageIcon(ContentStage stage) => stage switch
    {
        ContentStage.Queued => "⏳",
        ContentStage.Downloading => "⬇",
        ContentStage.Verifying => "🔍",
        ContentStage.Installing => "📦",
        ContentStage.Ready => "✅",
        ContentStage.Failed => "❌",
        _ => "•"
    };

    /// <summary>Returns the display name of a content pack's stage.</summary>
    public static string GetStageName(ContentStage stage) => stage switch
    {
        ContentStage.Queued => "Queued",
        ContentStage.Downloading => "Downloading",
        ContentStage.Verifying => "Verifying",
        ContentStage.Installing => "Installing",
        ContentStage.Ready => "Ready",
        ContentStage.Failed => "Failed",
        _ => stage.ToString()
    };

    /// <summary>Returns the hover text for a content pack's stage.</summary>
    public static string GetStageTooltip(ContentStage stage) => stage switch
    {
        ContentStage.Queued => "Waiting for its turn to download.",
        ContentStage.Downloading => "Downloading the pack from the content server.",
        ContentStage.Verifying => "Checking the pack's hashes and signature.",
        ContentStage.Installing => "Unpacking the verified pack into the content cache.",
        ContentStage.Ready => "Installed and verified.",
        ContentStage.Failed => "The pack could not be installed; the game keeps its current content.",
        _ => string.Empty
    };

    /// <summary>Returns the display name of a content pack priority.</summary>
    public static string GetPriorityName(ContentPackPriority priority) => priority switch
    {
        ContentPackPriority.Required => "Required",
        ContentPackPriority.SoftRequired => "Recommended",
        _ => "Optional"
    };

    /// <summary>Returns the hover text for a content pack priority.</summary>
    public static string GetPriorityTooltip(ContentPackPriority priority) => priority switch
    {
        ContentPackPriority.Required => "Needed before you can play.",
        ContentPackPriority.SoftRequired => "Downloaded before play when possible; the game can start without it.",
        _ => "Downloaded in the background while you play."
    };

    /// <summary>Returns the pack's display name, or its id when it has none.</summary>
    public static string FormatPackDisplayName(string packId, string displayName) =>
        string.IsNullOrWhiteSpace(displayName) ? packId : displayName.Trim();
}
