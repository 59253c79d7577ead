/// <summary>
/// Three flag detail levels, ordered from Far (0) to Close (2).
/// </summary>
public enum FlagLod
{
    Far = 0,
    Mid = 1,
    Close = 2,
}
