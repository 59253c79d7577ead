/*
 * Builds and maintains one clickable world-map marker from a WorldNodeDto. Setup discards any
 * previous children and rebuilds the marker. In drawing order it adds an optional capital
 * footprint ring, the sprite, an optional alliance flag, countdown, camp and lock markers, the
 * nameplate, and last a transparent full-size button that emits NodeSelected with the node's Id.
 * The fields keep the DTO, the created controls and the nameplate style, so _Process,
 * RefreshRelationVisuals, UpdateZoomLod and UpdateReserves can animate or recolor them in place;
 * until Setup runs, each of these returns early or does nothing. Setup subscribes
 * RefreshRelationVisuals to the static settings event, _ExitTree unsubscribes it, and static
 * helpers turn the DTO into titles, subtitles, tooltips, countdown text and texture paths.
 */
using Godot;
using System;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Kingdom.Shared.Capital;
using Kingdom.Shared.Territory;
using Kingdom.Client.UI;

/// <summary>
/// Map icon button for a world node: sprite, nameplate, markers and a clickable hit area.
/// </summary>
public partial class WorldNodeButton : Control
{
    /// <summary>
    /// The signal carries only the node's Id. The hit area's Pressed handler emits it with the Id
    /// of the DTO given to the Setup call that built that button.
    /// </summary>
    [Signal]
    public delegate void NodeSelectedEventHandler(int nodeId);

    /// <summary>
    /// These controls are created by Setup and kept so later calls can change them. Each is
    /// replaced on every Setup and is null before the first one.
    /// </summary>
    private TextureRect _sprite;
    private Label _nameLabel;
    private Label _subtitleLabel;
    private Label _levelLabel;
    private PanelContainer _nameplate;
    private Button _hitArea;

    /// <summary>
    /// Holds the DTO from the last Setup. A null value makes RefreshRelationVisuals, _Process and
    /// UpdateReserves return early, and UpdateReserves writes into this same instance.
    /// </summary>
    public WorldNodeDto NodeData { get; private set; }
    /// <summary>
    /// Counts seconds only on frames where something on this node animates. It drives both sine
    /// pulses in _Process.
    /// </summary>
    private float _pulseTimer = 0f;
    /// <summary>
    /// These flags are derived in Setup from the camp type and node type. _Process reads
    /// _isStarfallCrater, while the badge, plate and label colors read _isVoidspawnRift.
    /// </summary>
    private bool _isCampNode = false;
    private bool _isStarfallCrater = false;
    private bool _isVoidspawnRift = false;
    /// <summary>
    /// The establishing-banner marker and the crater marker share these two fields. Whichever
    /// marker Setup creates later owns them, and _Process picks the countdown text from the node's
    /// current state.
    /// </summary>
    private Label _countdownLabel;
    private Control _pulseMarker;
    /// <summary>
    /// Resting tint of the sprite. The hover handlers multiply it and then restore it, so a tint
    /// has to be stored here and not only on the sprite, or the first mouse exit would undo it.
    /// </summary>
    private Color _baseSpriteModulate = Colors.White;

    private FlagView _flagView;
    /// <summary>
    /// Kept so RefreshRelationVisuals and _Process can change the nameplate border color on the
    /// existing style object without rebuilding the nameplate.
    /// </summary>
    private StyleBoxFlat _plateStyle;

    /// <summary>
    /// Unsubscribes from the static settings event so the removed button is no longer called from
    /// it. Only a new Setup subscribes again; re-entering the tree alone does not.
    /// </summary>
    public override void _ExitTree()
    {
        GameSettings.OnSettingsChanged -= RefreshRelationVisuals;
    }

    /// <summary>
    /// Rebuilds everything from data and may run many times on the same button. Layout example: a
    /// player city has sprite 190 and plate 180, so the control is 190 wide and 204 tall, the
    /// sprite plus 14. A plain camp has sprite 120 and plate 165, so the control is 165 wide and
    /// the sprite sits 22.5 in from the left.
    /// </summary>
    public void Setup(WorldNodeDto data)
    {
        NodeData = data;
        // Old references are cleared first. For a node that no longer needs a marker, flag or
        // plate style, the later methods then see null instead of controls that are queued for
        // deletion.
        _countdownLabel = null;
        _pulseMarker = null;
        _flagView = null;
        _plateStyle = null;

        // Removing before adding keeps exactly one handler however often Setup runs, because a C#
        // event accepts the same handler more than once.
        GameSettings.OnSettingsChanged -= RefreshRelationVisuals;
        GameSettings.OnSettingsChanged += RefreshRelationVisuals;

        // Clear existing children before rebuilding
        foreach (Node child in GetChildren())
        {
            // QueueFree defers deletion to the end of the frame, so the old children remain in the
            // tree until then, beside the new ones added below.
            child.QueueFree();
        }

        bool isCity = data.NodeType == WorldNodeType.PlayerCity;
        // The code treats only Id 99999 as isMyCity. Such a node gets the gold plate border,
        // thicker borders, a gold level circle and its own name and subtitle text.
        bool isMyCity = data.Id == 99999;
        // A node counts as a camp when it has any camp type id, even if its NodeType is neither
        // camp type.
        _isCampNode = !string.IsNullOrEmpty(data.CampTypeId) || data.NodeType == WorldNodeType.MonsterCamp || data.NodeType == WorldNodeType.GnomeCamp;
        // The == true comparison lets a null CampIsEvent count as false. Any event camp gets the
        // crater styling, not only the "starfall_crater" type.
        _isStarfallCrater = data.CampIsEvent == true || (data.CampTypeId ?? "").Equals("starfall_crater", StringComparison.OrdinalIgnoreCase);
        string campType = data.CampTypeId ?? "";
        bool isHeart = campType.Equals("corruption_heart", StringComparison.OrdinalIgnoreCase);
        // A corruption heart is also treated as a rift, so it takes every rift color below, while
        // its sprite gets its own stronger pink tint.
        _isVoidspawnRift = campType.Equals("voidspawn_rift", StringComparison.OrdinalIgnoreCase) || isHeart;
        _baseSpriteModulate = isHeart
            ? new Color(0.95f, 0.58f, 1f, 1f)
            : _isVoidspawnRift
                ? new Color(0.86f, 0.72f, 1f, 1f)
                : Colors.White;

        // The emblem is registered when either the JSON or the hash is present. This happens
        // before the sprite code below may ask the same cache to render it.
        if (!string.IsNullOrWhiteSpace(data.OccupyingAllianceEmblemJson) || !string.IsNullOrWhiteSpace(data.EmblemHash))
        {
            EmblemTextureCache.RegisterEmblem(data.OccupyingAllianceEmblemJson, data.EmblemHash);
        }

        // Scale sizes
        bool isCapital = data.IsCapital;
        if (isCapital)
        {
            // Tint the capital sprite by its visual tier.
            CapitalVisualTier capitalTier = CapitalRules.ResolveVisualTier(Math.Max(1, data.Level));
            // Levels below 1 are clamped to 1 before the tier lookup. Channels above 1 brighten
            // the sprite; Dawnspire, for example, boosts red and green. For a capital this tint
            // replaces any rift tint set above.
            _baseSpriteModulate = capitalTier switch
            {
                CapitalVisualTier.Timber    => new Color(1.05f, 0.92f, 0.76f, 1f),
                CapitalVisualTier.Stone       => new Color(0.95f, 0.98f, 1.05f, 1f),
                CapitalVisualTier.Fortress   => new Color(0.88f, 0.96f, 1.12f, 1f),
                CapitalVisualTier.Starstone    => new Color(0.82f, 0.92f, 1.25f, 1f),
                CapitalVisualTier.Dawnspire    => new Color(1.18f, 1.05f, 0.78f, 1f),
                _                            => Colors.White,
            };
        }

        // Sizes are chosen capital first, then player city, then citadel, with 120 for every other
        // type. A capital's 380 therefore wins whatever its NodeType is.
        float containerWidth = isCapital ? 380 : (isCity ? 190 : (data.NodeType == WorldNodeType.DarkCitadel ? 180 : 120));
        float spriteSize   = isCapital ? 380 : (isCity ? 190 : (data.NodeType == WorldNodeType.DarkCitadel ? 180 : 120));
        float plateWidth   = isCapital ? 280 : (isCity ? 180 : (_isCampNode ? 165 : 145));
        float plateHeight  = isCapital ? 36 : 32;
        // The control takes the wider of sprite and nameplate, so a 165 camp plate on a 120 sprite
        // still fits inside it.
        float containerW  = Math.Max(containerWidth, plateWidth);
        // Height is the sprite plus 14. The nameplate starts at spriteSize - 14, so with a 32
        // plate it reaches 4 past this height, and 8 past it with a capital's 36.
        float containerH  = spriteSize + 14;

        CustomMinimumSize = new Vector2(containerW, containerH);
        Size              = new Vector2(containerW, containerH);

        // Positioning anchor on map coordinates (nodes placed on planet, we center them)
        Position = new Vector2(data.WorldX - containerW / 2f, data.WorldY - spriteSize * 0.65f);

        // Ground footprint for a capital, drawn at the node's base
        // so it reads as a realm claim tinted by the tier.
        if (isCapital)
        {
            // Uses the same clamp as the tint. The fallback arm covers Timber and any other tier
            // and gives the bronze ring.
            CapitalVisualTier footTier = CapitalRules.ResolveVisualTier(Math.Max(1, data.Level));
            Color ringColor = footTier switch
            {
                CapitalVisualTier.Stone     => new Color(0.7f, 0.78f, 0.9f, 0.85f),
                CapitalVisualTier.Fortress => new Color(0.4f, 0.65f, 1f, 0.9f),
                CapitalVisualTier.Starstone  => new Color(0.7f, 0.45f, 1f, 0.95f),
                CapitalVisualTier.Dawnspire  => new Color(1f, 0.88f, 0.35f, 0.95f),
                _                          => new Color(0.85f, 0.65f, 0.35f, 0.8f),
            };
            var ring = new Panel();
            ring.Name = "CapitalFootprintRing";
            // For a capital's 380 sprite the ring is 349.6 by 136.8, inset 15.2 on each side and
            // starting 212.8 down, so it sits under the sprite's lower part. Its corner radius is
            // (int)68.4, which is 68. It is added before the sprite, so the sprite draws over it.
            ring.CustomMinimumSize = new Vector2(spriteSize * 0.92f, spriteSize * 0.36f);
            ring.Size = new Vector2(spriteSize * 0.92f, spriteSize * 0.36f);
            ring.Position = new Vector2((containerW - spriteSize * 0.92f) * 0.5f, spriteSize * 0.56f);
            ring.MouseFilter = MouseFilterEnum.Ignore;
            var ringStyle = new StyleBoxFlat
            {
                BgColor = new Color(ringColor.R, ringColor.G, ringColor.B, 0.12f),
                BorderColor = ringColor,
                BorderWidthLeft = 3,
                BorderWidthRight = 3,
                BorderWidthTop = 3,
                BorderWidthBottom = 3,
                CornerRadiusTopLeft = (int)(spriteSize * 0.18f),
                CornerRadiusTopRight = (int)(spriteSize * 0.18f),
                CornerRadiusBottomLeft = (int)(spriteSize * 0.18f),
                CornerRadiusBottomRight = (int)(spriteSize * 0.18f),
            };
            ring.AddThemeStyleboxOverride("panel", ringStyle);
            AddChild(ring);
        }

        // 1. Sprite icon.
        // Alliance posts render the occupying alliance's emblem.
        _sprite = new TextureRect();
        _sprite.Name = "NodeSprite";
        _sprite.CustomMinimumSize = new Vector2(spriteSize, spriteSize);
        _sprite.Size              = new Vector2(spriteSize, spriteSize);
        _sprite.Position          = new Vector2((containerW - spriteSize) / 2f, 0);
        // IgnoreSize together with KeepAspectCentered fits a texture of any size into the square
        // without changing the layout.
        _sprite.ExpandMode        = TextureRect.ExpandModeEnum.IgnoreSize;
        _sprite.StretchMode       = TextureRect.StretchModeEnum.KeepAspectCentered;
        _sprite.MouseFilter       = MouseFilterEnum.Ignore;
        _sprite.Modulate          = _baseSpriteModulate;

        Texture2D spriteTexture = null;
        // Only banners try the emblem. A null render falls through to the type art, and for
        // AllianceBanner GetTexturePathForNode returns the monster-camp default.
        if (data.NodeType == WorldNodeType.AllianceBanner)
        {
            spriteTexture = EmblemTextureCache.GetOrRender(
                data.EmblemHash,
                data.OccupyingAllianceEmblemJson,
                128);
        }
        if (spriteTexture == null)
        {
            string resPath = GetTexturePathForNode(data);
            spriteTexture = LoadTextureSafely(resPath);
        }
        // If both lookups return null, the sprite stays without a texture but is still added. The
        // hover tint and layout still work.
        if (spriteTexture != null)
        {
            _sprite.Texture = spriteTexture;
        }
        AddChild(_sprite);

        // 2. Alliance flag pole. Only occupied alliance territory shows ownership,
        // so camps do not look like alliance holdings.
        bool isAllianceTerritory = isCity || data.NodeType == WorldNodeType.DarkCitadel || data.NodeType == WorldNodeType.AllianceBanner || isCapital;
        // An id of zero or below counts as no alliance. Either the node's own alliance or an
        // occupying one is enough.
        bool hasAllianceIdentity = (data.AllianceId.HasValue && data.AllianceId.Value > 0)
            || (data.OccupyingAllianceId.HasValue && data.OccupyingAllianceId.Value > 0);
        if (isAllianceTerritory && hasAllianceIdentity)
        {
            var flagSize = isCapital ? new Vector2(52, 38) : new Vector2(36, 26);
            _flagView = new FlagView(flagSize)
            {
                Name = "AllianceFlag",
                Position = new Vector2((containerW + spriteSize) / 2f - (isCapital ? 58 : 34), isCapital ? 18 : 6),
            };
            // RefreshRelationVisuals repeats this call when the palette changes, so both places
            // must pass the same arguments.
            _flagView.Configure(data.ViewerRelation, data.EmblemHash, data.OccupyingAllianceEmblemJson, data.OccupyingAllianceTag, data.SeasonCrown);
            AddChild(_flagView);
        }

        // Establishing alliance posts show a countdown until they become active.
        if (data.NodeType == WorldNodeType.AllianceBanner
            && data.BannerState == (int)BannerState.Establishing
            && data.BannerEstablishEndUtc != null)
        {
            // The marker needs a known end time; an establishing banner without one gets no marker
            // and no countdown. A y of -18 places the pill above the control's top edge.
            _pulseMarker = new PanelContainer
            {
                Name = "EstablishingBannerMarker",
                CustomMinimumSize = new Vector2(142, 22),
                Position = new Vector2((containerW - 142) / 2f, -18),
                MouseFilter = MouseFilterEnum.Pass,
                TooltipText = "Zone banner is establishing (30m). Reinforce it with alliance marches to defend it!",
            };

            var markerStyle = new StyleBoxFlat
            {
                BgColor = new Color(0.1f, 0.22f, 0.34f, 0.94f),
                CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10,
                CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10,
                BorderWidthLeft = 1, BorderWidthRight = 1,
                BorderWidthTop = 1, BorderWidthBottom = 1,
                BorderColor = new Color(0.38f, 0.78f, 1f, 0.95f),
                ContentMarginLeft = 6, ContentMarginRight = 6, ContentMarginTop = 1, ContentMarginBottom = 1,
            };
            _pulseMarker.AddThemeStyleboxOverride("panel", markerStyle);

            _countdownLabel = new Label
            {
                Text = FormatBannerEstablishCountdown(data.BannerEstablishEndUtc),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _countdownLabel.AddThemeFontSizeOverride("font_size", 10);
            _countdownLabel.AddThemeColorOverride("font_color", new Color(0.65f, 0.92f, 1f, 1f));
            _pulseMarker.AddChild(_countdownLabel);
            AddChild(_pulseMarker);
        }

        if (_isCampNode)
        {
            // Sits 6 px in from the sprite's top-left corner. The lock overlay uses the top-right
            // corner, so both can show at once.
            var badgeLabel = new PanelContainer
            {
                Name = "CampTypeIconBadge",
                CustomMinimumSize = new Vector2(26, 26),
                Position = new Vector2(((containerW - spriteSize) / 2f) + 6f, 6f),
                MouseFilter = MouseFilterEnum.Pass,
                TooltipText = GetCampTypeTooltip(data),
            };

            var badgeStyle = new StyleBoxFlat
            {
                BgColor = _isVoidspawnRift
                    ? new Color(0.24f, 0.12f, 0.36f, 0.92f)
                    : _isStarfallCrater
                        ? new Color(0.32f, 0.22f, 0.08f, 0.92f)
                        : new Color(0.14f, 0.18f, 0.24f, 0.92f),
                CornerRadiusTopLeft = 13, CornerRadiusTopRight = 13,
                CornerRadiusBottomLeft = 13, CornerRadiusBottomRight = 13,
                BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
                BorderColor = _isVoidspawnRift
                    ? new Color(0.75f, 0.45f, 0.95f, 1f)
                    : _isStarfallCrater
                        ? new Color(1f, 0.8f, 0.3f, 1f)
                        : new Color(0.55f, 0.65f, 0.78f, 1f),
            };
            badgeLabel.AddThemeStyleboxOverride("panel", badgeStyle);

            var icon = new Label
            {
                Text = GetCampTypeIconPlaceholder(campType),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            icon.AddThemeFontSizeOverride("font_size", 13);
            badgeLabel.AddChild(icon);
            AddChild(badgeLabel);
        }

        if (_isStarfallCrater)
        {
            // Created for every event camp, even one without an expiry time. Its label then keeps
            // the fallback text from FormatCraterCountdown.
            _pulseMarker = new PanelContainer
            {
                Name = "EventCraterMarker",
                CustomMinimumSize = new Vector2(128, 22),
                Position = new Vector2((containerW - 128) / 2f, -18),
                MouseFilter = MouseFilterEnum.Pass,
                TooltipText = "Limited-time Starfall Crater event camp. Clear it before the timer expires!",
            };

            var markerStyle = new StyleBoxFlat
            {
                BgColor = new Color(0.28f, 0.18f, 0.06f, 0.94f),
                CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10,
                CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10,
                BorderWidthLeft = 1, BorderWidthRight = 1,
                BorderWidthTop = 1, BorderWidthBottom = 1,
                BorderColor = new Color(1f, 0.78f, 0.28f, 0.95f),
                ContentMarginLeft = 6, ContentMarginRight = 6, ContentMarginTop = 1, ContentMarginBottom = 1,
            };
            _pulseMarker.AddThemeStyleboxOverride("panel", markerStyle);

            _countdownLabel = new Label
            {
                Text = FormatCraterCountdown(data.CampExpiresUtc),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _countdownLabel.AddThemeFontSizeOverride("font_size", 10);
            _countdownLabel.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.45f, 1f));
            _pulseMarker.AddChild(_countdownLabel);
            AddChild(_pulseMarker);
        }

        // 3. World ownership / context markers.
        // Show lore-friendly lock reasons for advanced camps instead of generic padlocks.
        if (_isCampNode && data.IsLocked == true && !string.IsNullOrEmpty(data.LockReason))
        {
            // The overlay needs a camp, an explicit true lock and a non-empty reason. A locked
            // camp with no reason gets no overlay, but its subtitle still says Locked.
            var lockReason = data.LockReason;
            var lockOverlay = new PanelContainer
            {
                Name = "LockOverlay",
                CustomMinimumSize = new Vector2(28, 28),
                Position = new Vector2((containerW + spriteSize) / 2f - 34, 6),
                MouseFilter = MouseFilterEnum.Pass,
                TooltipText = lockReason,
            };

            var lockStyle = new StyleBoxFlat
            {
                BgColor = new Color(0.18f, 0.08f, 0.08f, 0.94f),
                CornerRadiusTopLeft = 14, CornerRadiusTopRight = 14,
                CornerRadiusBottomLeft = 14, CornerRadiusBottomRight = 14,
                BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
                BorderColor = new Color(0.95f, 0.4f, 0.4f, 0.95f),
            };
            lockOverlay.AddThemeStyleboxOverride("panel", lockStyle);

            var lockLabel = new Label
            {
                Text = "🔒",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            lockLabel.AddThemeFontSizeOverride("font_size", 13);
            lockOverlay.AddChild(lockLabel);
            AddChild(lockOverlay);
        }

        // 4. Nameplate
        _nameplate        = new PanelContainer();
        _nameplate.Name       = "Nameplate";
        _nameplate.CustomMinimumSize = new Vector2(plateWidth, plateHeight);
        // Centered in the control and starting 14 above the sprite's bottom edge, so the plate
        // overlaps the icon.
        _nameplate.Position  = new Vector2((containerW - plateWidth) / 2f, spriteSize - 14);
        _nameplate.MouseFilter = MouseFilterEnum.Ignore;

        // The style depends on the viewer relation and the colorblind setting at build time.
        // RefreshRelationVisuals looks it up again when settings change.
        var relStyle = RelationColors.GetStyle(data.ViewerRelation, GameSettings.ColorblindPalette);
        // Alliance relation recolors only world-ownership markers. Personal
        // cities keep their border, and banners keep their own alert state.
        bool showRelationState = isAllianceTerritory && hasAllianceIdentity;
        // The order matters. The alliance relation color beats own-city gold, which beats the
        // per-type colors. Rift and crater colors apply only to nodes that match none of the
        // earlier cases.
        var borderColor   = showRelationState
            ? Color.FromHtml(relStyle.PrimaryHex)
            : isMyCity ? new Color(1f, 0.85f, 0.25f, 1f)
            : data.NodeType == WorldNodeType.PlayerCity ? new Color(0.4f, 0.65f, 0.88f, 0.9f)
            : data.NodeType == WorldNodeType.DarkCitadel ? new Color(0.85f, 0.25f, 0.95f, 0.95f)
            : data.NodeType == WorldNodeType.ResourceNode ? new Color(0.25f, 0.82f, 0.4f, 0.9f)
            : _isVoidspawnRift ? new Color(0.72f, 0.42f, 0.98f, 0.95f)
            : _isStarfallCrater ? new Color(1f, 0.78f, 0.3f, 0.95f)
            : new Color(0.85f, 0.35f, 0.35f, 0.9f);

        _plateStyle = new StyleBoxFlat
        {
            BgColor = isMyCity
                ? new Color(0.08f, 0.14f, 0.24f, 0.94f)
                : _isVoidspawnRift ? new Color(0.16f, 0.1f, 0.24f, 0.93f)
                : new Color(0.1f, 0.13f, 0.17f, 0.92f),
            CornerRadiusTopLeft = 16,
            CornerRadiusTopRight = 16,
            CornerRadiusBottomLeft = 16,
            CornerRadiusBottomRight = 16,
            BorderWidthLeft = isMyCity || showRelationState ? 2 : 1,
            BorderWidthRight = isMyCity || showRelationState ? 2 : 1,
            BorderWidthTop = isMyCity || showRelationState ? 2 : 1,
            BorderWidthBottom = isMyCity || showRelationState ? 2 : 1,
            BorderColor = borderColor,
            ContentMarginLeft = 4,
            ContentMarginRight = 8,
            ContentMarginTop = 2,
            ContentMarginBottom = 2,
        };
        _nameplate.AddThemeStyleboxOverride("panel", _plateStyle);

        var hbox = new HBoxContainer();
        hbox.Alignment = BoxContainer.AlignmentMode.Center;
        hbox.AddThemeConstantOverride("separation", 6);
        _nameplate.AddChild(hbox);

        // Level Circle (26×26)
        var levelCircle = new PanelContainer
        {
            CustomMinimumSize = new Vector2(26, 26),
        };
        var circleStyle = new StyleBoxFlat();
        // Here the own-city gold comes before the relation color, and the relation color is
        // darkened by 25% so the white level digits stay readable on it.
        var baseColor = isMyCity ? new Color(0.85f, 0.65f, 0.15f, 1f)
            : showRelationState ? Color.FromHtml(relStyle.PrimaryHex).Darkened(0.25f)
            : isCity ? new Color(0.2f, 0.55f, 0.3f, 1f)
            : _isVoidspawnRift ? new Color(0.45f, 0.24f, 0.68f, 1f)
            : new Color(0.3f, 0.35f, 0.42f, 1f);
        circleStyle.BgColor        = baseColor;
        circleStyle.CornerRadiusTopLeft     = 13;
        circleStyle.CornerRadiusTopRight    = 13;
        circleStyle.CornerRadiusBottomLeft  = 13;
        circleStyle.CornerRadiusBottomRight = 13;
        levelCircle.AddThemeStyleboxOverride("panel", circleStyle);

        // Level Label inside circle
        int displayLevel = data.CampLevel ?? Math.Max(1, data.Level);
        _levelLabel = new Label
        {
            Text = $"{displayLevel}",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _levelLabel.AddThemeFontSizeOverride("font_size", 11);
        _levelLabel.AddThemeColorOverride("font_color", Colors.White);
        levelCircle.AddChild(_levelLabel);

        hbox.AddChild(levelCircle);

        // Text container
        var textVbox = new VBoxContainer();
        // The negative separation pulls the subtitle 2 px up under the title.
        textVbox.AddThemeConstantOverride("separation", -2);
        string titleText = GetFormattedNodeTitle(data, relStyle, showRelationState);
        _nameLabel        = new Label 
        {
            Text = titleText,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _nameLabel.AddThemeFontSizeOverride("font_size", 11);
        // Uses the relation name color when shown. Own-city gold applies only when no relation
        // style is used, and rifts get a pale violet.
        var nameColor = showRelationState ? Color.FromHtml(relStyle.NameLabelHex)
            : isMyCity ? new Color(1f, 0.9f, 0.45f, 1f)
            : _isVoidspawnRift ? new Color(0.92f, 0.82f, 1f, 1f)
            : Colors.White;
        _nameLabel.AddThemeColorOverride("font_color", nameColor);
        textVbox.AddChild(_nameLabel);

        string subText = GetNodeSubtitle(data);
        _subtitleLabel    = new Label 
        {
            Text = subText,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _subtitleLabel.AddThemeFontSizeOverride("font_size", 9);
        _subtitleLabel.AddThemeColorOverride("font_color", _isVoidspawnRift ? new Color(0.85f, 0.72f, 0.98f, 0.9f) : new Color(0.75f, 0.85f, 0.95f, 0.85f));
        textVbox.AddChild(_subtitleLabel);

        hbox.AddChild(textVbox);

        AddChild(_nameplate);

        // 5. Invisible hit area for mouse clicks
        string hitTooltip = GetHitAreaTooltip(data);
        // Added last, so it sits above every sibling in both draw and input order and covers the
        // whole control. The other children either ignore the mouse or pass it on.
        _hitArea          = new Button();
        _hitArea.Name         = "HitArea";
        _hitArea.CustomMinimumSize = new Vector2(containerW, containerH);
        _hitArea.Size              = new Vector2(containerW, containerH);
        _hitArea.Flat              = true;
        _hitArea.MouseDefaultCursorShape = CursorShape.PointingHand;
        _hitArea.TooltipText       = hitTooltip;

        var noStyle = new StyleBoxEmpty();
        // Empty styleboxes for all four states keep the button invisible even while it is focused
        // or pressed.
        _hitArea.AddThemeStyleboxOverride("normal", noStyle);
        _hitArea.AddThemeStyleboxOverride("hover", noStyle);
        _hitArea.AddThemeStyleboxOverride("pressed", noStyle);
        _hitArea.AddThemeStyleboxOverride("focus", noStyle);

        // Hover highlighting
        _hitArea.MouseEntered += () => 
        {
            if (_sprite != null)
            {
                // Brightens the sprite by 20% over its resting tint. A white sprite goes to 1.2 on
                // each channel, and the rift tint 0.86, 0.72, 1 becomes about 1.03, 0.86, 1.2.
                _sprite.Modulate = _baseSpriteModulate * new Color(1.2f, 1.2f, 1.2f, 1f); // Glow up
            }
        };
        _hitArea.MouseExited += () => 
        {
            if (_sprite != null) 
            {
                _sprite.Modulate = _baseSpriteModulate; // Restore
            }
        };

        _hitArea.Pressed += () =>
        {
            // data is captured from this Setup call. A later Setup frees this button and builds a
            // new one with its own handler.
            EmitSignal(SignalName.NodeSelected, data.Id);
        };

        AddChild(_hitArea);
    }

    /// Refreshes alliance flag and nameplate colors when the colorblind palette changes.
    public void RefreshRelationVisuals()
    {
        // Settings can change before Setup or while the button is out of the tree. Both cases
        // return without doing anything.
        if (NodeData == null || !IsInsideTree()) return;

        var data = NodeData;
        bool isCity = data.NodeType == WorldNodeType.PlayerCity;
        // The same territory and identity test as Setup's, so a flag Setup showed stays shown.
        bool isAllianceTerritory = isCity || data.NodeType == WorldNodeType.DarkCitadel || data.NodeType == WorldNodeType.AllianceBanner || data.IsCapital;
        bool hasAllianceIdentity = (data.AllianceId.HasValue && data.AllianceId.Value > 0)
            || (data.OccupyingAllianceId.HasValue && data.OccupyingAllianceId.Value > 0);
        bool showRelationState = isAllianceTerritory && hasAllianceIdentity;
        var relStyle = RelationColors.GetStyle(data.ViewerRelation, GameSettings.ColorblindPalette);

        // An existing flag is reconfigured with the new palette. If the test now fails, for
        // example because NodeData fields were changed in place, the flag is hidden, not removed.
        if (_flagView != null)
        {
            if (isAllianceTerritory && hasAllianceIdentity)
            {
                _flagView.Configure(data.ViewerRelation, data.EmblemHash, data.OccupyingAllianceEmblemJson, data.OccupyingAllianceTag, data.SeasonCrown);
            }
            else
            {
                _flagView.Visible = false;
            }
        }
        else if (isAllianceTerritory && hasAllianceIdentity)
        {
            // A flag is created here only when Setup made none but the test now passes. It uses
            // the small 36 by 26 flag with an offset based on the control's current width.
            float spriteSize = isCity ? 190 : (data.NodeType == WorldNodeType.DarkCitadel ? 180 : 120);
            _flagView = new FlagView(new Vector2(36, 26))
            {
                Name = "AllianceFlag",
                Position = new Vector2((Size.X + spriteSize) / 2f - 34, 6),
            };
            _flagView.Configure(data.ViewerRelation, data.EmblemHash, data.OccupyingAllianceEmblemJson, data.OccupyingAllianceTag, data.SeasonCrown);
            AddChild(_flagView);
            // The new flag was appended after the hit area, so the hit area is moved back to the
            // last child to stay on top for clicks.
            if (_hitArea != null) MoveChild(_hitArea, GetChildCount() - 1);
        }

        // Only relation-colored plates are recolored here. For own nodes, unless effects are
        // reduced, _Process rewrites this border every frame.
        if (_plateStyle != null && isAllianceTerritory && hasAllianceIdentity)
        {
            _plateStyle.BorderColor = Color.FromHtml(relStyle.PrimaryHex);
        }

        if (_nameLabel != null)
        {
            // The title is rebuilt because the relation pip symbol comes from the palette style.
            // When no relation is shown, the existing color override is left as it is.
            _nameLabel.Text = GetFormattedNodeTitle(data, relStyle, showRelationState);
            if (showRelationState)
            {
                _nameLabel.AddThemeColorOverride("font_color", Color.FromHtml(relStyle.NameLabelHex));
            }
        }
    }

    public void UpdateZoomLod(float zoomFactor)
    {
        // Passes the map zoom to the flag only; a button without a flag ignores it.
        _flagView?.SetLodFromZoom(zoomFactor);
    }

    /// <summary>
    /// Capital example: tag "ABC", occupier name "North" and level 0 give "[ABC] North Capital - Lv
    /// 1". Without an occupier name the node name is used, and then "Alliance".
    /// </summary>
    private static string GetFormattedNodeTitle(WorldNodeDto data, RelationColorStyle relStyle, bool showRelationPip)
    {
        if (data.IsCapital)
        {
            string tag = !string.IsNullOrWhiteSpace(data.OccupyingAllianceTag)
                ? $"[{data.OccupyingAllianceTag}] "
                : "";
            string name = !string.IsNullOrWhiteSpace(data.OccupyingAllianceName)
                ? data.OccupyingAllianceName
                : (!string.IsNullOrWhiteSpace(data.Name) ? data.Name : "Alliance");
            int level = Math.Max(1, data.Level);
            return $"{tag}{name} Capital - Lv {level}";
        }

        string cleanName = GetNodeDisplayName(data);
        if (!showRelationPip)
        {
            return cleanName;
        }

        // For nodes showing their relation, a pip and a bracketed tag are put in front of the
        // name. With an empty pip symbol, for example, the result is "[ABC] Old Keep".
        string relPip = !string.IsNullOrEmpty(relStyle.PipSymbol) ? relStyle.PipSymbol + " " : "";
        string allianceTag = !string.IsNullOrWhiteSpace(data.OccupyingAllianceTag)
            ? $"[{data.OccupyingAllianceTag}] "
            : "";
        // Removes the crown prefix that GetNodeDisplayName adds for the special city. The crown is
        // a surrogate pair of two UTF-16 chars, and with the space that makes three, hence
        // Substring(3).
        if (cleanName.StartsWith("\U0001F451 "))
            cleanName = cleanName.Substring(3);
        return $"{relPip}{allianceTag}{cleanName}";
    }

    /// <summary>
    /// Pulses the event and establishing-banner markers, refreshes their countdowns,
    /// and pulses the nameplate border of own nodes unless effects are reduced.
    /// </summary>
    public override void _Process(double delta)
    {
        // Hidden buttons skip all work, and _pulseTimer does not advance for them.
        if (!IsVisibleInTree() || NodeData == null) return;

        bool isEstablishingPost = NodeData.NodeType == WorldNodeType.AllianceBanner
            && NodeData.BannerState == (int)BannerState.Establishing;
        bool pulseOwnBorder = NodeData.ViewerRelation == ViewerRelation.Own
            && !GameSettings.ReduceEffects;
        // Returns before touching the timer when nothing on this node animates, so most nodes cost
        // only these checks each frame.
        if (!_isStarfallCrater && !isEstablishingPost && !pulseOwnBorder) return;

        _pulseTimer += (float)delta;

        if (_pulseMarker != null && (_isStarfallCrater || isEstablishingPost))
        {
            // The sine at 4 rad/s repeats about every 1.57 s. pulse swings from 0.64 to 1.0, so
            // green dips to 0.64 while blue only drops to 0.91, shifting the marker toward
            // magenta.
            float pulse = 0.82f + 0.18f * Mathf.Sin(_pulseTimer * 4.0f);
            _pulseMarker.Modulate = new Color(1f, pulse, 0.75f + 0.25f * pulse, 1f);
        }

        if (pulseOwnBorder && _plateStyle != null)
        {
            // The base color is looked up every frame, so a palette change shows here even without
            // RefreshRelationVisuals.
            var baseBorder = Color.FromHtml(RelationColors.GetStyle(NodeData.ViewerRelation, GameSettings.ColorblindPalette).PrimaryHex);
            // threatPulse goes from 0 to 1 and back about every 1.14 s. The border moves at most
            // 55% of the way toward pale pink.
            float threatPulse = 0.5f + 0.5f * Mathf.Sin(_pulseTimer * 5.5f);
            _plateStyle.BorderColor = baseBorder.Lerp(new Color(1f, 0.85f, 0.8f, 1f), threatPulse * 0.55f);
        }

        // Crater text wins when both cases apply. A crater without an expiry keeps the fallback
        // label it got in Setup.
        if (_countdownLabel != null && _isStarfallCrater && NodeData?.CampExpiresUtc != null)
        {
            _countdownLabel.Text = FormatCraterCountdown(NodeData.CampExpiresUtc);
        }
        else if (_countdownLabel != null && isEstablishingPost && NodeData?.BannerEstablishEndUtc != null)
        {
            _countdownLabel.Text = FormatBannerEstablishCountdown(NodeData.BannerEstablishEndUtc);
        }
    }

    /// <summary>
    /// Example: 1 h 5 min left gives "☄️ 1h 05m", and 4 min 7 s gives "☄️ 04m 07s". TotalHours is
    /// truncated, so 26 h shows "26h". The time is compared with UtcNow, so expiresUtc has to be in
    /// UTC.
    /// </summary>
    private static string FormatCraterCountdown(DateTime? expiresUtc)
    {
        if (expiresUtc == null)
            return "☄️ Event Crater";

        var remaining = expiresUtc.Value - DateTime.UtcNow;
        // Any zero or negative remaining time shows the despawn text.
        if (remaining.TotalSeconds <= 0)
            return "☄️ Despawning...";

        if (remaining.TotalHours >= 1)
            return $"☄️ {(int)remaining.TotalHours}h {remaining.Minutes:D2}m";

        return $"☄️ {remaining.Minutes:D2}m {remaining.Seconds:D2}s";
    }

    /// <summary>
    /// Uses TotalMinutes, so times over an hour still read in minutes; 75 min 3 s gives "⏳ Est: 75m
    /// 03s". Zero or past end times show the claiming text.
    /// </summary>
    private static string FormatBannerEstablishCountdown(DateTime? establishEndUtc)
    {
        if (establishEndUtc == null)
            return "⏳ Establishing...";

        var remaining = establishEndUtc.Value - DateTime.UtcNow;
        if (remaining.TotalSeconds <= 0)
            return "🚩 Claiming Zone...";

        return $"⏳ Est: {(int)remaining.TotalMinutes:D2}m {remaining.Seconds:D2}s";
    }

    /// <summary>
    /// ToLowerInvariant makes the id match ignore case, like the OrdinalIgnoreCase checks
    /// elsewhere; null becomes the empty string and gets the default glyph.
    /// </summary>
    private static string GetCampTypeIconPlaceholder(string campTypeId)
    {
        return (campTypeId ?? "").ToLowerInvariant() switch
        {
            "wildland_lair" => "🐺",
            "brigand_hold" => "🗡️",
            "relic_vault" => "🏛️",
            "voidspawn_rift" => "🌀",
            "corruption_heart" => "💜",
            "starfall_crater" => "☄️",
            _ => "⚔️",
        };
    }

    /// <summary>
    /// Corruption hearts get their own cleansing text. Every other camp gets the generic inspect
    /// prompt, and both start with the display name and the level band.
    /// </summary>
    private static string GetCampTypeTooltip(WorldNodeDto data)
    {
        var displayName = GetNodeDisplayName(data);
        string bandText = GetCampLevelBandText(data);

        if (string.Equals(data.CampTypeId, "corruption_heart", StringComparison.OrdinalIgnoreCase))
        {
            return $"💔 {displayName} ({bandText}): Dark Realm anchor. Destroy all Corruption Hearts in this zone to cleanse corruption, restore banner benefits, and allow founding an Alliance Capital.";
        }

        return $"{displayName} ({bandText}): Click to inspect enemies, rewards, and launch an expedition.";
    }

    private static string GetHitAreaTooltip(WorldNodeDto data)
    {
        // Checks run in order: banner, capital, non-camp node, then camp. A node that is both a
        // banner and a capital gets the banner text.
        if (data.NodeType == WorldNodeType.AllianceBanner)
        {
            // Zone banner summary. WorldNodeDto carries the
            // banner's zone name, occupying alliance tag, garrison count and
            // max at map-load time, so the tooltip needs no extra fetch.
            string zoneLabel = !string.IsNullOrEmpty(data.ZoneName) ? data.ZoneName : data.Name;
            // The zone tier falls back to the clamped level. Missing garrison values default to 0
            // of 5 marches and HP to 100 of 100, and the subtitle uses the same garrison defaults.
            int bannerZoneTier = data.ZoneTier ?? Math.Max(1, data.Level);
            string ownerTagText = !string.IsNullOrEmpty(data.OccupyingAllianceTag)
                ? $"[{data.OccupyingAllianceTag}]"
                : "Alliance";
            int garrison = data.BannerGarrisonMarches ?? 0;
            int maxMarches = data.BannerMaxMarches ?? 5;
            int bannerHp = data.BannerHp ?? 100;
            int bannerMaxHp = data.BannerMaxHp ?? 100;
            string stateText = data.BannerState == (int)BannerState.Establishing
                ? "⏳ Establishing (30m)"
                : "🚩 Active Zone Banner";
            return $"🚩 {ownerTagText} Zone Banner — {zoneLabel} (Tier {bannerZoneTier})\n{stateText} · HP {bannerHp}/{bannerMaxHp} · Garrison: {garrison}/{maxMarches} Marches\nClick to Reinforce with alliance troops or inspect zone benefits.";
        }

        if (data.IsCapital)
        {
            CapitalVisualTier capTier = CapitalRules.ResolveVisualTier(Math.Max(1, data.Level));
            string tierText = CapitalRules.GetVisualTierDisplayName(capTier);
            // The shield outranks unrest. The end times are formatted as HH:mm and labeled UTC.
            string shieldText = data.IsShielded
                ? $"🛡️ Emergency Peace Shield active (until {data.ShieldEndsUtc:HH:mm} UTC)"
                : data.IsUnderUnrest
                    ? $"🔥 Under Unrest (-50% Capital production until {data.UnrestEndsUtc:HH:mm} UTC)"
                    : "✅ Secure (Full production)";
            return $"🏰 {GetNodeDisplayName(data)} — Lv.{Math.Max(1, data.Level)} {tierText} Capital\n{shieldText}\nClick to open 3D Capital View (own alliance) or inspect / launch siege.";
        }

        // Uses the same camp test as Setup's _isCampNode; it is repeated because this helper is
        // static and cannot read the field.
        bool isCamp = !string.IsNullOrEmpty(data.CampTypeId) || data.NodeType == WorldNodeType.MonsterCamp || data.NodeType == WorldNodeType.GnomeCamp;
        if (!isCamp)
        {
            return $"{GetNodeDisplayName(data)} (Lv. {Math.Max(1, data.Level)})";
        }

        var clean = GetNodeDisplayName(data);
        int level = data.CampLevel ?? Math.Max(1, data.Level);
        var bandText = GetCampLevelBandText(data);
        var campDef = !string.IsNullOrEmpty(data.CampTypeId) ? CampDefinitionLoader.GetCamp(data.CampTypeId) : null;
        // Enemy power comes from StaminaRules when the camp definition is found. Otherwise it
        // falls back to RecommendedPower with a null definition, which is exactly what recPower
        // computes then, so both figures match.
        long enemyPower = campDef != null ? (long)Math.Round(StaminaRules.GetEnemyPower(campDef, level)) : (long)Math.Round(CampRules.RecommendedPower(null, level));
        long recPower = (long)Math.Round(CampRules.RecommendedPower(campDef, level));
        // N0 groups thousands using the current culture's separators.
        string powerSuffix = $"⚔️ Enemy Power: {enemyPower:N0} · 🛡️ Recommended Power: {recPower:N0}";

        // Hearts are checked before the lock, so a locked heart still gets the heart text.
        if (string.Equals(data.CampTypeId, "corruption_heart", StringComparison.OrdinalIgnoreCase))
        {
            return $"💜 {clean} (Lv. {level})\n{powerSuffix}\nDestroy all Corruption Hearts in the zone to cleanse Dark Realm corruption!";
        }

        if (data.IsLocked == true && !string.IsNullOrEmpty(data.LockReason))
        {
            return $"🔒 {clean} (Lv. {level} · {bandText})\n{powerSuffix}\n{data.LockReason}";
        }

        return $"{clean} (Lv. {level} · {bandText})\n{powerSuffix}\nClick to preview camp forces, rewards, and attack at any level.";
    }

    /// <summary>
    /// It is public and static, so it needs no button instance. The definition's LevelMin and
    /// LevelMax come first; otherwise a tier comes from CampTier, or from CampRules.Tier applied to
    /// the camp level or node level.
    /// </summary>
    public static string GetCampLevelBandText(WorldNodeDto data)
    {
        if (!string.IsNullOrEmpty(data.CampTypeId))
        {
            var def = CampDefinitionLoader.GetCamp(data.CampTypeId);
            if (def != null)
            {
                return $"Lv. {def.LevelMin}-{def.LevelMax}";
            }
        }

        // The level is passed here without the clamp to 1 used elsewhere. Tier 0 or any tier above
        // 3 lands in "Lv. 31+".
        var tier = data.CampTier ?? CampRules.Tier(data.CampLevel ?? data.Level);
        return tier switch
        {
            1 => "Lv. 1-10",
            2 => "Lv. 11-20",
            3 => "Lv. 21-30",
            _ => "Lv. 31+",
        };
    }

    /// <summary>
    /// Checks run in order: player cities use their name, with the special Id getting the crown
    /// label, then the DTO's camp display name, then the definition's name, and last the node name,
    /// which can be null or empty.
    /// </summary>
    private static string GetNodeDisplayName(WorldNodeDto data)
    {
        if (data.NodeType == WorldNodeType.PlayerCity)
        {
            if (data.Id == 99999)
                return "👑 Capital Realm";

            return !string.IsNullOrEmpty(data.Name) ? data.Name : "City Realm";
        }

        if (!string.IsNullOrEmpty(data.CampDisplayName))
        {
            return data.CampDisplayName;
        }

        if (!string.IsNullOrEmpty(data.CampTypeId))
        {
            var def = CampDefinitionLoader.GetCamp(data.CampTypeId);
            if (def != null && !string.IsNullOrEmpty(def.DisplayName))
            {
                return def.DisplayName;
            }
        }

        return data.Name;
    }

    private static string GetNodeSubtitle(WorldNodeDto data)
    {
        if (data.IsCapital)
        {
            CapitalVisualTier tier = CapitalRules.ResolveVisualTier(Math.Max(1, data.Level));
            string tierName = CapitalRules.GetVisualTierDisplayName(tier);
            // The shield again outranks unrest, and a capital with neither gets no suffix.
            string shieldMsg = data.IsShielded ? " · 🛡️ Shielded" : (data.IsUnderUnrest ? " · 🔥 Unrest" : "");
            return $"🏰 {tierName} Capital{shieldMsg}";
        }

        if (data.NodeType == WorldNodeType.AllianceBanner)
        {
            int garrison = data.BannerGarrisonMarches ?? 0;
            int maxMarches = data.BannerMaxMarches ?? 5;
            // Establishing banners show the garrison only. Active ones add UnitCount with
            // thousands separators.
            if (data.BannerState == (int)BannerState.Establishing)
                return $"⏳ Est · {garrison}/{maxMarches} Marches";

            return $"🛡️ {garrison}/{maxMarches} Marches · {data.UnitCount:N0}";
        }

        if (data.NodeType == WorldNodeType.PlayerCity)
        {
            if (data.Id == 99999)
                return "My City";

            // A null owner becomes "Lord " with nothing after it. Names that already start with
            // "Lord " in any case are left as they are.
            string ownerText = data.OwnerName ?? "";
            if (!ownerText.StartsWith("Lord ", StringComparison.OrdinalIgnoreCase))
                ownerText = "Lord " + ownerText;

            return ownerText;
        }

        if (data.NodeType == WorldNodeType.ResourceNode)
        {
            // Example: 2500 shows "2.5k" and 999 shows "999". 1999 rounds to "2.0k" under F1.
            string valText = data.CurrentResources >= 1000 ? $"{(data.CurrentResources / 1000.0):F1}k" : $"{data.CurrentResources:N0}";
            return $"{data.ResourceType}: {valText}";
        }

        // Hearts are tested before the general camp branch, so they never show the band text.
        if (string.Equals(data.CampTypeId, "corruption_heart", StringComparison.OrdinalIgnoreCase))
        {
            if (data.CampState == Kingdom.Shared.Camps.CampState.Engaged)
                return "💔 Engaged · Cleanse Target";
            return "💔 Corruption Heart (Cleanse Target)";
        }

        if (!string.IsNullOrEmpty(data.CampTypeId) || data.NodeType == WorldNodeType.MonsterCamp || data.NodeType == WorldNodeType.GnomeCamp)
        {
            string bandText = GetCampLevelBandText(data);
            // The lock outranks the engaged state, and IsLocked has to be exactly true.
            if (data.IsLocked == true)
                return $"🔒 {bandText} · Locked";
            if (data.CampState == Kingdom.Shared.Camps.CampState.Engaged)
                return $"⚔️ {bandText} · Engaged";
            return $"{bandText} · PvE Camp";
        }

        // Any remaining type gets the generic label.
        if (data.NodeType == WorldNodeType.DarkCitadel) return "Dark Citadel";
        return "World Node";
    }

    private static string GetTexturePathForNode(WorldNodeDto data)
    {
        // Types without their own arm, including AllianceBanner, use the monster-camp image.
        // Resource nodes with an unknown resource type use the generic resource image.
        return data.NodeType switch
        {
            WorldNodeType.PlayerCity => "res://assets/world/node_player_city.png",
            WorldNodeType.DarkCitadel => "res://assets/world/node_dark_citadel.png",
            WorldNodeType.MonsterCamp => "res://assets/world/node_monster_camp.png",
            WorldNodeType.GnomeCamp => "res://assets/world/node_gnome_camp.png",
            WorldNodeType.ResourceNode => data.ResourceType switch
            {
                ResourceType.Food => "res://assets/resources/resource_food.png",
                ResourceType.Wood => "res://assets/resources/resource_wood.png",
                ResourceType.Stone => "res://assets/resources/resource_stone.png",
                ResourceType.Iron => "res://assets/resources/resource_iron.png",
                ResourceType.Diamonds => "res://assets/resources/resource_diamonds.png",
                _ => "res://assets/world/node_resource.png"
            },
            _ => "res://assets/world/node_monster_camp.png"
        };
    }

    private static Texture2D LoadTextureSafely(string resPath)
    {
        // Passes the path to the content resolver with the Icon usage. Setup handles a null result
        // by leaving the sprite without a texture.
        return Kingdom.Client.Content.ArtTextureResolver.Load(
            resPath,
            Kingdom.Client.Content.ArtUsage.Icon);
    }

    /// <summary>
    /// Adjusts dynamic resource amounts without full node rebuild to prevent layout glitches.
    /// </summary>
    public void UpdateReserves(double currentResources)
    {
        // Only the subtitle is recomputed; the other controls and their layout stay as they are.
        // The value is written into the same DTO object passed to Setup, so anything else holding
        // that object sees the change too.
        if (NodeData == null) return;
        NodeData.CurrentResources = currentResources;
        if (_subtitleLabel != null)
        {
            _subtitleLabel.Text = GetNodeSubtitle(NodeData);
        }
    }
}
