namespace Kingdom.Shared.Content
{
    /// <summary>
    /// URLs onde o utilizador ou um updater podem obter a versão MAIS NOVA do .exe/instalador.
    /// </summary>
    public record BinaryUpdateLinksDto(
        string? WindowsUrl = null,
        string? AndroidUrl = null,
        string? LinuxUrl = null,
        string? MacOsUrl = null,
        string? DefaultUrl = null);
}
