/*
 * Static helpers for the camp preview panel that turn hero rarity, hero class, drop-chance text
 * and camp type IDs into colors, glyphs and default descriptions, and that build a padded, rounded
 * info box around a wrapping label. Every lookup falls back to a neutral value when nothing
 * matches, so a new enum member or an unknown ID never throws.
 */
using Godot;
using System;
using Kingdom.Shared.Heroes;

public partial class CampPreviewPanel : Panel
{
    private static Control CreateInfoBox(string text, Color bg, Color textColor, string tooltip, int fontSize = 13)
    {
        // The tooltip is set on both the container and the label so hovering anywhere in the box
        // shows it, and the Pass filter lets mouse events continue to parent controls.
        var ibox = new PanelContainer { ClipContents = true, MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = tooltip };
        ibox.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = bg, ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 8, ContentMarginBottom = 8, CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6 });
        var lbl = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = tooltip };
        lbl.AddThemeFontSizeOverride("font_size", fontSize);
        lbl.AddThemeColorOverride("font_color", textColor);
        ibox.AddChild(lbl);
        return ibox;
    }

    /// <summary>
    /// Enum values outside the five listed rarities render white.
    /// </summary>
    private static Color GetRarityColor(HeroRarity r) => r switch
    {
        HeroRarity.Iron => new Color(0.65f, 0.68f, 0.74f),
        HeroRarity.Bronze => new Color(0.45f, 0.75f, 0.50f),
        HeroRarity.Silver => new Color(0.55f, 0.80f, 1.0f),
        HeroRarity.Gold => new Color(0.82f, 0.62f, 0.98f),
        HeroRarity.Starforged => new Color(1.0f, 0.92f, 0.55f),
        _ => Colors.White
    };

    private static string GetClassGlyph(HeroClass c) => c switch
    {
        HeroClass.Vanguard => "🛡\uFE0F",
        HeroClass.Blade => "⚔\uFE0F",
        HeroClass.Marksman => "🏹",
        HeroClass.Arcanist => "🔮",
        HeroClass.Mender => "✨",
        HeroClass.Artificer => "⚙\uFE0F",
        _ => "★"
    };

    /// <summary>
    /// Null becomes an empty string and the text is lowercased, so "Very Rare" matches "very rare";
    /// anything unmatched, including null, is white.
    /// </summary>
    private static Color GetChanceColor(string chanceText) => (chanceText ?? "").ToLowerInvariant() switch
    {
        "common" => new Color(0.80f, 0.92f, 0.82f),
        "sometimes" => new Color(0.65f, 0.85f, 1.0f),
        "rare" => new Color(0.88f, 0.72f, 1.0f),
        "very rare" => new Color(1.0f, 0.85f, 0.40f),
        _ => Colors.White
    };


    /// <summary>
    /// Matching is null-safe and case-insensitive, so "Relic_Vault" finds the vault icon; unknown
    /// IDs get crossed swords.
    /// </summary>
    private static string GetCampIcon(string campTypeId) => (campTypeId ?? "").ToLowerInvariant() switch
    {
        "wildland_lair" => "🐺",
        "brigand_hold" => "🗡\uFE0F",
        "relic_vault" => "🏛\uFE0F",
        "voidspawn_rift" => "🌀",
        "corruption_heart" => "💜",
        "starfall_crater" => "☄\uFE0F",
        _ => "⚔\uFE0F"
    };


    /// <summary>
    /// For unknown IDs, a display name of "Ridge Camp" yields "Ridge Camp: Defeat the defending
    /// forces…"; a null name concatenates as empty, leaving the text to start with ": ".
    /// </summary>
    private static string GetDefaultCampDescription(string campTypeId, string displayName) => (campTypeId ?? "").ToLowerInvariant() switch
    {
        "wildland_lair" => "Untamed beasts and scouts prowling the outer borderlands. Ideal for training Starwardens and gathering Minor Tomes.",
        "brigand_hold" => "Fortified outlaw encampments hoarding stolen supplies, Muster Writs, and Starwarden Shards.",
        "relic_vault" => "Ancient star-fallen ruins guarded by arcane constructs. Resilient to physical blows, but vulnerable to magic damage.",
        "voidspawn_rift" => "A tear radiating Black Star corruption. Emits a Void Aura that weakens Starwardens with low Voidbane Rating.",
        "corruption_heart" => "A pulsing anchor of Dark Realm corruption suppressing zone banner benefits. Destroy all Corruption Hearts in the zone to cleanse it, grant 48h immunity, lower Alliance Threat, and earn Relic Codices, Aether, Dawnmarks, Breach Progress, and a Cleanse Gift Chest.",
        "starfall_crater" => "A time-limited impact site rich with Aether, Relic Codices, and Starstones. Can only be cleared once before it despawns!",
        _ => displayName + ": Defeat the defending forces to earn Starwarden EXP, resources, and rare relics."
    };
}
