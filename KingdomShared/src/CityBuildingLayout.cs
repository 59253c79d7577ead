/*
 * Builds the rectangular placement footprint for a city building and checks a proposed spot
 * against buildings already placed. GetVisualScale feeds GetFootprintSize, and both the centre
 * offset and the overlap test are built on that size, so the Castle's rectangle is 1.75 times the
 * default on each side. FindOverlap runs the padded rectangle test against each existing entry and
 * returns the first one that collides.
 */
using System.Collections.Generic;

namespace Kingdom.Shared;

// Placement footprints for city map. Castle footprint and visuals are scaled 1.75x.
public readonly record struct BuildingFootprintEntry(int Id, BuildingType Type, float PosX, float PosY);

public static class CityBuildingLayout
{
    public const float DefaultFootprintWidth = 160f;
    public const float DefaultFootprintHeight = 130f;
    public const float CastleVisualScale = 1.75f;
    public const float FootprintPadding = 16f;

    public static float GetVisualScale(BuildingType type) =>
        type == BuildingType.Castle ? CastleVisualScale : 1f;

    public static (float Width, float Height) GetFootprintSize(BuildingType type)
    {
        var scale = GetVisualScale(type);
        // Castle gives 160*1.75=280 by 130*1.75=227.5; every other type gives 160 by 130.
        return (DefaultFootprintWidth * scale, DefaultFootprintHeight * scale);
    }

    public static (float X, float Y) GetFootprintCenterOffset(BuildingType type)
    {
        var (w, h) = GetFootprintSize(type);
        return (w * 0.5f, h * 0.5f);
    }

    public static bool FootprintsOverlap(
        BuildingType aType, float aX, float aY,
        BuildingType bType, float bX, float bY)
    {
        var (aWidth, aHeight) = GetFootprintSize(aType);
        var (bWidth, bHeight) = GetFootprintSize(bType);
        const float padding = FootprintPadding;

        // Each rectangle starts at its (X,Y) and extends by width and height. Only a's rectangle
        // is widened by the padding, so a gap under 16 still counts as a collision. Example: a at
        // x=0 (width 160) and b at x=170 gives 176>170, which overlaps; b at x=176 does not.
        return aX - padding < bX + bWidth &&
               aX + aWidth + padding > bX &&
               aY - padding < bY + bHeight &&
               aY + aHeight + padding > bY;
    }

    public static BuildingFootprintEntry? FindOverlap(
        BuildingType candidateType,
        float candidateX,
        float candidateY,
        IEnumerable<BuildingFootprintEntry> existingBuildings,
        int excludeBuildingId = 0)
    {
        foreach (var existing in existingBuildings)
        {
            // An id of zero or below turns the exclusion off, so an entry with Id 0 can never be
            // skipped.
            if (excludeBuildingId > 0 && existing.Id == excludeBuildingId)
                continue;
            // Enumeration order decides which overlap is returned; null means no entry collided.
            if (FootprintsOverlap(candidateType, candidateX, candidateY, existing.Type, existing.PosX, existing.PosY))
                return existing;
        }

        return null;
    }
}
