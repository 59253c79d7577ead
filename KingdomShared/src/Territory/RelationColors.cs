/*
 * Builds the display style (fill and edge colors, pip icon, label, legend text and pulse flag) for
 * a viewer's diplomatic relation, in either a standard or a colorblind palette. GetStyle picks the
 * palette with the boolean flag and then picks the style with a switch on the relation, creating a
 * new RelationColorStyle on each call. GetAllLegendEntries calls GetStyle once per named relation
 * in a fixed order to build a legend list. The hex constants are shared between the two branches;
 * some edge colors are written as inline literals instead.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Territory;

/// <summary>
/// Lightweight serializable colors matching RelationColors but for pure shared library usage.
/// </summary>
public static class RelationColors
{
    // Standard Palette
    public const string StandardOwnGoldHex = "#E8B83A";
    /// <summary>
    /// Used only as the edge color of the Own style, so the fill carries the gold and the trim sets
    /// it apart.
    /// </summary>
    public const string StandardOwnTrimHex = "#FFFFFF";
    /// <summary>
    /// Ally uses this value for both fill and edge, so ally territory has no contrasting outline.
    /// </summary>
    public const string StandardAllyBlueHex = "#3D7BD9";
    /// <summary>
    /// Holds the same value as StandardNeutralWhiteHex but is a separate constant, so changing one
    /// does not recolor the other relation.
    /// </summary>
    public const string StandardNapWhiteHex = "#F2F2F2";
    /// <summary>
    /// Holds the same value as StandardAllyBlueHex, so a Nap area looks like an Ally edge around a
    /// white fill; Nap and Ally differ only by fill and pip.
    /// </summary>
    public const string StandardNapEdgeBlueHex = "#3D7BD9";
    /// <summary>
    /// Neutral pairs this fill with an inline grey-blue edge literal, not a named constant, so that
    /// edge must be edited inside both switch branches.
    /// </summary>
    public const string StandardNeutralWhiteHex = "#F2F2F2";
    /// <summary>
    /// Shared by Enemy and AtWar as the fill; AtWar differs by its inline light edge and IsPulsing
    /// set to true, while Enemy uses this red for its edge too.
    /// </summary>
    public const string StandardEnemyRedHex = "#D8443A";

    // Colorblind Palette
    public const string ColorblindOwnYellowHex = "#F0E442";
    /// <summary>
    /// Same value as the standard trim; Own still differs between palettes by its fill only.
    /// </summary>
    public const string ColorblindOwnTrimHex = "#FFFFFF";
    /// <summary>
    /// Ally keeps the same structure as the standard palette, using this one color for fill and
    /// edge.
    /// </summary>
    public const string ColorblindAllyCyanHex = "#56B4E9";
    /// <summary>
    /// Equal in value to the standard Nap fill, so the Nap fill is unchanged when the colorblind
    /// palette is on.
    /// </summary>
    public const string ColorblindNapWhiteHex = "#F2F2F2";
    /// <summary>
    /// Matches ColorblindAllyCyanHex, mirroring how the standard Nap edge matches the standard ally
    /// blue.
    /// </summary>
    public const string ColorblindNapEdgeCyanHex = "#56B4E9";
    /// <summary>
    /// Same value as the standard neutral fill, so Neutral looks identical in both palettes,
    /// including its inline edge literal.
    /// </summary>
    public const string ColorblindNeutralWhiteHex = "#F2F2F2";
    /// <summary>
    /// Replaces red for both Enemy and AtWar; AtWar here takes a white inline edge, the same value
    /// as ColorblindOwnTrimHex, and keeps pulsing as its other distinguishing cue.
    /// </summary>
    public const string ColorblindEnemyMagentaHex = "#CC79A7";

    /// <summary>
    /// Returns the immutable color style definition for a given diplomatic relation, applying colorblind offsets if toggled.
    /// </summary>
    public static RelationColorStyle GetStyle(ViewerRelation relation, bool colorblindPalette = false)
    {
        // Apply standard colors
        if (!colorblindPalette)
        {
            // The discard arm catches ViewerRelation.None and any other value, including an
            // undefined cast integer, and always reports ViewerRelation.None in the returned
            // record, so callers cannot read the original input back from Relation. The Unaligned
            // fallback is identical in both branches, so the palette flag has no effect on it.
            return relation switch
            {
                ViewerRelation.Own => new RelationColorStyle(
                    ViewerRelation.Own,
                    PrimaryHex: StandardOwnGoldHex,
                    EdgeHex: StandardOwnTrimHex,
                    PipId: "crown",
                    PipSymbol: "👑",
                    DisplayName: "Your Alliance",
                    LegendDescription: "Territory, Capital, or City belonging to your own alliance.",
                    IsPulsing: false
                ),
                ViewerRelation.Ally => new RelationColorStyle(
                    ViewerRelation.Ally,
                    PrimaryHex: StandardAllyBlueHex,
                    EdgeHex: StandardAllyBlueHex,
                    PipId: "shield",
                    PipSymbol: "🛡\uFE0F",
                    DisplayName: "Formal Ally",
                    LegendDescription: "Mutual Ally alliance. Hostile attacks are blocked and Dawn Coalitions are available.",
                    IsPulsing: false
                ),
                ViewerRelation.Nap => new RelationColorStyle(
                    ViewerRelation.Nap,
                    PrimaryHex: StandardNapWhiteHex,
                    EdgeHex: StandardNapEdgeBlueHex,
                    PipId: "handshake",
                    PipSymbol: "🤝",
                    DisplayName: "Non-Aggression Pact",
                    LegendDescription: "Alliance with an active Non-Aggression Pact (or 12-hour break notice).",
                    IsPulsing: false
                ),
                ViewerRelation.Neutral => new RelationColorStyle(
                    ViewerRelation.Neutral,
                    PrimaryHex: StandardNeutralWhiteHex,
                    EdgeHex: "#B8C0CC",
                    PipId: "none",
                    PipSymbol: "",
                    DisplayName: "Neutral Alliance",
                    LegendDescription: "Alliance with no formal treaty or declared hostility.",
                    IsPulsing: false
                ),
                ViewerRelation.Enemy => new RelationColorStyle(
                    ViewerRelation.Enemy,
                    PrimaryHex: StandardEnemyRedHex,
                    EdgeHex: StandardEnemyRedHex,
                    PipId: "crossed_swords",
                    PipSymbol: "⚔\uFE0F",
                    DisplayName: "Declared Enemy",
                    LegendDescription: "Alliance marked as an Enemy by your leadership.",
                    IsPulsing: false
                ),
                ViewerRelation.AtWar => new RelationColorStyle(
                    ViewerRelation.AtWar,
                    PrimaryHex: StandardEnemyRedHex,
                    EdgeHex: "#FFD0C8",
                    PipId: "crossed_swords",
                    PipSymbol: "⚔\uFE0F",
                    DisplayName: "At War",
                    LegendDescription: "Alliance currently engaged in an active or preparing Alliance War with your realm.",
                    IsPulsing: true
                ),
                _ => new RelationColorStyle(
                    ViewerRelation.None,
                    PrimaryHex: "#8C96A6",
                    EdgeHex: "#5C6470",
                    PipId: "none",
                    PipSymbol: "",
                    DisplayName: "Unaligned",
                    LegendDescription: "Independent lord or unclaimed territory with no alliance banner.",
                    IsPulsing: false
                )
            };
        }
        else
        {
            // Apply colorblind palette
            return relation switch
            {
                ViewerRelation.Own => new RelationColorStyle(
                    ViewerRelation.Own,
                    PrimaryHex: ColorblindOwnYellowHex,
                    EdgeHex: ColorblindOwnTrimHex,
                    PipId: "crown",
                    PipSymbol: "👑",
                    DisplayName: "Your Alliance",
                    LegendDescription: "Territory, Capital, or City belonging to your own alliance.",
                    IsPulsing: false
                ),
                ViewerRelation.Ally => new RelationColorStyle(
                    ViewerRelation.Ally,
                    PrimaryHex: ColorblindAllyCyanHex,
                    EdgeHex: ColorblindAllyCyanHex,
                    PipId: "shield",
                    PipSymbol: "🛡\uFE0F",
                    DisplayName: "Formal Ally",
                    LegendDescription: "Mutual Ally alliance. Hostile attacks are blocked and Dawn Coalitions are available.",
                    IsPulsing: false
                ),
                ViewerRelation.Nap => new RelationColorStyle(
                    ViewerRelation.Nap,
                    PrimaryHex: ColorblindNapWhiteHex,
                    EdgeHex: ColorblindNapEdgeCyanHex,
                    PipId: "handshake",
                    PipSymbol: "🤝",
                    DisplayName: "Non-Aggression Pact",
                    LegendDescription: "Alliance with an active Non-Aggression Pact (or 12-hour break notice).",
                    IsPulsing: false
                ),
                ViewerRelation.Neutral => new RelationColorStyle(
                    ViewerRelation.Neutral,
                    PrimaryHex: ColorblindNeutralWhiteHex,
                    EdgeHex: "#B8C0CC",
                    PipId: "none",
                    PipSymbol: "",
                    DisplayName: "Neutral Alliance",
                    LegendDescription: "Alliance with no formal treaty or declared hostility.",
                    IsPulsing: false
                ),
                ViewerRelation.Enemy => new RelationColorStyle(
                    ViewerRelation.Enemy,
                    PrimaryHex: ColorblindEnemyMagentaHex,
                    EdgeHex: ColorblindEnemyMagentaHex,
                    PipId: "crossed_swords",
                    PipSymbol: "⚔\uFE0F",
                    DisplayName: "Declared Enemy",
                    LegendDescription: "Alliance marked as an Enemy by your leadership.",
                    IsPulsing: false
                ),
                ViewerRelation.AtWar => new RelationColorStyle(
                    ViewerRelation.AtWar,
                    PrimaryHex: ColorblindEnemyMagentaHex,
                    EdgeHex: "#FFFFFF",
                    PipId: "crossed_swords",
                    PipSymbol: "⚔\uFE0F",
                    DisplayName: "At War",
                    LegendDescription: "Alliance currently engaged in an active or preparing Alliance War with your realm.",
                    IsPulsing: true
                ),
                _ => new RelationColorStyle(
                    ViewerRelation.None,
                    PrimaryHex: "#8C96A6",
                    EdgeHex: "#5C6470",
                    PipId: "none",
                    PipSymbol: "",
                    DisplayName: "Unaligned",
                    LegendDescription: "Independent lord or unclaimed territory with no alliance banner.",
                    IsPulsing: false
                )
            };
        }
    }

    /// <summary>
    /// Gets the complete collection of relation colors to power UI legend and parity preview guides.
    /// </summary>
    public static IReadOnlyList<RelationColorStyle> GetAllLegendEntries(bool colorblindPalette = false)
    {
        // Returns a new six-element array on each call, ordered Own, Ally, Nap, Neutral, Enemy,
        // AtWar; the Unaligned style is never included, so a legend built from this list has no
        // entry for None. Each element comes from GetStyle with the same palette flag. For
        // example, GetAllLegendEntries(true)[4] is the Enemy style with ColorblindEnemyMagentaHex
        // as both fill and edge, and only the entry at index 5 has IsPulsing set to true.
        return new[]
        {
            GetStyle(ViewerRelation.Own, colorblindPalette),
            GetStyle(ViewerRelation.Ally, colorblindPalette),
            GetStyle(ViewerRelation.Nap, colorblindPalette),
            GetStyle(ViewerRelation.Neutral, colorblindPalette),
            GetStyle(ViewerRelation.Enemy, colorblindPalette),
            GetStyle(ViewerRelation.AtWar, colorblindPalette)
        };
    }
}
