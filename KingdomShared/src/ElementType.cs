/*
 * The seven elements, numbered 0 to 6 explicitly.
 */
namespace Kingdom.Shared
{
    public enum ElementType
    {
        Water = 0,
        Fire = 1,
        Wind = 2,
        Lightning = 3,
        Earth = 4,
        Light = 5,
        Shadow = 6
    }
}
