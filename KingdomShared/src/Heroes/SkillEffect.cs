/*
 * Positional record pairing type and stat strings with a double value; DescriptionKey may be null.
 */
namespace Kingdom.Shared.Heroes;

public record SkillEffect(string Type, string Stat, double Value, string? DescriptionKey = null);
