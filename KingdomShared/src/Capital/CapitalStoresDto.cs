/*
 * Immutable record holding the capital's stocks of five resources, a shared per-resource maximum
 * and protected capacity, an hourly production figure for each resource, and a LastAccruedUtc
 * timestamp.
 */
using System;

namespace Kingdom.Shared.Capital;

public record CapitalStoresDto(
    long Food,
    long Wood,
    long Stone,
    long Iron,
    long Gold,
    long MaxCapacityPerResource,
    long ProtectedCapacityPerResource,
    long HourlyFoodProduction,
    long HourlyWoodProduction,
    long HourlyStoneProduction,
    long HourlyIronProduction,
    long HourlyGoldProduction,
    DateTime LastAccruedUtc
);
