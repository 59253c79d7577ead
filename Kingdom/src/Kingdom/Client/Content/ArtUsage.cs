/*
 * Declares the seven art usage kinds, numbered 0 to 6.
 */
namespace Kingdom.Client.Content;

public enum ArtUsage
{
    Sprite = 0,
    Pbr = 1,
    PbrNormal = 2,
    Icon = 3,
    HeroArt = 4,
    EventArt = 5,
    HeroPortrait = 6,
}
