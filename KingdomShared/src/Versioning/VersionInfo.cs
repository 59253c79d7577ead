/*
 * Client, server and portal version strings, plus the client build number, held as compile-time
 * constants.
 */
namespace Kingdom.Shared.Versioning;

public static class VersionInfo
{
    public const string ClientVersion = "1.2.9";

    public const string ServerVersion = "1.6.1";

    public const string AdminPortalVersion = "1.0.4";

    public const string UserPortalVersion = "1.0.7";

    public const int ClientBuild = 121;
}
