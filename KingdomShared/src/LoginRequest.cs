namespace Kingdom.Shared;

/// <summary>
/// Game login. The client's OS, version string and build number let the server refuse old clients.
/// </summary>
public class LoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? TwoFactorCode { get; set; }
    public string ClientOs { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
    public int ClientBuild { get; set; }
}
