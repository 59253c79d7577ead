namespace Kingdom.Shared;

/// <summary>
/// Answer to a login or registration. On success it carries the session; a refused old client gets
/// UpdateRequired with the builds it must reach.
/// </summary>
public class AuthResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public int PlayerId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Role { get; set; } = "Player";
    public List<string> Permissions { get; set; } = new();
    public bool UpdateRequired { get; set; }
    public int MinClientBuild { get; set; }
    public int LatestClientBuild { get; set; }
    public string ServerVersion { get; set; } = string.Empty;
    /// <summary>Null when the server does not advertise a content manifest version.</summary>
    public int? ContentManifestVersion { get; set; }
}
