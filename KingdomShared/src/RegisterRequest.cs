namespace Kingdom.Shared;

/// <summary>
/// New account. Carries the same client OS, version and build as a login.
/// </summary>
public class RegisterRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ClientOs { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
    public int ClientBuild { get; set; }
}
