/// <summary>
/// Three art framings: Bust, Full and Icon, numbered 0 to 2.
/// </summary>
public enum StarwardenArtType
{
    Bust = 0,
    Full = 1,
    Icon = 2,
}
