namespace Kingdom.Shared.Content;

/// <summary>
/// Disallowed is zero, so an unset or default category is the rejected one.
/// </summary>
public enum ContentAssetCategory
{
    Disallowed = 0,
    Data,
    Localization,
    Art,
    Audio,
}

/// <summary>
/// Required is zero, so a default priority treats a pack as required.
/// </summary>
public enum ContentPackPriority
{
    Required = 0,
    SoftRequired,
    Optional,
}

public enum ContentStage
{
    Queued = 0,
    Downloading,
    Verifying,
    Installing,
    Ready,
    Failed,
    /// <summary>Runtime use of installed content by the client (decoding, reading).</summary>
    Client,
}

public enum ContentStorageProviderKind
{
    LocalServer = 0,
    R2,
}

/// <summary>
/// SIG_INVALID is zero, so a default or unset code reads as a signature failure.
/// </summary>
public enum ContentSecurityCode
{
    SIG_INVALID = 0,
    KEY_UNKNOWN,
    KEY_REVOKED,
    SEQ_ROLLBACK,
    MANIFEST_EXPIRED,
    ENV_MISMATCH,
    PIN_MISMATCH,
    TLS_PLAINTEXT_REFUSED,
    HASH_MISMATCH,
    FILESET_MISMATCH,
    ZIP_UNSAFE,
    DISALLOWED_TYPE,
    MAGIC_MISMATCH,
    DECODE_LIMIT,
    CACHE_TAMPER,
    /// <summary>A signed catalog entry is malformed (pack id, url path, sizes, dependencies).</summary>
    MANIFEST_INVALID,
    /// <summary>Network or HTTP failure with no security cause.</summary>
    TRANSPORT_ERROR,
}

public enum ContentOfflinePolicy
{
    Deny = 0,
    AllowLastGood,
}
