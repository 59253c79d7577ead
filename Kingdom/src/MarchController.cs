/*
 * Keeps one Godot marker per army march, built from server snapshots or launched locally, and
 * moves each marker every frame. SyncMarches and LaunchMarchVisual both create markers through
 * CreateMarchVisual and store them in the shared _marches dictionary, keyed by march id.
 * SyncMarches copies the server fields, keeps or recomputes a waypoint route, and frees any marker
 * the server no longer reports. UpdateVisualAppearance rebuilds colour, size and label text from
 * the stored fields, so it runs after every change to them. _Process moves marching markers along
 * their waypoints at MarchSpeed, spins gathering markers at their target, and frees returning
 * markers when they arrive home.
 */
using Godot;
using System;
using System.Collections.Generic;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;

public partial class MarchController : Node2D
{
    // Tracked marches dictionary mapping MarchId -> ActiveVisualMarch
    private readonly Dictionary<int, ActiveVisualMarch> _marches = new();
    
    /// <summary>
    /// Multiplied by the frame delta in _Process, and also used as the arrival distance: at 120 and
    /// a 60 fps frame (delta ≈ 0.0167) a marker steps 2 pixels, and it snaps to its destination
    /// once it is within that step.
    /// </summary>
    public float MarchSpeed { get; set; } = 120.0f; // Pixels per second for traveling icons (accelerated simulation)

    /// <summary>
    /// Each march draws with nodes it creates itself, so the PathLine and ArmyVisual children are
    /// only hidden here, and only when they exist.
    /// </summary>
    public override void _Ready()
    {
        // Clean static artifacts
        var pathLine = GetNodeOrNull<Line2D>("PathLine");
        if (pathLine != null) pathLine.Visible = false;
        var armyVisual = GetNodeOrNull<ColorRect>("ArmyVisual");
        if (armyVisual != null) armyVisual.Visible = false;
    }

    /// <summary>
    /// Synchronizes client visuals with active player marches from server snapshot.
    /// </summary>
    public void SyncMarches(List<MarchDto> serverMarches)
    {
        // Gathers every id in this snapshot; after the loop any stored marker whose id is absent
        // is freed, so an empty list clears all markers. The list itself must not be null, or the
        // foreach throws.
        var activeIds = new HashSet<int>();

        foreach (var m in serverMarches)
        {
            activeIds.Add(m.Id);

            var startPos = new Vector2(m.StartX, m.StartY);
            var targetPos = new Vector2(m.TargetX, m.TargetY);
            var currentPos = new Vector2(m.CurrentX, m.CurrentY);

            // If marching visual doesn't exist, spawn it starting from its current progress server location
            if (!_marches.TryGetValue(m.Id, out var v))
            {
                // New markers are added to the dictionary before the fields below are copied, so
                // fresh and existing markers take the same update path.
                v = CreateMarchVisual(m);
                _marches[m.Id] = v;
            }

            // Update position and properties from server
            v.TargetId = m.TargetId;
            v.TargetType = m.TargetType ?? string.Empty;
            // The resolved name is written only when it is non-empty, so a name learned earlier
            // survives a snapshot that carries none.
            var (resolvedName, isCamp) = ResolveTargetCampInfo(m.TargetId, m.TargetName, m.TargetType);
            if (!string.IsNullOrEmpty(resolvedName)) v.TargetName = resolvedName;
            v.IsCampMarch = isCamp;
            // A march counts as an incursion when the server sets either the flag or an
            // IncursionId.
            v.IsDarkIncursion = m.IsDarkIncursion || m.IncursionId.HasValue;
            v.IncursionId = m.IncursionId;
            v.IsVoidHerald = m.IsVoidHerald;
            v.HostPower = m.HostPower;
            v.ArrivesUtc = m.ArrivesUtc;
            v.Start = startPos;
            v.Target = targetPos;
            // Read before the overwrite so the route block can tell that the march has only just
            // turned to ReturningHome.
            var previousState = v.State;
            v.State = m.State;
            v.Type = m.MarchType;
            v.UnitCount = m.UnitCount;
            v.Current = currentPos;
            v.CrossingBridgeName = m.CrossingBridgeName;
            
            // Server waypoints always replace the stored route. A locally computed route is built
            // only while fewer than two waypoints are held or when the march has just turned to
            // returning, so it is not recomputed on every sync.
            if (m.Waypoints != null && m.Waypoints.Count >= 2)
            {
                v.Waypoints = m.Waypoints;
            }
            else if (v.Waypoints.Count < 2 || (m.State == MarchState.ReturningHome && previousState != MarchState.ReturningHome))
            {
                // A returning route runs from target back to start. Example: start (100,100) and
                // target (500,300) while returning give FindMarchPath(500, 300, 100, 100).
                var (wps, _, bridge) = WorldMapGenerator.FindMarchPath(
                    m.State == MarchState.ReturningHome ? targetPos.X : startPos.X,
                    m.State == MarchState.ReturningHome ? targetPos.Y : startPos.Y,
                    m.State == MarchState.ReturningHome ? startPos.X : targetPos.X,
                    m.State == MarchState.ReturningHome ? startPos.Y : targetPos.Y
                );
                v.Waypoints = wps;
                // ??= keeps a bridge name the server already sent, set a few lines above; the
                // computed bridge only fills a gap.
                v.CrossingBridgeName ??= bridge;
            }
            
            // Re-sync node position if it's freshly spawned (is at default (0,0)) or it's a massive drift discrepancy
            if (v.Container.Position == Vector2.Zero || v.Container.Position.DistanceTo(currentPos) > 200.0f) 
            {
                // Falls back to the start when the server reports (0,0). Example: a marker at
                // (10,10) with server position (300,10) has drifted 290 > 200 and snaps; a drift
                // of 150 is left for _Process to carry on from.
                v.Container.Position = currentPos != Vector2.Zero ? currentPos : startPos;
            }

            // Run on every sync because state, type, unit count or bridge may have changed.
            UpdateVisualAppearance(v);
        }

        // Remove expired marches that are no longer reported by the server
        var toRemove = new List<int>();
        // Ids are collected first because removing entries from a Dictionary while enumerating its
        // Keys throws.
        foreach (var keyId in _marches.Keys)
        {
            if (!activeIds.Contains(keyId)) toRemove.Add(keyId);
        }

        foreach (var keyId in toRemove)
        {
            if (_marches.TryGetValue(keyId, out var v))
            {
                // QueueFree on the container also frees its line, icon, label and hero row, which
                // are all its children.
                v.Container.QueueFree();
                _marches.Remove(keyId);
            }
        }
    }
    
    /// <summary>
    /// Instantly launch a visual army march from start to destination.
    /// </summary>
    public void LaunchMarchVisual(Vector2 start, Vector2 destination, int marchId, int unitCount = 100, MarchType marchType = MarchType.Attack, string targetName = "", bool isCampMarch = false, List<string>? heroIds = null)
    {
        var heroSnapshots = new List<MarchHeroSnapshot>();
        if (heroIds != null)
        {
            foreach (var hid in heroIds)
            {
                // Blank hero ids are skipped, so they never reach the portrait row.
                if (string.IsNullOrWhiteSpace(hid)) continue;
                heroSnapshots.Add(new MarchHeroSnapshot { HeroDefId = hid });
            }
        }

        // The route is found once and reused for both the DTO and the stored marker.
        var (waypoints, _, bridgeName) = WorldMapGenerator.FindMarchPath(start.X, start.Y, destination.X, destination.Y);
        // Ids of zero or below get a random id from 100000 to 999998, since Random.Next excludes
        // the upper bound; one that matches an existing marker is dropped by the check below.
        var m = new MarchDto
        {
            Id = marchId > 0 ? marchId : new Random().Next(100000, 999999),
            StartX = start.X,
            StartY = start.Y,
            TargetX = destination.X,
            TargetY = destination.Y,
            CurrentX = start.X,
            CurrentY = start.Y,
            UnitCount = unitCount,
            State = Kingdom.Shared.MarchState.MarchingToTarget,
            MarchType = marchType,
            TargetName = targetName ?? string.Empty,
            TargetType = isCampMarch ? "MonsterCamp" : string.Empty,
            CommanderName = "Brynhild",
            Heroes = heroSnapshots,
            Waypoints = waypoints,
            CrossingBridgeName = bridgeName
        };

        // An id already tracked leaves the call with no effect, so a launch and a later sync never
        // create two markers for one march.
        if (!_marches.ContainsKey(m.Id))
        {
            var v = CreateMarchVisual(m);
            // The caller's name and camp flag replace whatever ResolveTargetCampInfo found in
            // CreateMarchVisual, even when the name is empty.
            v.TargetName = targetName ?? string.Empty;
            v.IsCampMarch = isCampMarch;
            v.Waypoints = waypoints;
            v.CrossingBridgeName = bridgeName;
            v.Container.Position = start;
            UpdateVisualAppearance(v);
            _marches[m.Id] = v;
        }
    }

    /// <summary>
    /// A march is a camp march when its type contains "Camp" in any letter case or when the cached
    /// world node is a camp. The name comes from the node's CampDisplayName, then its Name, then
    /// the DTO name, then empty. Example: type "monstercamp" with no cached node yields the DTO
    /// name and true.
    /// </summary>
    private static (string name, bool isCamp) ResolveTargetCampInfo(int targetId, string? dtoTargetName, string? dtoTargetType)
    {
        bool isCamp = !string.IsNullOrEmpty(dtoTargetType) && dtoTargetType.IndexOf("Camp", StringComparison.OrdinalIgnoreCase) >= 0;
        var node = GameLoopManager.Instance?.GetCachedWorldNode(targetId);
        if (node != null)
        {
            bool nodeIsCamp = !string.IsNullOrEmpty(node.CampTypeId)
                              || node.NodeType == WorldNodeType.MonsterCamp
                              || node.NodeType == WorldNodeType.GnomeCamp;
            return ((!string.IsNullOrEmpty(node.CampDisplayName) ? node.CampDisplayName : node.Name) ?? dtoTargetName ?? string.Empty, isCamp || nodeIsCamp);
        }
        // Reached when GameLoopManager has no instance or no cached node for the id.
        return (dtoTargetName ?? string.Empty, isCamp);
    }

    /// <summary>
    /// Builds the container with its line, icon, label and hero row, attaches it under this node,
    /// and returns the record; the caller must store it in _marches. Waypoints stay as the empty
    /// default, which lets SyncMarches compute a route.
    /// </summary>
    private ActiveVisualMarch CreateMarchVisual(MarchDto m)
    {
        var container = new Node2D();
        // spawn at actual server position so we don't snap from (0,0)
        var startPos = m.CurrentX != 0 || m.CurrentY != 0 ? new Vector2(m.CurrentX, m.CurrentY) : new Vector2(m.StartX, m.StartY);
        // The current position counts when either coordinate is non-zero, so (0,50) is used as is;
        // only (0,0) falls back to the start.
        container.Position = startPos;
        AddChild(container);

        // Path line (visible path from start to target)
        var line = new Line2D 
        { 
            Width = 3.0f, 
            JointMode = Line2D.LineJointMode.Round,
            BeginCapMode = Line2D.LineCapMode.Round,
            EndCapMode = Line2D.LineCapMode.Round
        };
        container.AddChild(line);

        // Army marker icon (square emblem)
        var icon = new ColorRect
        {
            Size = new Vector2(18, 18),
            Position = new Vector2(-9, -9)
        };
        // The -9 offset is half of the 18-pixel size, which centres the square on the container
        // origin, the march position.
        container.AddChild(icon);

        // Army name/count label
        var label = new Label
        {
            Position = new Vector2(-80, -28),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        label.AddThemeFontSizeOverride("font_size", 11);
        container.AddChild(label);

        // ── Hero portrait row (shows up to 4 hero icons beneath the army icon) ──
        var heroRow = new HBoxContainer
        {
            Position = new Vector2(-30, 10),
            CustomMinimumSize = new Vector2(60, 14)
        };
        heroRow.AddThemeConstantOverride("separation", 3);
        container.AddChild(heroRow);

        var heroIcons = new List<Control>();
        if (m.Heroes != null)
        {
            int shown = 0;
            foreach (var h in m.Heroes)
            {
                // continue rather than break: the loop still visits every hero but adds nothing
                // after four, and blank ids do not count toward the four.
                if (shown >= 4 || string.IsNullOrWhiteSpace(h.HeroDefId)) continue;
                var name = HeroDefinitionLoader.GetHeroDisplayName(h.HeroDefId);
                // The fallback is the name's first letter in upper case, or a star when there is
                // no name.
                var fallback = !string.IsNullOrEmpty(name) ? name.Substring(0, 1).ToUpperInvariant() : "★";
                var def = HeroDefinitionLoader.GetHero(h.HeroDefId);
                var portrait = StarwardenArtLoader.CreateFramedPortrait(
                    h.HeroDefId, StarwardenArtType.Icon, new Vector2(14, 14), def?.Rarity ?? HeroRarity.Iron, def?.Class ?? HeroClass.Blade, false, fallback, name, 1, 2);
                heroRow.AddChild(portrait);
                heroIcons.Add(portrait);
                shown++;
            }
        }

        var (resolvedName, isCamp) = ResolveTargetCampInfo(m.TargetId, m.TargetName, m.TargetType);

        return new ActiveVisualMarch
        {
            MarchId = m.Id,
            TargetId = m.TargetId,
            TargetType = m.TargetType ?? string.Empty,
            TargetName = resolvedName,
            IsCampMarch = isCamp,
            IsDarkIncursion = m.IsDarkIncursion || m.IncursionId.HasValue,
            IncursionId = m.IncursionId,
            IsVoidHerald = m.IsVoidHerald,
            HostPower = m.HostPower,
            ArrivesUtc = m.ArrivesUtc,
            Start = new Vector2(m.StartX, m.StartY),
            Target = new Vector2(m.TargetX, m.TargetY),
            Current = startPos,
            State = m.State,
            Type = m.MarchType,
            UnitCount = m.UnitCount,
            CommanderName = m.CommanderName,
            Line = line,
            Icon = icon,
            Label = label,
            Container = container,
            HeroIcons = heroIcons
        };
    }

    /// <summary>
    /// Incursions take their own branch and return early. For other marches the style is picked by
    /// type, then by camp target, and a returning state overrides both. It only reads the record's
    /// fields and writes the nodes.
    /// </summary>
    private void UpdateVisualAppearance(ActiveVisualMarch v)
    {
        Color themeColor;
        string typeLabel;
        if (v.IsDarkIncursion)
        {
            themeColor = v.IsVoidHerald ? new Color(0.96f, 0.22f, 0.88f) : new Color(0.74f, 0.26f, 0.98f);
            v.Line.Width = v.IsVoidHerald ? 5.5f : 4.2f;
            v.Icon.Size = v.IsVoidHerald ? new Vector2(24, 24) : new Vector2(20, 20);
            // Recentres the resized icon on the origin; a 24-pixel icon sits at (-12,-12).
            v.Icon.Position = -v.Icon.Size * 0.5f;
            string clock = "";
            if (v.ArrivesUtc.HasValue)
            {
                // Seconds left, rounded up and clamped at zero. Example: 125.3 s left gives 126,
                // shown as "02:06"; a past arrival time shows "00:00".
                int sec = Math.Max(0, (int)Math.Ceiling((v.ArrivesUtc.Value - DateTime.UtcNow).TotalSeconds));
                clock = $" · {sec / 60:00}:{sec % 60:00}";
            }
            string title = v.IsVoidHerald ? "👁️ VOID HERALD SIEGE" : "💜 Voidspawn Host";
            string targetLine = !string.IsNullOrEmpty(v.TargetName) ? " → " + v.TargetName : "";
            v.Icon.Color = themeColor;
            v.Line.DefaultColor = new Color(themeColor.R, themeColor.G, themeColor.B, 0.85f);
            v.Label.Text = $"{title}{targetLine} ({v.UnitCount:N0}){clock}";
            v.Label.AddThemeColorOverride("font_color", new Color(0.95f, 0.72f, 1.0f));
            return;
        }

        // Gather, Rally and Scout are checked before the camp test, so a camp march of those types
        // keeps its type label.
        if (v.Type == MarchType.Gather)
        {
            themeColor = new Color(0.20f, 0.85f, 0.35f); // Emerald green
            typeLabel = v.State == MarchState.Gathering ? "🚜 Harvesting" : "🌾 Gathering";
        }
        else if (v.Type == MarchType.Rally)
        {
            themeColor = new Color(0.95f, 0.35f, 0.20f); // Crimson red
            typeLabel = "🚩 RALLY";
        }
        else if (v.Type == MarchType.Scout)
        {
            themeColor = new Color(0.95f, 0.78f, 0.22f); // Gold
            typeLabel = "🕵️ Scouts";
        }
        else if (v.IsCampMarch && !string.IsNullOrEmpty(v.TargetName))
        {
            // Camp siege is labelled with the target's name.
            themeColor = new Color(0.20f, 0.65f, 1.00f);
            typeLabel = "⚔️ " + v.TargetName;
        }
        else
        {
            themeColor = new Color(0.20f, 0.65f, 1.00f); // Arctic blue
            typeLabel = "⚔️ Attack";
        }

        // Returning state overrides style
        if (v.State == MarchState.ReturningHome)
        {
            // Any returning march gets this label and colour whatever its type; camp marches say
            // they carry rewards.
            typeLabel = v.IsCampMarch ? "↩️ Returning (carrying rewards)" : "↩️ Returning";
            themeColor = new Color(0.85f, 0.75f, 0.20f); // Amber gold result color
        }

        v.Icon.Color = themeColor;
        // The path line takes the theme colour at 0.72 alpha, against 0.85 for incursions.
        v.Line.DefaultColor = new Color(themeColor.R, themeColor.G, themeColor.B, 0.72f);

        string bridgePostfix = !string.IsNullOrEmpty(v.CrossingBridgeName) ? " · 🌉 " + v.CrossingBridgeName : "";
        v.Label.Text = $"{typeLabel} ({v.UnitCount:N0}){bridgePostfix}";
    }

    /// <summary>
    /// Transitions an active attack march into a returning march, updating colors and destinations.
    /// </summary>
    public void SetMarchReturning(int marchId = 0, int survivingUnits = -1)
    {
        // Only fields on the stored objects change here, not dictionary entries, so the
        // enumeration stays valid. A marchId of zero or below turns every march that is marching
        // or gathering; a negative survivingUnits keeps the old count.
        foreach (var (_, v) in _marches)
        {
            if (marchId <= 0 || v.MarchId == marchId)
            {
                if (v.State == MarchState.MarchingToTarget || v.State == MarchState.Gathering)
                {
                    v.State = MarchState.ReturningHome;
                    if (survivingUnits >= 0)
                    {
                        v.UnitCount = survivingUnits;
                    }
                    // The route is rebuilt from target to start, and the bridge name is replaced
                    // outright rather than kept as SyncMarches does.
                    var (wps, _, bridge) = WorldMapGenerator.FindMarchPath(
                        v.Target.X, v.Target.Y, 
                        v.Start.X, v.Start.Y 
                    );
                    v.Waypoints = wps;
                    v.CrossingBridgeName = bridge;
                    UpdateVisualAppearance(v);
                }
            }
        }
    }

    public void RemoveMarchVisual(int marchId)
    {
        // For an unknown id, the first returning march in dictionary order is removed instead;
        // when none is returning, nothing happens.
        if (_marches.TryGetValue(marchId, out var v))
        {
            v.Container.QueueFree();
            _marches.Remove(marchId);
        }
        else
        {
            // Unknown id: remove the first returning march instead
            if (_marches.Count > 0)
            {
                var v2 = System.Linq.Enumerable.FirstOrDefault(_marches.Values, m => m.State == MarchState.ReturningHome);
                if (v2 != null)
                {
                    v2.Container.QueueFree();
                    _marches.Remove(v2.MarchId);
                }
            }
        }
    }

    public override void _Process(double delta)
    {
        var toRemove = new List<int>();

        // Runs once per frame; markers that reach home are collected and freed after the loop.
        foreach (var (_, v) in _marches)
        {
            if (v.IsDarkIncursion && v.ArrivesUtc.HasValue)
            {
                // Refreshes the incursion countdown every frame in the same format as
                // UpdateVisualAppearance.
                int sec = Math.Max(0, (int)Math.Ceiling((v.ArrivesUtc.Value - DateTime.UtcNow).TotalSeconds));
                string title = v.IsVoidHerald ? "👁️ VOID HERALD SIEGE" : "💜 Voidspawn Host";
                string targetLine = !string.IsNullOrEmpty(v.TargetName) ? " → " + v.TargetName : "";
                v.Label.Text = $"{title}{targetLine} ({v.UnitCount:N0}) · {sec / 60:00}:{sec % 60:00}";
            }

            if (v.State == MarchState.Gathering)
            {
                // A gathering marker is pinned to its target with no path line, and its icon turns
                // at 2 radians per second; continue skips the movement code.
                v.Container.Position = v.Target;
                v.Line.ClearPoints();
                // Gathering rotation effect
                v.Icon.Rotation += (float)delta * 2.0f;
                continue;
            }

            // Markers in any other state are left where they are.
            if (v.State == MarchState.MarchingToTarget || v.State == MarchState.ReturningHome)
            {
                // The route lists run from start to target when marching and from target to start
                // when returning, so this destination matches the route's last point.
                Vector2 targetPos = v.State == MarchState.MarchingToTarget ? v.Target : v.Start;
                float moveDist = MarchSpeed * (float)delta;

                if (v.Waypoints != null && v.Waypoints.Count >= 2)
                {
                    // Find segment closest to current position
                    int bestSegIndex = 0;
                    float bestDist = float.MaxValue;
                    // Projects the marker onto each segment, with t clamped to 0..1, and keeps the
                    // nearest one. Example: segment (0,0)-(100,0) and marker (30,5) give t 0.3,
                    // projection (30,0) and squared distance 25. Segments shorter than 0.1 use
                    // their first point.
                    for (int i = 0; i < v.Waypoints.Count - 1; i++)
                    {
                        var p1 = new Vector2(v.Waypoints[i].X, v.Waypoints[i].Y);
                        var p2 = new Vector2(v.Waypoints[i + 1].X, v.Waypoints[i + 1].Y);
                        var seg = p2 - p1;
                        float lenSq = seg.LengthSquared();
                        float t = lenSq > 0.01f ? Mathf.Clamp((v.Container.Position - p1).Dot(seg) / lenSq, 0f, 1f) : 0f;
                        var proj = p1 + seg * t;
                        float d = v.Container.Position.DistanceSquaredTo(proj);
                        // Strict less-than means a tie keeps the earlier segment.
                        if (d < bestDist)
                        {
                            bestDist = d;
                            bestSegIndex = i;
                        }
                    }

                    // Loop condition: we want to walk along path towards the target waypoint index
                    Vector2 nextWaypoint = new Vector2(v.Waypoints[Math.Min(bestSegIndex + 1, v.Waypoints.Count - 1)].X, 
                                                       v.Waypoints[Math.Min(bestSegIndex + 1, v.Waypoints.Count - 1)].Y);
                    
                    // Check if we reached the nextWaypoint
                    if (v.Container.Position.DistanceTo(nextWaypoint) <= moveDist && bestSegIndex + 2 < v.Waypoints.Count)
                    {
                        // Within one step of the segment end, with another segment left, the
                        // marker aims at the following waypoint so it does not stall on the
                        // corner.
                        bestSegIndex++;
                        nextWaypoint = new Vector2(v.Waypoints[bestSegIndex + 1].X, v.Waypoints[bestSegIndex + 1].Y);
                    }

                    // Arrival is tested against the final destination, not the next waypoint.
                    if (v.Container.Position.DistanceTo(targetPos) > moveDist)
                    {
                        var direction = (nextWaypoint - v.Container.Position).Normalized();
                        v.Container.Position += direction * moveDist;

                        // Dynamically draw the path line
                        v.Line.ClearPoints();
                        // The line is a child of the container, so its points are local: each
                        // waypoint minus the container position, drawn after the move so it starts
                        // at the new spot.
                        v.Line.AddPoint(Vector2.Zero); // current local pos
                        for (int i = bestSegIndex + 1; i < v.Waypoints.Count; i++)
                        {
                            var wp = new Vector2(v.Waypoints[i].X, v.Waypoints[i].Y);
                            v.Line.AddPoint(wp - v.Container.Position);
                        }
                    }
                    else
                    {
                        // A marker that has reached its target stays there until the server
                        // changes its state; one that has reached home is queued for removal.
                        v.Container.Position = targetPos;
                        v.Line.ClearPoints();
                        if (v.State == MarchState.ReturningHome)
                        {
                            toRemove.Add(v.MarchId);
                        }
                    }
                }
                else
                {
                    // Fallback simple lerp
                    var direction = (targetPos - v.Container.Position).Normalized();
                    // Used when fewer than two waypoints are held: a straight step toward the
                    // destination with a two-point line.
                    if (v.Container.Position.DistanceTo(targetPos) > moveDist)
                    {
                        v.Container.Position += direction * moveDist;

                        // Draw dynamic path line from marker to target
                        v.Line.ClearPoints();
                        v.Line.AddPoint(Vector2.Zero); // local coordinates inside Container
                        v.Line.AddPoint(targetPos - v.Container.Position);
                    }
                    else
                    {
                        // Reached destination
                        v.Container.Position = targetPos;
                        v.Line.ClearPoints();
                        
                        if (v.State == MarchState.ReturningHome)
                        {
                            toRemove.Add(v.MarchId);
                        }
                    }
                }
            }
        }

        // Removal waits until after the loop because the dictionary cannot change while it is
        // being enumerated.
        foreach (var id in toRemove)
        {
            if (_marches.TryGetValue(id, out var v))
            {
                v.Container.QueueFree();
                _marches.Remove(id);
            }
        }
    }

    /// <summary>
    /// Holds one march's data and the nodes that draw it; Container is the parent of Line, Icon,
    /// Label and the hero row, so freeing it removes them all.
    /// </summary>
    private class ActiveVisualMarch
    {
        public int MarchId;
        public int TargetId;
        public string TargetType = string.Empty;
        public string TargetName = string.Empty;
        public bool IsCampMarch;
        public bool IsDarkIncursion;
        public long? IncursionId;
        public bool IsVoidHerald;
        public long HostPower;
        public DateTime? ArrivesUtc;
        public Vector2 Start;
        public Vector2 Target;
        public Vector2 Current;
        public MarchState State;
        public MarchType Type;
        public int UnitCount;
        public string CommanderName;
        public Line2D Line;
        public ColorRect Icon;
        public Label Label;
        public Node2D Container;
        public List<Control> HeroIcons = new();
        /// <summary>
        /// Starts empty, so the fewer-than-two check in SyncMarches computes a route for a newly
        /// created marker.
        /// </summary>
        public List<MarchWaypointDto> Waypoints = new();
        public string? CrossingBridgeName;
    }
}
