/*
 * Draws the world map overlay as a Node2D: territory fills and borders, corruption effects, zone
 * banners, province ribbons, camp markers, alliance banner zones, allied city rings, dark
 * incursion routes, a hover tooltip, the player's capital marker and an outer frame. Callers push
 * data in through SetWorldNodes, SetWorldZones, SetIncursionMarches, ApplyZoneUpdate and
 * ApplyRelationUpdate. These fill the instance lists and dictionaries and queue a redraw. _Process
 * decides each frame whether animation, a hover change or a zoom change needs another redraw, and
 * _Draw paints its layers in a fixed order, later layers over earlier ones. When resolving who
 * owns a zone, the zone DTO wins and the banner node only fills what the zone lacks. Province
 * label positions are computed once and kept in a static cache shared by every instance.
 */
using System;
using System.Collections.Generic;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Territory;
using Kingdom.Client.UI;

[Tool]
public partial class WorldMapRenderer : Node2D
{
    /// <summary>
    /// Map extents in world units; each center value is half the matching size (48000 / 2 = 24000,
    /// 27000 / 2 = 13500). The Dark Citadel labels, the tooltip clamp and the outer frame use them.
    /// </summary>
    public const float MapCenterX = 24000f;
    public const float MapCenterY = 13500f;
    public const float MapWidth = 48000f;
    public const float MapHeight = 27000f;
    public const float MapSize = 48000f; // Square bounding side for camera framing
    
    /// <summary>
    /// Static, so all renderer instances share one list; only GetProvinceLabels assigns it, and
    /// nothing here resets it, so it keeps the territory layout seen on the first call.
    /// </summary>
    private static List<(string Label, Vector2 Pos, Color Color)>? _cachedProvinceBanners;

    /// <summary>
    /// Builds the ribbon list on first use: the manual Forbidden Zone entry first, then one entry
    /// per province placed at the mean of its territories' centers. For example, a province with
    /// territory centers (100,200) and (300,400) gets its banner at (200,300).
    /// </summary>
    private static List<(string Label, Vector2 Pos, Color Color)> GetProvinceLabels()
    {
        // Every later call returns the same cached list instance without touching
        // WorldMapGenerator again.
        if (_cachedProvinceBanners != null) return _cachedProvinceBanners;

        _cachedProvinceBanners = new List<(string Label, Vector2 Pos, Color Color)>();
        
        // Add Forbidden Zone banner manually at the top (Y = 11350)
        _cachedProvinceBanners.Add(("☠️ FORBIDDEN ZONE ☠️", new Vector2(MapCenterX, 11350f), new Color(0.95f, 0.45f, 1.0f, 1.0f)));

        // Running sums of center coordinates and a territory count, keyed by province name, used
        // to average the positions below.
        var groups = new Dictionary<string, (float SumX, float SumY, int Count)>();

        foreach (var t in WorldMapGenerator.Territories)
        {
            // Dark Realm territories, the Forbidden Zone province and unnamed territories are left
            // out; the Forbidden Zone already has its manually placed banner above.
            if (t.IsDarkRealm || t.ProvinceName == "Forbidden Zone" || string.IsNullOrEmpty(t.ProvinceName)) continue;

            // The dictionary value is a value tuple, so each update reads it, builds a new tuple
            // and writes it back, rather than editing it in place.
            if (!groups.ContainsKey(t.ProvinceName))
            {
                groups[t.ProvinceName] = (0f, 0f, 0);
            }
            var current = groups[t.ProvinceName];
            groups[t.ProvinceName] = (current.SumX + t.CenterX, current.SumY + t.CenterY, current.Count + 1);
        }

        foreach (var kv in groups)
        {
            // An entry is created only when a territory is added to it, so every count here is at
            // least one and the division below never divides by zero.
            if (kv.Value.Count > 0)
            {
                var pos = new Vector2(kv.Value.SumX / kv.Value.Count, kv.Value.SumY / kv.Value.Count);
                // Colors are chosen by exact province name; any province not listed gets the pale
                // green default.
                var color = kv.Key switch
                {
                    "Frozen Realm" => new Color(0.70f, 0.92f, 1.00f, 1f),
                    "Fornax" => new Color(1.00f, 0.75f, 0.55f, 1f),
                    "Drifta" => new Color(0.90f, 0.88f, 0.95f, 1f),
                    "Ninnursag" => new Color(0.75f, 1.00f, 0.75f, 1f),
                    _ => new Color(0.85f, 0.95f, 0.85f, 1f)
                };
                // Only Frozen Realm gets a decorated label; every other province shows its bare
                // name.
                var label = kv.Key == "Frozen Realm" ? "❄️ Frozen Realm ❄️" : kv.Key;
                _cachedProvinceBanners.Add((label, pos, color));
            }
        }

        return _cachedProvinceBanners;
    }

    /// <summary>
    /// A -1 sentinel that never equals a real zoom, so the first _Process that finds a camera
    /// always queues a redraw.
    /// </summary>
    private float _lastZoom = -1f;
    /// <summary>
    /// Nodes that have a camp type or the event flag. This list feeds the camp overlays, the
    /// corruption heart counts and the animation check in _Process.
    /// </summary>
    private readonly List<WorldNodeDto> _campOverlayNodes = new();
    /// <summary>
    /// Every AllianceBanner node, including those whose zone could not be resolved and so are
    /// missing from _zoneBannerNodesByZoneId.
    /// </summary>
    private readonly List<WorldNodeDto> _territoryBannerNodes = new();
    /// <summary>
    /// Player cities that belong to an alliance with a positive id and whose ViewerRelation is not
    /// None.
    /// </summary>
    private readonly List<WorldNodeDto> _alliedCityNodes = new();
    /// <summary>
    /// Holds only marches flagged as dark incursions or carrying an IncursionId; other marches are
    /// filtered out in SetIncursionMarches.
    /// </summary>
    private readonly List<MarchDto> _incursionMarches = new();
    /// <summary>
    /// Zone state keyed by ZoneId; only positive ids are ever stored.
    /// </summary>
    private readonly Dictionary<int, WorldZoneDto> _worldZones = new();
    /// <summary>
    /// One banner node per zone; when several banners resolve to the same zone, the last one
    /// enumerated wins.
    /// </summary>
    private readonly Dictionary<int, WorldNodeDto> _zoneBannerNodesByZoneId = new();
    /// <summary>
    /// Mouse position in world coordinates, updated only after the cursor moves more than 12 units;
    /// the tooltip panel is anchored to it.
    /// </summary>
    private Vector2 _lastMouseWorldPos = Vector2.Zero;
    /// <summary>
    /// Seconds accumulated while the map is visible; every sine pulse in _Draw uses it as its
    /// phase.
    /// </summary>
    private float _animTime;
    /// <summary>
    /// Territory id under the cursor, or 0 when the cursor is over no territory.
    /// </summary>
    private int _hoveredZoneId;

    /// <summary>
    /// Used only in _Draw, to turn a None relation into Own when the zone owner matches this id.
    /// </summary>
    public int? ViewerAllianceId { get; set; }

    /// <summary>
    /// Settings and emblem changes both trigger a repaint, so palette toggles and newly fetched
    /// emblem textures show without waiting for new data.
    /// </summary>
    public override void _Ready()
    {
        GameSettings.OnSettingsChanged += QueueRedraw;
        EmblemTextureCache.OnEmblemsUpdated += QueueRedraw;
    }

    /// <summary>
    /// Mirrors the subscriptions made in _Ready, so the static events stop calling QueueRedraw on a
    /// node that has left the tree.
    /// </summary>
    public override void _ExitTree()
    {
        GameSettings.OnSettingsChanged -= QueueRedraw;
        EmblemTextureCache.OnEmblemsUpdated -= QueueRedraw;
    }

    /// <summary>
    /// Replaces the whole incursion list. A null argument or null entries simply leave it empty or
    /// shorter.
    /// </summary>
    public void SetIncursionMarches(IEnumerable<MarchDto> marches)
    {
        _incursionMarches.Clear();
        if (marches != null)
        {
            foreach (var march in marches)
            {
                if (march != null && (march.IsDarkIncursion || march.IncursionId.HasValue))
                    _incursionMarches.Add(march);
            }
        }
        // A redraw is queued even when the filtered list ends up empty, so routes removed by the
        // caller disappear.
        QueueRedraw();
    }

    /// <summary>
    /// Full replacement of node-derived state: all four collections are cleared and rebuilt from
    /// the given nodes. A single node can land in both the camp list and the banner list, because
    /// those checks are independent.
    /// </summary>
    public void SetWorldNodes(IEnumerable<WorldNodeDto> nodes)
    {
        _campOverlayNodes.Clear();
        _territoryBannerNodes.Clear();
        _alliedCityNodes.Clear();
        _zoneBannerNodesByZoneId.Clear();

        var hashesToRequest = new List<string>();

        if (nodes != null)
        {
            foreach (var n in nodes)
            {
                // Any node carrying emblem JSON or a hash is registered with the emblem cache,
                // whatever its node type.
                if (!string.IsNullOrWhiteSpace(n.OccupyingAllianceEmblemJson) || !string.IsNullOrWhiteSpace(n.EmblemHash))
                {
                    EmblemTextureCache.RegisterEmblem(n.OccupyingAllianceEmblemJson, n.EmblemHash);
                    // When only a hash is known, the emblem data has to be fetched, so the hash is
                    // queued for one batch request after the loop.
                    if (string.IsNullOrWhiteSpace(n.OccupyingAllianceEmblemJson) && !string.IsNullOrWhiteSpace(n.EmblemHash))
                    {
                        hashesToRequest.Add(n.EmblemHash!);
                    }
                }

                if (!string.IsNullOrEmpty(n.CampTypeId) || n.CampIsEvent == true)
                    _campOverlayNodes.Add(n);

                // Index banner nodes by ZoneId for zone fills
                if (n.NodeType == WorldNodeType.AllianceBanner)
                {
                    _territoryBannerNodes.Add(n);
                    // The zone id comes from the node if present; otherwise it comes from the
                    // territory under the node's world position, and falls back to 0 when neither
                    // is available. A 0 keeps the banner out of the zone index but still in
                    // _territoryBannerNodes.
                    int zoneId = n.ZoneId ?? (WorldMapGenerator.GetTerritoryAt((float)n.WorldX, (float)n.WorldY)?.Id ?? 0);
                    if (zoneId > 0)
                        _zoneBannerNodesByZoneId[zoneId] = n;
                }
                else if (n.NodeType == WorldNodeType.PlayerCity &&
                         n.AllianceId.HasValue && n.AllianceId.Value > 0 &&
                         n.ViewerRelation != ViewerRelation.None)
                {
                    // Cities with ViewerRelation None are excluded, so only cities with a stated
                    // relation get rings in _Draw.
                    _alliedCityNodes.Add(n);
                }
            }
        }

        if (hashesToRequest.Count > 0)
        {
            // The task is discarded, not awaited, so the method returns and queues this redraw
            // before the missing hashes arrive.
            _ = EmblemTextureCache.RequestMissingHashesAsync(hashesToRequest);
        }

        QueueRedraw();
    }

    /// <summary>
    /// Replaces all zone state. Null entries and ids of zero or less are skipped, and with
    /// duplicate ids the later zone wins.
    /// </summary>
    public void SetWorldZones(IEnumerable<WorldZoneDto> zones)
    {
        _worldZones.Clear();
        if (zones != null)
        {
            foreach (var z in zones)
            {
                if (z != null && z.ZoneId > 0)
                {
                    _worldZones[z.ZoneId] = z;
                }
            }
        }
        QueueRedraw();
    }

    /// <summary>
    /// Inserts or wholly replaces one zone entry; no field of the previous entry is merged or kept.
    /// </summary>
    public void ApplyZoneUpdate(WorldZoneDto zoneUpdate)
    {
        if (zoneUpdate == null || zoneUpdate.ZoneId <= 0) return;
        _worldZones[zoneUpdate.ZoneId] = zoneUpdate;
        QueueRedraw();
    }

    /// <summary>
    /// Propagates a changed diplomatic relation with one alliance to every stored record that shows
    /// it: zone entries, banner nodes and allied city nodes.
    /// </summary>
    public void ApplyRelationUpdate(int otherAllianceId, ViewerRelation newRelation)
    {
        if (otherAllianceId <= 0) return;

        // 1. Update ZoneControlBanner zones belonging to this alliance
        var zoneIds = new List<int>(_worldZones.Keys);
        foreach (int id in zoneIds)
        {
            var zone = _worldZones[id];
            if (zone.OwnerAllianceId == otherAllianceId)
            {
                // The with expression stores a modified copy of the zone; the previously stored
                // zone object itself is left unchanged.
                _worldZones[id] = zone with { ViewerRelation = newRelation };
            }
        }

        // 2. Update capital/alliance banner nodes belonging to this alliance
        foreach (var n in _territoryBannerNodes)
        {
            if (n.AllianceId == otherAllianceId)
            {
                // Node DTOs are edited in place. _zoneBannerNodesByZoneId holds these same
                // instances, so its entries see the new relation too, as does any outside holder
                // of the node objects.
                n.ViewerRelation = newRelation;
            }
        }

        // 3. Update inner castle banner nodes belonging to this alliance
        foreach (var n in _alliedCityNodes)
        {
            if (n.AllianceId == otherAllianceId)
            {
                n.ViewerRelation = newRelation;
            }
        }

        QueueRedraw();
    }

    /// <summary>
    /// Counts heart camps by locating each heart's territory from its position, not from its
    /// ZoneId. Each call scans every camp node, and _Draw calls it once per corrupted zone on every
    /// frame.
    /// </summary>
    private int CountActiveCorruptionHeartsInZone(int zoneId)
    {
        int count = 0;
        for (int i = 0; i < _campOverlayNodes.Count; i++)
        {
            var node = _campOverlayNodes[i];
            if (string.Equals(node.CampTypeId, "corruption_heart", StringComparison.OrdinalIgnoreCase))
            {
                var t = WorldMapGenerator.GetTerritoryAt((float)node.WorldX, (float)node.WorldY);
                if (t != null && t.Id == zoneId)
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Unions the zones an alliance owns through zone entries with those from its banner nodes. Ids
    /// of zero or less return an empty set.
    /// </summary>
    public HashSet<int> GetAllianceOwnedZoneIds(int allianceId)
    {
        var owned = new HashSet<int>();
        if (allianceId <= 0) return owned;

        // 1. Claimed ZoneControlBanner zones owned by this alliance
        foreach (var kv in _worldZones)
        {
            if (kv.Value.OwnerAllianceId == allianceId)
            {
                owned.Add(kv.Key);
            }
        }

        // 2. Capital banner nodes owned by this alliance
        foreach (var n in _territoryBannerNodes)
        {
            if (n.AllianceId == allianceId)
            {
                // Uses the same zone resolution as SetWorldNodes: node ZoneId first, then the
                // territory at the banner's position; unresolved banners add nothing.
                int zoneId = n.ZoneId ?? (WorldMapGenerator.GetTerritoryAt((float)n.WorldX, (float)n.WorldY)?.Id ?? 0);
                if (zoneId > 0)
                {
                    owned.Add(zoneId);
                }
            }
        }

        return owned;
    }

    /// <summary>
    /// Returns three newline-separated lines (title, owner, then benefits or corruption effects)
    /// that the hover panel in _Draw splits and colors by line index. An unknown zone id gives an
    /// empty string.
    /// </summary>
    public string GetZoneTooltipText(int zoneId)
    {
        var terr = WorldMapGenerator.Territories.Find(x => x.Id == zoneId);
        if (terr == null) return string.Empty;

        // The tier and its benefit percentages are derived from the territory's ZoneLevel, not
        // from any data held by this renderer.
        var tier = ZoneRules.GetZoneTierFromLevel(terr.ZoneLevel);
        var benefits = ZoneBenefitsLoader.GetTierBenefits(tier);

        string ownerInfo = "Unclaimed (Neutral)";
        ZoneCorruptionState corruption = ZoneCorruptionState.Clean;

        // A zone entry takes priority. A zone entry without an owner stays "Unclaimed (Neutral)"
        // even if a banner node exists, because the banner branch below is only an else.
        if (_worldZones.TryGetValue(zoneId, out var zone))
        {
            corruption = zone.CorruptionState;
            if (zone.OwnerAllianceId.HasValue)
            {
                var style = RelationColors.GetStyle(zone.ViewerRelation, GameSettings.ColorblindPalette);
                // A space is appended only when the relation style defines a pip symbol, so
                // unmarked relations get no leading gap.
                string symbolPrefix = !string.IsNullOrEmpty(style.PipSymbol) ? style.PipSymbol + " " : "";
                string tagStr = !string.IsNullOrWhiteSpace(zone.OwnerAllianceTag) ? $"[{zone.OwnerAllianceTag}] " : "";
                ownerInfo = $"{symbolPrefix}{tagStr}{zone.OwnerAllianceName ?? "Alliance"} ({style.DisplayName})";
            }
        }
        else if (_zoneBannerNodesByZoneId.TryGetValue(zoneId, out var bannerNode))
        {
            var style = RelationColors.GetStyle(bannerNode.ViewerRelation, GameSettings.ColorblindPalette);
            string symbolPrefix = !string.IsNullOrEmpty(style.PipSymbol) ? style.PipSymbol + " " : "";
            string tagStr = !string.IsNullOrWhiteSpace(bannerNode.OccupyingAllianceTag) ? $"[{bannerNode.OccupyingAllianceTag}] " : "";
            // BannerState on nodes is an int, so it is compared to the cast enum value.
            string stateSuffix = bannerNode.BannerState == (int)BannerState.Establishing ? " (Establishing)" : "";
            ownerInfo = $"{symbolPrefix}{tagStr}{bannerNode.OccupyingAllianceName ?? "Alliance"}{stateSuffix}";
        }

        // Dark Realm territories show the no-claim notice instead of benefits; the benefit
        // percentages are printed with whole-number formatting.
        string benefitString = terr.IsDarkRealm
            ? $"Forbidden Zone — No mortal banner claims permitted"
            : $"+{benefits.GatheringSpeedPercent:0}% gathering speed · +{benefits.MarchSpeedPercent:0}% march speed · +{benefits.CityProductionPercent:0}% city production · +{benefits.CampRewardBonusPercent:0}% camp rewards";

        // A corrupted zone replaces the benefits line entirely with its penalties and the number
        // of hearts still standing in that territory.
        if (corruption == ZoneCorruptionState.Corrupted)
        {
            int activeHearts = CountActiveCorruptionHeartsInZone(zoneId);
            return $"{terr.Name}  [Lv. {terr.LevelRangeDisplay} · Tier {tier}]  💜 CORRUPTED\nOwner: {ownerInfo}\nCorruption: Banner benefits suppressed · -10% city prod · -25% gathering ({activeHearts} Heart(s) remaining to cleanse)";
        }
        else if (corruption == ZoneCorruptionState.Tainted)
        {
            // A tainted zone keeps its benefits line and appends the haze penalty to the owner
            // line.
            return $"{terr.Name}  [Lv. {terr.LevelRangeDisplay} · Tier {tier}]  🌫️ TAINTED\nOwner: {ownerInfo} (-5% gathering from Dark Realm haze)\nZone Benefits: {benefitString}";
        }

        return $"{terr.Name}  [Lv. {terr.LevelRangeDisplay} · Tier {tier}]\nOwner: {ownerInfo}\nZone Benefits: {benefitString}";
    }

    /// <summary>
    /// Redraws each frame while anything animated is present, when the hovered zone changes, or
    /// when the camera zoom changes. With ReduceEffects on, neither animation nor a hover change
    /// triggers a redraw here; only a zoom change does.
    /// </summary>
    public override void _Process(double delta)
    {
        // A hidden map does no work, and its animation clock stops advancing.
        if (!IsVisibleInTree()) return;

        _animTime += (float)delta;

        bool needsRedraw = false;

        bool hasAnimatedElements = false;
        // These checks mirror the elements _Draw animates: event, starfall and heart camps,
        // non-clean zones, incursion marches, and banners that are establishing or at war.
        for (int i = 0; i < _campOverlayNodes.Count; i++)
        {
            var node = _campOverlayNodes[i];
            if (node.CampIsEvent == true || string.Equals(node.CampTypeId, "starfall_crater", StringComparison.OrdinalIgnoreCase) || string.Equals(node.CampTypeId, "corruption_heart", StringComparison.OrdinalIgnoreCase))
            {
                hasAnimatedElements = true;
                break;
            }
        }

        if (!hasAnimatedElements)
        {
            foreach (var kv in _worldZones)
            {
                if (kv.Value.CorruptionState != ZoneCorruptionState.Clean)
                {
                    hasAnimatedElements = true;
                    break;
                }
            }
        }

        // Force continuous redraw when active dark incursion army marches are present
        if (!hasAnimatedElements && _incursionMarches.Count > 0)
        {
            hasAnimatedElements = true;
        }

        if (!hasAnimatedElements)
        {
            for (int i = 0; i < _territoryBannerNodes.Count; i++)
            {
                if (_territoryBannerNodes[i].BannerState == (int)BannerState.Establishing ||
                    _territoryBannerNodes[i].ViewerRelation == ViewerRelation.AtWar)
                {
                    hasAnimatedElements = true;
                    break;
                }
            }
        }

        if (hasAnimatedElements)
        {
            needsRedraw = true;
        }

        var currentMouseWorldPos = GetGlobalMousePosition();
        // The hover lookup runs only after the cursor moves more than 12 world units (144
        // squared), which avoids a territory search on every tiny movement.
        if (currentMouseWorldPos.DistanceSquaredTo(_lastMouseWorldPos) > 12f * 12f)
        {
            _lastMouseWorldPos = currentMouseWorldPos;
            // Moving off every territory sets the hover to 0, which hides the tooltip.
            int newHoveredZone = WorldMapGenerator.GetTerritoryAt(currentMouseWorldPos.X, currentMouseWorldPos.Y)?.Id ?? 0;
            if (newHoveredZone != _hoveredZoneId)
            {
                _hoveredZoneId = newHoveredZone;
                needsRedraw = true;
            }
        }

        if (CityCamera.Instance != null)
        {
            float zoom = CityCamera.Instance.Zoom.X;
            // Any change in zoom, even a tiny one, forces a redraw at once and skips the
            // ReduceEffects check below, because sizes in _Draw are all derived from zoom.
            if (zoom != _lastZoom)
            {
                _lastZoom = zoom;
                QueueRedraw();
                return;
            }
        }

        if (needsRedraw && !GameSettings.ReduceEffects)
        {
            QueueRedraw();
        }
    }

    /// <summary>
    /// Paints the layers in order: territories, Dark Citadel, zone banners, province ribbons,
    /// camps, banner zones, cities, incursions, tooltip, capital and frame. zoomScale is the
    /// inverse of zoom, which keeps marks roughly constant on screen; zoom 0.1 gives zoomScale 10.
    /// Clamping zoom at 0.01 caps zoomScale at 100.
    /// </summary>
    public override void _Draw()
    {
        if (!IsVisibleInTree()) return;
        var font = ThemeDB.FallbackFont;
        
        float zoom = CityCamera.Instance != null ? CityCamera.Instance.Zoom.X : 1f;
        float zoomScale = 1f / Mathf.Max(0.01f, zoom);

        // 1. TERRITORY BASE PAINT & FACTION BORDERS
        foreach (var t in WorldMapGenerator.Territories)
        {
            // Territories with fewer than three vertices cannot form an area and are skipped.
            if (t.Polygon == null || t.Polygon.Length < 3) continue;
            // The outline array repeats the first vertex at the end so the polyline closes, while
            // the fill array stays open for DrawColoredPolygon.
            var polyVectors = new Vector2[t.Polygon.Length + 1];
            var polyFill = new Vector2[t.Polygon.Length];
            for (int i = 0; i < t.Polygon.Length; i++)
            {
                var v = new Vector2(t.Polygon[i].x, t.Polygon[i].y);
                polyVectors[i] = v;
                polyFill[i] = v;
            }
            polyVectors[t.Polygon.Length] = polyVectors[0];

            // Ownership branches
            int? ownerAllianceId = null;
            string? ownerEmblemJson = null;
            bool isEstablishing = false;
            ViewerRelation relation = ViewerRelation.Neutral;

            // A zone entry counts as ownership data if it has either an owner or a banner id.
            // Otherwise the defaults (no owner, Neutral) remain.
            if (_worldZones.TryGetValue(t.Id, out var zone) && (zone.OwnerAllianceId.HasValue || zone.BannerId.HasValue))
            {
                ownerAllianceId = zone.OwnerAllianceId;
                ownerEmblemJson = zone.OwnerEmblemJson;
                relation = zone.ViewerRelation;
                // Establishing dimming from the zone applies only while the zone has no owner yet.
                isEstablishing = (zone.BannerState == BannerState.Establishing && !zone.OwnerAllianceId.HasValue);
            }

            // Fallback to banner node (truly transient start-of-world seeding gap only)
            if (_zoneBannerNodesByZoneId.TryGetValue(t.Id, out var bannerNode))
            {
                if (!ownerAllianceId.HasValue)
                    ownerAllianceId = bannerNode.OccupyingAllianceId;
                if (string.IsNullOrWhiteSpace(ownerEmblemJson))
                    ownerEmblemJson = bannerNode.OccupyingAllianceEmblemJson;
                if (relation == ViewerRelation.Neutral || relation == ViewerRelation.None)
                    relation = bannerNode.ViewerRelation;
                if (bannerNode.BannerState == (int)BannerState.Establishing)
                    isEstablishing = true;
            }

            // Fill precedence: Dark Realm tint, then the owner's emblem color (alpha 0.13 while
            // establishing, 0.22 otherwise), then faction color. A territory with an unknown
            // faction gets no fill.
            if (t.IsDarkRealm)
            {
                DrawColoredPolygon(polyFill, new Color(0.14f, 0.06f, 0.22f, 0.28f));
            }
            else if (ownerAllianceId.HasValue && ownerAllianceId.Value > 0)
            {
                var emblemCol = AllianceEmblemView.GetPrimaryColor(ownerEmblemJson);
                // Neutralize faction-color contradiction: a blue zone owned by a red-faction alliance
                float fill = isEstablishing ? 0.13f : 0.22f;
                var fillCol = new Color(emblemCol.R, emblemCol.G, emblemCol.B, fill);
                DrawColoredPolygon(polyFill, fillCol);
            }
            else if (t.Faction == "Red") DrawColoredPolygon(polyFill, new Color(0.72f, 0.20f, 0.20f, 0.35f));
            else if (t.Faction == "Blue") DrawColoredPolygon(polyFill, new Color(0.20f, 0.40f, 0.75f, 0.35f));
            else if (t.Faction == "Green") DrawColoredPolygon(polyFill, new Color(0.20f, 0.60f, 0.25f, 0.35f));

            // Border width tracks zoom with a floor of 2.5: zoom 0.5 gives 1.4 / 0.5 = 2.8, and
            // zoom 1 gives the floor 2.5.
            float lineWidth = Mathf.Max(2.5f, 1.4f / zoom);

            if (ownerAllianceId.HasValue && ownerAllianceId.Value > 0 && !t.IsDarkRealm)
            {
                // A None relation resolves to Own when the owner is the viewer's alliance, otherwise to Neutral.
                if (relation == ViewerRelation.None)
                    relation = ViewerAllianceId.HasValue && ViewerAllianceId.Value == ownerAllianceId.Value ? ViewerRelation.Own : ViewerRelation.Neutral;
                var style = RelationColors.GetStyle(relation, GameSettings.ColorblindPalette);
                Color lineCol = Color.FromHtml(style.PrimaryHex);
                // The pulse runs from 0 to 1, and at its peak the border is blended 55% toward
                // red.
                if (style.PulsesRed && !GameSettings.ReduceEffects)
                {
                    float pulse = 0.5f + 0.5f * Mathf.Sin(_animTime * 5.5f);
                    lineCol = lineCol.Lerp(new Color(1f, 0.32f, 0.24f, 1f), pulse * 0.55f);
                }
                lineCol.A = isEstablishing ? 0.75f : 0.95f;
                // A wider trim line is drawn under the primary border only when the two colors
                // differ, which gives a two-tone edge.
                if (!string.Equals(style.PrimaryHex, style.TrimHex, StringComparison.OrdinalIgnoreCase))
                {
                    var outer = Color.FromHtml(style.TrimHex);
                    outer.A = isEstablishing ? 0.65f : 0.88f;
                    DrawPolyline(polyVectors, outer, lineWidth * 2.15f, true);
                }
                DrawPolyline(polyVectors, lineCol, lineWidth * 1.45f, true);
            }
            else
            {
                DrawPolyline(polyVectors, new Color(0.10f, 0.18f, 0.12f, 0.85f), lineWidth, true);
            }

            // zone is null when the territory has no entry in _worldZones. Corruption overlays are
            // painted over the ownership fill and border.
            if (zone != null && !t.IsDarkRealm)
            {
                if (zone.CorruptionState == ZoneCorruptionState.Corrupted)
                {
                    // Adding the territory id to the phase offsets the pulse for each zone; with
                    // ReduceEffects on, it holds at the midpoint.
                    float pulse = GameSettings.ReduceEffects ? 0.5f : 0.5f + 0.5f * Mathf.Sin(_animTime * 2.8f + t.Id);
                    DrawColoredPolygon(polyFill, new Color(0.46f, 0.12f, 0.72f, 0.30f + 0.08f * pulse));
                    DrawPolyline(polyVectors, new Color(0.82f, 0.28f, 0.98f, 0.88f), lineWidth * 1.85f, true);

                    if (!GameSettings.ReduceEffects)
                    {
                        var zoneCenter = new Vector2(t.CenterX, t.CenterY);
                        // Orb radius follows zoom but stays between 18 and 95 world units.
                        float miniPulseRadius = Mathf.Clamp(4.5f * zoomScale, 18f, 95f);
                        for (int m = 0; m < 6; m++)
                        {
                            // Six orbs step by about a sixth of a turn (1.047 radians), and
                            // ringDist cycles through 160, 300 and 440 as m % 3 goes 0, 1, 2.
                            float angle = _animTime * 0.65f + m * 1.047f + t.Id * 0.37f;
                            float ringDist = 160f + (m % 3) * 140f;
                            var orbPos = zoneCenter + new Vector2(Mathf.Cos(angle) * ringDist, Mathf.Sin(angle * 1.3f) * (ringDist * 0.75f) - Mathf.Sin(angle * 2f) * 45f);
                            float orbAlpha = 0.35f + 0.35f * (0.5f + 0.5f * Mathf.Sin(angle * 2.4f));
                            DrawCircle(orbPos, miniPulseRadius, new Color(0.86f, 0.42f, 1.0f, orbAlpha));
                        }
                    }
                }
                else if (zone.CorruptionState == ZoneCorruptionState.Tainted)
                {
                    DrawColoredPolygon(polyFill, new Color(0.54f, 0.24f, 0.78f, 0.15f));
                    DrawPolyline(polyVectors, new Color(0.68f, 0.38f, 0.92f, 0.55f), lineWidth * 1.25f, true);
                }
            }
        }

        // 1.D DARK REALM CITADEL BRANDING
        if (WorldMapGenerator.DarkRealmTerritory != null && WorldMapGenerator.DarkRealmTerritory.Polygon.Length >= 3)
        {
            var dr = WorldMapGenerator.DarkRealmTerritory;
            var p = new Vector2[dr.Polygon.Length + 1];
            for (int i = 0; i < dr.Polygon.Length; i++) p[i] = new Vector2(dr.Polygon[i].x, dr.Polygon[i].y);
            p[dr.Polygon.Length] = p[0];
            DrawPolyline(p, new Color(0.78f, 0.25f, 0.95f, 0.90f), 8f, true);
            DrawPolyline(p, new Color(0.95f, 0.30f, 0.35f, 0.60f), 4f, true);
            // Text size follows zoom within limits; zoom 0.05 gives 14 × 20 = 280, which clamps to
            // 240.
            int dsz = (int)Mathf.Clamp(14 * zoomScale, 12, 240);
            float dw = 2400f;
            // DrawString takes the left edge of a box of width dw, so the x position subtracts
            // half of dw to center the label on the map center.
            DrawString(font, new Vector2(MapCenterX - dw * 0.5f, MapCenterY - dsz * 0.4f), "👑 Dark Citadel", HorizontalAlignment.Center, (int)dw, dsz, new Color(1f, 0.85f, 0.40f));
            DrawString(font, new Vector2(MapCenterX - dw * 0.5f, MapCenterY + dsz * 0.8f), "☠️ [Lv. 55]", HorizontalAlignment.Center, (int)dw, dsz, new Color(1f, 0.55f, 1f));
        }

        // Shared sizes: zSz for the banner's level text and cSz for territory names.
        int zSz = (int)Mathf.Clamp(12 * zoomScale, 11, 180);
        int cSz = (int)Mathf.Clamp(11 * zoomScale, 10, 160);

        // 2. ZONE BANNERS
        foreach (var t in WorldMapGenerator.Territories)
        {
            var center = new Vector2(t.CenterX, t.CenterY);
            if (t.IsDarkRealm) continue;

            // Base color & relationship modifications
            string fac = t.Faction;
            Color factionCol = fac switch { "Red" => new Color(0.75f, 0.18f, 0.20f, 0.95f), "Blue" => new Color(0.18f, 0.42f, 0.78f, 0.95f), "Green" => new Color(0.18f, 0.62f, 0.28f, 0.95f), _ => new Color(0.14f, 0.22f, 0.15f, 0.95f) };

            Color bannerCol = factionCol;
            string? ownerTag = null;
            // Banner color precedence: the zone owner's darkened emblem color, then an established
            // banner node's color, then faction color. An establishing banner node leaves the
            // faction color.
            if (_worldZones.TryGetValue(t.Id, out var zone) && zone.OwnerAllianceId.HasValue)
            {
                var emblemCol = AllianceEmblemView.GetPrimaryColor(zone.OwnerEmblemJson);
                bannerCol = emblemCol.Darkened(0.25f);
                bannerCol.A = 0.95f;
                ownerTag = zone.OwnerAllianceTag;
            }
            else if (_zoneBannerNodesByZoneId.TryGetValue(t.Id, out var bannerNode) && bannerNode.BannerState != (int)BannerState.Establishing)
            {
                var emblemCol = AllianceEmblemView.GetPrimaryColor(bannerNode.OccupyingAllianceEmblemJson);
                bannerCol = emblemCol.Darkened(0.25f);
                bannerCol.A = 0.95f;
                ownerTag = bannerNode.OccupyingAllianceTag;
            }

            // The border marks MaxLevel: gold at 50 and above, silver at 30 and above, muted green
            // below that.
            Color borderCol = t.MaxLevel >= 50 ? new Color(1.00f, 0.85f, 0.25f, 1f) :
                              t.MaxLevel >= 30 ? new Color(0.85f, 0.88f, 0.92f, 0.95f) : new Color(0.40f, 0.48f, 0.36f, 0.90f);

            // Below zoom 0.045, each banner collapses to a dot; zoom 0.04 gives 7 × 25 = 175
            // units, within the 100 to 260 clamp.
            if (zoom < 0.045f)
            {
                float dotSz = Mathf.Clamp(7 * zoomScale, 100f, 260f);
                DrawCircle(center, dotSz, bannerCol);
                DrawArc(center, dotSz, 0f, Mathf.Tau, 20, borderCol, 2.5f * zoomScale);
            }
            else
            {
                // The owner tag is prefixed to the level range when one is known.
                string displayLabel = !string.IsNullOrWhiteSpace(ownerTag) ? $"{ownerTag}·{t.LevelRangeDisplay}" : t.LevelRangeDisplay;
                // Width steps by label length: more than 5 characters gives 88, 3 to 5 gives 64,
                // otherwise 48, all multiplied by zoomScale.
                float bw = (displayLabel.Length > 5 ? 88f : (displayLabel.Length > 2 ? 64f : 48f)) * zoomScale;
                float bh = 26f * zoomScale;
                var rect = new Rect2(center.X - bw * 0.5f, center.Y - bh * 0.5f, bw, bh);

                DrawRect(rect, bannerCol);
                DrawRect(rect, borderCol, false, 2f * zoomScale);

                // A triangle above the banner's top edge forms the pointed notch.
                var notch = new Vector2[] {
                    new Vector2(center.X, center.Y - bh * 0.5f - 7f * zoomScale),
                    new Vector2(center.X - bw * 0.5f, center.Y - bh * 0.5f),
                    new Vector2(center.X + bw * 0.5f, center.Y - bh * 0.5f)
                };
                DrawColoredPolygon(notch, bannerCol);
                DrawPolyline(notch, borderCol, 2f * zoomScale, true);

                var fontColor = t.MaxLevel >= 50 ? new Color(1f, 0.95f, 0.50f, 1f) : new Color(1f, 1f, 1f, 1f);
                DrawString(font, center + new Vector2(-bw * 0.5f, bh * 0.25f), $"[{displayLabel}]", HorizontalAlignment.Center, (int)bw, zSz, fontColor);

                // Territory names and corruption text appear only at zoom 0.05 and above, so
                // between 0.045 and 0.05 banners show without names.
                if (zoom >= 0.05f)
                {
                    float cw = bw * 3.2f;
                    DrawString(font, center + new Vector2(-cw * 0.5f, bh * 0.95f), t.Name, HorizontalAlignment.Center, (int)cw, cSz, new Color(0.92f, 0.96f, 0.92f, 0.95f));

                    if (zone != null && zone.CorruptionState == ZoneCorruptionState.Corrupted)
                    {
                        // When every heart is gone, the warning drops the count and shows only the
                        // corrupted tag.
                        int heartCount = CountActiveCorruptionHeartsInZone(t.Id);
                        string warning = heartCount > 0 ? $"💜 CORRUPTED ({heartCount} Hearts)" : "💜 CORRUPTED";
                        DrawString(font, center + new Vector2(-cw * 0.5f, bh * 1.55f), warning, HorizontalAlignment.Center, (int)cw, Math.Max(9, cSz - 1), new Color(0.92f, 0.52f, 1f, 0.98f));
                    }
                    else if (zone != null && zone.CorruptionState == ZoneCorruptionState.Tainted)
                    {
                        DrawString(font, center + new Vector2(-cw * 0.5f, bh * 1.55f), "🌫️ TAINTED (-5% Gather)", HorizontalAlignment.Center, (int)cw, Math.Max(9, cSz - 1), new Color(0.82f, 0.65f, 0.98f, 0.92f));
                    }
                }
            }
        }

        // 3. PROVINCE BANNERS (Ribbon Banners)
        foreach (var col in GetProvinceLabels())
        {
            // At zoom 0.065 and above, only the Forbidden Zone ribbon is drawn; province ribbons
            // appear only when zoomed further out.
            if (!col.Label.Contains("FORBIDDEN") && zoom >= 0.065f) continue;
            int provSz = (int)Mathf.Clamp(13 * zoomScale, 12, 220);
            // Ribbon width is estimated from the character count (0.72 of the font size per
            // character) plus scaled padding, since the text is not measured.
            float tw = col.Label.Length * provSz * 0.72f + 28f * zoomScale;
            float th = provSz * 1.6f;
            var tagRect = new Rect2(col.Pos.X - tw * 0.5f, col.Pos.Y - th * 0.5f, tw, th);
            DrawRect(tagRect, new Color(0.05f, 0.08f, 0.06f, 0.85f));
            DrawRect(tagRect, new Color(0.4f, 0.55f, 0.4f, 0.75f), false, 2f * zoomScale);
            DrawString(font, col.Pos + new Vector2(-tw * 0.5f, provSz * 0.35f), col.Label, HorizontalAlignment.Center, (int)tw, provSz, col.Color);
        }

        // 4. EVENT AND CAMP ZONES
        foreach (var evt in _campOverlayNodes)
        {
            var c = new Vector2((float)evt.WorldX, (float)evt.WorldY);
            // The event flag alone is enough to draw a starfall marker, whatever the camp type.
            bool isStarfall = evt.CampIsEvent == true || string.Equals(evt.CampTypeId, "starfall_crater", StringComparison.OrdinalIgnoreCase);
            bool isVoidspawnRift = string.Equals(evt.CampTypeId, "voidspawn_rift", StringComparison.OrdinalIgnoreCase);
            bool isCorruptionHeart = string.Equals(evt.CampTypeId, "corruption_heart", StringComparison.OrdinalIgnoreCase);

            // Starfall takes precedence over heart, and heart over rift. Any other camp type draws
            // nothing here.
            if (isStarfall)
            {
                // This pulse does not check ReduceEffects, unlike the heart and incursion pulses.
                float pulse = 0.5f + 0.5f * Mathf.Sin(_animTime * 4f);
                float rad = Mathf.Max(85f, 16f * zoomScale) * (0.9f + 0.25f * pulse);
                DrawCircle(c, rad * 0.75f, new Color(1.0f, 0.75f, 0.2f, 0.16f + 0.12f * pulse));
                DrawArc(c, rad, 0f, Mathf.Tau, 28, new Color(1.0f, 0.85f, 0.30f, 0.75f), 2.5f * zoomScale);
            }
            else if (isCorruptionHeart)
            {
                float pulse = GameSettings.ReduceEffects ? 0.5f : 0.5f + 0.5f * Mathf.Sin(_animTime * 3.6f);
                float rad = Mathf.Max(95f, 18f * zoomScale) * (0.92f + 0.18f * pulse);
                DrawCircle(c, rad * 0.85f, new Color(0.76f, 0.16f, 0.88f, 0.24f + 0.12f * pulse));
                DrawArc(c, rad, 0f, Mathf.Tau, 28, new Color(0.95f, 0.35f, 1.0f, 0.88f), 2.8f * zoomScale);
            }
            else if (isVoidspawnRift)
            {
                // Static gateway visual without animation
                float rad = Mathf.Max(75f, 14f * zoomScale);
                DrawCircle(c, rad, new Color(0.62f, 0.28f, 0.92f, 0.20f));
                DrawArc(c, rad, 0f, Mathf.Tau, 24, new Color(0.75f, 0.42f, 0.98f, 0.65f), 2f * zoomScale);
            }
        }

        // 5. TERRITORY ALLIANCE BANNER CONTROL ZONES
        foreach (var node in _territoryBannerNodes)
        {
            var center = new Vector2((float)node.WorldX, (float)node.WorldY);
            var emblemCol = AllianceEmblemView.GetPrimaryColor(node.OccupyingAllianceEmblemJson);

            // A banner without a positive ZoneId is drawn as a circular area of TerritoryRadius ×
            // 100 units; 7 is used when the radius is missing, giving 700.
            if (!(node.ZoneId is > 0))
            {
                int radiusZones = node.TerritoryRadius is > 0 ? node.TerritoryRadius.Value : 7;
                float radius = radiusZones * 100f;
                DrawCircle(center, radius, new Color(emblemCol.R, emblemCol.G, emblemCol.B, 0.16f));
                DrawArc(center, radius, 0f, Mathf.Tau, 48, new Color(emblemCol.R, emblemCol.G, emblemCol.B, 0.85f), Mathf.Max(2.5f, 2.2f * zoomScale));
            }

            if (node.BannerState == (int)BannerState.Establishing)
            {
                // Construction progress ring for an establishing banner
                float progressRingRadius = Mathf.Clamp(52f * zoomScale, 95f, 260f);
                // Progress is elapsed time over total establish time, clamped to the range 0.03 to
                // 1. Created 60 s ago out of 240 s gives 0.25. The total is floored at one second
                // so a zero or reversed span cannot divide by zero.
                float progress = 0.25f; // Representational default
                if (node.BannerCreatedUtc != null && node.BannerEstablishEndUtc != null)
                {
                    var totalSec = Math.Max(1.0, (node.BannerEstablishEndUtc.Value - node.BannerCreatedUtc.Value).TotalSeconds);
                    progress = Mathf.Clamp((float)((DateTime.UtcNow - node.BannerCreatedUtc.Value).TotalSeconds / totalSec), 0.03f, 1f);
                }
                DrawArc(center, progressRingRadius, 0f, Mathf.Tau, 40, new Color(0.08f, 0.14f, 0.22f, 0.75f), Mathf.Max(4.0f, 3.5f * zoomScale));
                // The progress arc starts at the top of the ring and sweeps Tau × progress
                // radians.
                DrawArc(center, progressRingRadius, -Mathf.Pi * 0.5f, -Mathf.Pi * 0.5f + Mathf.Tau * progress, 40, new Color(0.35f, 0.85f, 1.0f, 0.95f), Mathf.Max(4.5f, 4.0f * zoomScale));
            }

            var style = RelationColors.GetStyle(node.ViewerRelation, GameSettings.ColorblindPalette);
            var flagLabelCol = Color.FromHtml(style.NameLabelHex);
            // A flag symbol stands in when the relation style has no pip symbol.
            string symbolPrefix = !string.IsNullOrEmpty(style.PipSymbol) ? style.PipSymbol + " " : "🚩 ";
            int lSz = (int)Mathf.Clamp(11f * zoomScale, 10f, 150f);
            string tagDisplay = !string.IsNullOrWhiteSpace(node.OccupyingAllianceTag) ? $"[{node.OccupyingAllianceTag}] " : "";
            string flagLabel = symbolPrefix + tagDisplay + (node.OccupyingAllianceName ?? node.Name);
            // The label box is at least 140 scaled units wide, or wider when the character-count
            // estimate is larger.
            float flagLabelWidth = Mathf.Max(140f * zoomScale, flagLabel.Length * lSz * 0.65f);
            DrawString(font, center + new Vector2(-flagLabelWidth * 0.5f, -18f * zoomScale), flagLabel, HorizontalAlignment.Center, (int)flagLabelWidth, lSz, flagLabelCol);
        }

        // 6. ALLIANCE CITIES AND CASTLES (Relation-colored rings)
        foreach (var node in _alliedCityNodes)
        {
            // Each city gets three marks: a faint halo at 1.35r, a trim ring at r and a solid dot
            // at 0.65r. r is clamped to the range 28 to 180.
            var c = new Vector2((float)node.WorldX, (float)node.WorldY);
            var style = RelationColors.GetStyle(node.ViewerRelation, GameSettings.ColorblindPalette);
            var inner = Color.FromHtml(style.MinimapDotHex);
            var trimCol = Color.FromHtml(style.TrimHex);

            if (style.PulsesRed && !GameSettings.ReduceEffects)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(_animTime * 5.5f);
                inner = inner.Lerp(new Color(1f, 0.30f, 0.22f, 1f), pulse * 0.55f);
            }

            float r = Mathf.Clamp(6.5f * zoomScale, 28f, 180f);
            DrawCircle(c, r * 1.35f, new Color(inner.R, inner.G, inner.B, 0.22f));
            DrawArc(c, r, 0f, Mathf.Tau, 24, trimCol, Mathf.Max(2.0f, 1.8f * zoomScale));
            DrawCircle(c, r * 0.65f, inner);
        }

        // 6.5 ACTIVE DARK INCURSION ARMY DEPLOYMENT ROUTES
        foreach (var march in _incursionMarches)
        {
            // A current position of exactly (0,0) is treated as unset, and the march's start point
            // is used instead.
            var start = (march.CurrentX != 0 || march.CurrentY != 0)
                ? new Vector2(march.CurrentX, march.CurrentY)
                : new Vector2(march.StartX, march.StartY);
            var target = new Vector2(march.TargetX, march.TargetY);

            float pulse = GameSettings.ReduceEffects ? 0.5f : 0.5f + 0.5f * Mathf.Sin(_animTime * 4.2f);
            var col = march.IsVoidHerald
                ? new Color(0.96f, 0.22f, 0.88f, 0.78f + 0.18f * pulse)
                : new Color(0.75f, 0.26f, 0.98f, 0.70f + 0.18f * pulse);

            // Draw pulsing travel route
            DrawLine(start, target, new Color(col.R, col.G, col.B, 0.35f), Mathf.Max(8f, 6f * zoomScale), true);
            DrawLine(start, target, col, Mathf.Max(3.5f, 2.8f * zoomScale), true);

            // Pulsating target assembly circle
            float ringRadius = Mathf.Max(90f, 20f * zoomScale) * (0.92f + 0.16f * pulse);
            DrawCircle(target, ringRadius * 0.75f, new Color(col.R, col.G, col.B, 0.18f));
            DrawArc(target, ringRadius, 0f, Mathf.Tau, 32, col, Mathf.Max(2.8f, 2.4f * zoomScale));

            // ETA timer overhead
            if (march.ArrivesUtc.HasValue)
            {
                // Remaining time is rounded up to whole seconds, never goes below zero and prints
                // as mm:ss; 125 s shows "02:05".
                var remaining = Math.Max(0, (int)Math.Ceiling((march.ArrivesUtc.Value - DateTime.UtcNow).TotalSeconds));
                string etaLabel = march.IsVoidHerald
                    ? $"👁️ SIEGE {remaining / 60:00}:{remaining % 60:00}"
                    : $"💜 INCURSION {remaining / 60:00}:{remaining % 60:00}";
                int eSz = (int)Mathf.Clamp(11f * zoomScale, 10f, 140f);
                float eW = Mathf.Max(140f * zoomScale, etaLabel.Length * eSz * 0.68f);
                DrawString(font, target + new Vector2(-eW * 0.5f, -ringRadius - 8f * zoomScale), etaLabel, HorizontalAlignment.Center, (int)eW, eSz, new Color(0.96f, 0.72f, 1f, 1f));
            }
        }

        // 7. INTERACTIVE HOVER PANEL TOOLTIP
        if (_hoveredZoneId > 0 && zoom >= 0.035f)
        {
            var terr = WorldMapGenerator.Territories.Find(x => x.Id == _hoveredZoneId);
            if (terr != null)
            {
                string tooltipText = GetZoneTooltipText(_hoveredZoneId);
                // Panel width uses the longest line's character count (0.56 of the font size per
                // character), since the text is not measured.
                string[] lines = tooltipText.Split('\n');

                int hSz = (int)Mathf.Clamp(11f * zoomScale, 10f, 130f);
                float maxLineWidth = 0f;
                foreach (var line in lines)
                {
                    if (line.Length > maxLineWidth) maxLineWidth = line.Length;
                }
                float panelWidth = maxLineWidth * hSz * 0.56f + 24f * zoomScale;
                float panelHeight = lines.Length * hSz * 1.45f + 16f * zoomScale;

                // Position panel above and to the right of cursor to avoid blocking view
                Vector2 panelPos = _lastMouseWorldPos + new Vector2(18f * zoomScale, -panelHeight - 10f * zoomScale);

                // Clamp panel position to keep it fully visible within map bounds
                panelPos.X = Mathf.Clamp(panelPos.X, 20f, MapWidth - panelWidth - 20f);
                panelPos.Y = Mathf.Clamp(panelPos.Y, 20f, MapHeight - panelHeight - 20f);

                var hoverRect = new Rect2(panelPos, new Vector2(panelWidth, panelHeight));
                DrawRect(hoverRect, new Color(0.06f, 0.09f, 0.14f, 0.92f));
                DrawRect(hoverRect, new Color(0.85f, 0.72f, 0.28f, 0.90f), false, 1.8f * zoomScale);

                for (int i = 0; i < lines.Length; i++)
                {
                    // Line colors go by index: gold for the title, blue for the owner and green
                    // for every later line.
                    Color col = i == 0 ? new Color(1f, 0.9f, 0.45f, 1f) : (i == 1 ? new Color(0.82f, 0.92f, 1f, 1f) : new Color(0.65f, 0.95f, 0.72f, 1f));
                    var textPos = panelPos + new Vector2(12f * zoomScale, (i + 1) * hSz * 1.32f);
                    DrawString(font, textPos, lines[i], HorizontalAlignment.Left, (int)(panelWidth - 20f * zoomScale), hSz, col);
                }
            }
        }

        // 8. PLAYER STATUS BANNER (Gold Marker)
        var capital = GameLoopManager.Instance != null ? GameLoopManager.Instance.PlayerCityCoord : new Godot.Vector2(5200f, 22500f);
        // The capital ring never shrinks below 350 world units, so it stays visible when zoomed
        // out.
        float cr = Mathf.Max(350f, 18f * zoomScale);
        DrawCircle(capital, cr, new Color(1f, 0.82f, 0.20f, 0.25f));
        DrawArc(capital, cr, 0f, Mathf.Tau, 36, new Color(1f, 0.85f, 0.25f, 0.90f), 3f * zoomScale);
        int csz = (int)Mathf.Clamp(12 * zoomScale, 10, 160);
        float w = 120f * zoomScale;
        DrawString(font, capital + new Vector2(-w * 0.5f, -cr - 6f * zoomScale), "👑 Your Capital", HorizontalAlignment.Center, (int)w, csz, new Color(1f, 0.9f, 0.4f, 1f));

        // 9. OUTER FRAME BORDER
        var frameRect = new Rect2(0, 0, MapWidth, MapHeight);
        // The frame is painted last so it sits on top, and its 6-unit width is not scaled by zoom.
        DrawRect(frameRect, new Color(0.08f, 0.14f, 0.08f, 0.95f), false, 6f);
    }
}
