/*
 * Positional record holding six integer stat values, compared by value.
 */
namespace Kingdom.Shared.Heroes;

public record HeroStats(int Might, int Arcana, int Guard, int Vitality, int Swiftness, int Command);
