namespace Kingdom.Shared.Territory;

/// <summary>A per-relation color identity: the map color (<see cref="PrimaryHex"/>) plus
/// the indicator stripe (<see cref="EdgeHex"/>), their color-vision-deficiency pip
/// (<see cref="PipId"/> / <see cref="PipSymbol"/>), and the legend copy. The other parts of
/// the color contract are derived from these two hex values so the documented rules can never
/// drift apart in code:
/// <list type="bullet">
/// <item><description>trim (the inset stripe along a block edge) = <see cref="EdgeHex"/></description></item>
/// <item><description>pole ribbon on monster camps = <see cref="EdgeHex"/> when
/// <see cref="ViewerRelation.Nap"/> (where it keeps the "same thing as the stripes" promise) and
/// <see cref="PrimaryHex"/> otherwise</description></item>
/// <item><description>name label = <see cref="PrimaryHex"/></description></item>
/// <item><description>minimap dot = <see cref="EdgeHex"/> / <see cref="PrimaryHex"/> under the
/// same Nap exception as the ribbon, so the locator always agrees with the ribbon on the stick</description></item>
/// </list></summary>
public record RelationColorStyle(
    ViewerRelation Relation,
    string PrimaryHex,
    string EdgeHex,
    string PipId,
    string PipSymbol,
    string DisplayName,
    string LegendDescription,
    bool IsPulsing = false)
{
    /// <summary>Whether the band is the exempt red-pulse enemy — a rule, not a color.</summary>
    public bool PulsesRed => IsPulsing;

    /// <summary>The stripe/trim hex (<see cref="EdgeHex"/>).</summary>
    public string TrimHex => EdgeHex;

    /// <summary>The pole-ribbon hex on monster camps — <see cref="EdgeHex"/> when
    /// <see cref="ViewerRelation.Nap"/> (ribbon == stripes) and
    /// <see cref="PrimaryHex"/> otherwise.</summary>
    public string PoleRibbonHex =>
        Relation == ViewerRelation.Nap ? EdgeHex : PrimaryHex;

    /// <summary>The name-label hex (<see cref="PrimaryHex"/>).</summary>
    public string NameLabelHex => PrimaryHex;

    /// <summary>The person-locator (minimap) dot hex — kept
    /// <b>equal to the pole-ribbon hex for every relation</b> (including
    /// <see cref="ViewerRelation.Nap"/>'s lighter-edge exception), so the locator and every
    /// camp ribbon read exactly the same.</summary>
    public string MinimapDotHex =>
        Relation == ViewerRelation.Nap ? EdgeHex : PrimaryHex;

    /// <summary>The plain-language role/meaning sentence for the legend description
    /// (separate from the map color, which is the loud line).</summary>
    public string PlainDescription => LegendDescription;
}
