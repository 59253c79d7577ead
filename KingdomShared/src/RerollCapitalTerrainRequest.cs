/*
 * Carries the identifier of the capital whose terrain is to be rerolled.
 */
namespace Kingdom.Shared;

public record RerollCapitalTerrainRequest(int CapitalId);
