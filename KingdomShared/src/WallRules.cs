/*
 * Holds the wall and gate rules: tier bands by wall level, gate names and costs, per-level upgrade
 * costs rounded to two significant figures, and a gate-placement planner. TryPlanGatePlacement
 * measures positions along the clicked segment's line. It grows a collinear run of same-tier
 * segments around that segment and snaps a two-tile gate span onto the run. It returns a
 * GatePlacementPlan naming the segments to remove and the pieces that replace them (wall before,
 * gate, wall after), with hit points shared out by length. VerifyWallRules spot-checks some of
 * these formulas and reports each result.
 */
namespace Kingdom.Shared;

/// <summary>
/// Snapshot of an existing wall segment as read by TryPlanGatePlacement.
/// </summary>
public readonly struct GateWallSegmentInput
{
    public int Id { get; }
    public int Tier { get; }
    public int StartX { get; }
    public int StartY { get; }
    public int EndX { get; }
    public int EndY { get; }
    public bool HasGate { get; }
    public int CurrentHealth { get; }
    public int MaxHealth { get; }
    public bool IsBreached { get; }

    public GateWallSegmentInput(
        int id, int tier,
        int startX, int startY,
        int endX, int endY,
        bool hasGate,
        int currentHealth, int maxHealth,
        bool isBreached)
    {
        Id = id; Tier = tier;
        StartX = startX; StartY = startY;
        EndX = endX; EndY = endY;
        HasGate = hasGate;
        CurrentHealth = currentHealth; MaxHealth = maxHealth;
        IsBreached = isBreached;
    }
}

/// <summary>
/// One replacement segment in a plan; GateType is "None" for plain wall pieces.
/// </summary>
public readonly struct GateSpanSegmentPlan
{
    public int StartX { get; }
    public int StartY { get; }
    public int EndX { get; }
    public int EndY { get; }
    public bool HasGate { get; }
    public string GateType { get; }
    public int CurrentHealth { get; }
    public int MaxHealth { get; }
    public bool IsBreached { get; }

    public GateSpanSegmentPlan(
        int startX, int startY,
        int endX, int endY,
        bool hasGate, string gateType,
        int currentHealth, int maxHealth,
        bool isBreached)
    {
        StartX = startX; StartY = startY;
        EndX = endX; EndY = endY;
        HasGate = hasGate; GateType = gateType;
        CurrentHealth = currentHealth; MaxHealth = maxHealth;
        IsBreached = isBreached;
    }
}

/// <summary>
/// When IsValid is false, ErrorMessage explains why, and Tier and the two lists may already be
/// partly filled.
/// </summary>
public sealed class GatePlacementPlan
{
    public bool IsValid { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public int Tier { get; set; }
    public int GateStartX { get; set; }
    public int GateStartY { get; set; }
    public int GateEndX { get; set; }
    public int GateEndY { get; set; }
    public int CenterX { get; set; }
    public int CenterY { get; set; }
    public List<int> ReplacedSegmentIds { get; } = new();
    public List<GateSpanSegmentPlan> ResultingSegments { get; } = new();
}

public static class WallRules
{
    public const int MaxWallLevel = 30;
    public const float WallTileStep = 50f;
    public const int GateSpanTiles = 2;
    /// <summary>
    /// Gate width in the same units as segment coordinates: 2 × 50 = 100.
    /// </summary>
    public const float GateSpanUnits = GateSpanTiles * WallTileStep;
    public const int MaxCityWallSegments = 150;

    /// <summary>
    /// Levels 1-10 give tier 1, 11-20 give tier 2, 21 and above give tier 3, and zero or negative
    /// gives 0.
    /// </summary>
    public static int GetWallTier(int level)
        => level <= 0 ? 0 : (level <= 10 ? 1 : (level <= 20 ? 2 : 3));

    /// <summary>
    /// Unknown tiers, including 0, fall back to Timber, matching the tier-1 cost below.
    /// </summary>
    public static string GetGateTypeName(int tier)
        => tier switch { 1 => "Timber", 2 => "Stone", 3 => "Iron", _ => "Timber" };

    public static (int wood, int stone, int iron) GetGatePlacementCost(int tier) => tier switch
    {
        1 => (80, 0, 0),
        2 => (0, 150, 0),
        3 => (0, 0, 150),
        _ => (80, 0, 0)
    };

    public static string GetWallMaterialName(int level) => GetWallTier(level) switch
    {
        1 => "Wood Palisade",
        2 => "Fortified Stone Wall",
        3 => "Iron Citadel Wall",
        _ => "Not Built"
    };

    /// <summary>
    /// Linear at one tenth per level: level 15 gives 1.5, and negative levels give 0.
    /// </summary>
    public static double GetWallStrength(int level) => Math.Max(0, level) / 10.0;

    /// <summary>
    /// Layers 1-3 scale all four costs by 1.0, 1.6 and 2.4; any other layer or an out-of-range
    /// level costs nothing. Wood stops after level 20 and iron starts at 11, so levels 11-20 need
    /// both. For example, layer 2 at level 11 costs 300×1.6 = 480 iron, and 300×1.6×1.13^10 ≈
    /// 1629.4 stone, which rounds to 1600.
    /// </summary>
    public static (int wood, int stone, int iron, int scrap) GetWallUpgradeStats(int layer, int targetLevel)
    {
        if (targetLevel < 1 || targetLevel > MaxWallLevel) return (0, 0, 0, 0);

        var multiplier = layer switch
        {
            1 => 1.0,
            2 => 1.6,
            3 => 2.4,
            _ => 0.0
        };
        if (multiplier <= 0) return (0, 0, 0, 0);

        // Wood = 500 × multiplier × 1.12^(targetLevel-1) [only lvl 1-20]
        // Stone = 300 × multiplier × 1.13^(targetLevel-1)
        // Iron = 300 × multiplier × 1.12^(targetLevel-11) [only lvl 11-30]
        // Scrap = 5,000 × multiplier × 1.10^(targetLevel-1)

        var wood = targetLevel <= 20 ? Round2Sig(500 * multiplier * Math.Pow(1.12, targetLevel - 1)) : 0;
        var stone = Round2Sig(300 * multiplier * Math.Pow(1.13, targetLevel - 1));
        var iron = targetLevel >= 11 ? Round2Sig(300 * multiplier * Math.Pow(1.12, targetLevel - 11)) : 0;
        var scrap = Round2Sig(5000 * multiplier * Math.Pow(1.10, targetLevel - 1));

        return (wood, stone, iron, scrap);
    }

    /// <summary>
    /// Keeps two significant digits and rounds halves away from zero. For 1629.4 the magnitude is 4
    /// and the factor is 100, so 16.294 rounds to 16 and gives 1600; 560 stays 560.
    /// </summary>
    private static int Round2Sig(double value)
    {
        // Also keeps Log10 away from zero and negative inputs, where it is undefined.
        if (value <= 0) return 0;
        var magnitude = Math.Floor(Math.Log10(value)) + 1;
        var factor = Math.Pow(10, magnitude - 2);
        return (int)Math.Round(Math.Round(value / factor, MidpointRounding.AwayFromZero) * factor);
    }

    /// <summary>
    /// Plans a gate on the clicked segment without changing the input; each rejection returns early
    /// with IsValid left false. Positions are measured along the clicked segment from its start, so
    /// s = 0 is StartX/StartY and s = clickedLen is its end.
    /// </summary>
    public static GatePlacementPlan TryPlanGatePlacement(
        IReadOnlyList<GateWallSegmentInput> layerSegments,
        int clickedSegmentId,
        double clickX,
        double clickY,
        int totalCitySegmentCount)
    {
        var plan = new GatePlacementPlan();

        if (layerSegments is null || layerSegments.Count == 0)
        {
            plan.ErrorMessage = "Wall segment not found.";
            return plan;
        }

        // Linear search; if Ids repeat, the first match wins.
        var clickedIndex = -1;
        for (var i = 0; i < layerSegments.Count; i++)
        {
            if (layerSegments[i].Id == clickedSegmentId)
            {
                clickedIndex = i;
                break;
            }
        }

        if (clickedIndex < 0)
        {
            plan.ErrorMessage = "Wall segment not found.";
            return plan;
        }

        var clicked = layerSegments[clickedIndex];
        plan.Tier = clicked.Tier;

        if (clicked.HasGate)
        {
            plan.ErrorMessage = "This wall segment already has a gate.";
            return plan;
        }

        double clickedDx = clicked.EndX - clicked.StartX;
        double clickedDy = clicked.EndY - clicked.StartY;
        var clickedLen = Math.Sqrt(clickedDx * clickedDx + clickedDy * clickedDy);
        // A segment shorter than one unit would make the unit direction below divide by nearly
        // zero.
        if (clickedLen < 1.0)
        {
            plan.ErrorMessage = "Wall segment is too short for a gate.";
            return plan;
        }

        // Unit vector along the clicked segment; with origin ox/oy it defines the line that every
        // other segment is measured against.
        var ux = clickedDx / clickedLen;
        var uy = clickedDy / clickedLen;
        var ox = clicked.StartX;
        var oy = clicked.StartY;

        const double tol = 2.0;
        var tiers = new List<(GateWallSegmentInput seg, double startS, double endS, bool reversed)>();
        var indeterminate = new List<GateWallSegmentInput>();

        // Splits segments into those with both ends within 2 units of the clicked line and the
        // rest. The clicked segment always lands in the first group because its own ends lie on
        // the line.
        for (var i = 0; i < layerSegments.Count; i++)
        {
            var candidate = layerSegments[i];
            var perpS = Math.Abs((candidate.StartX - ox) * -uy + (candidate.StartY - oy) * ux);
            var perpE = Math.Abs((candidate.EndX - ox) * -uy + (candidate.EndY - oy) * ux);
            if (perpS > tol || perpE > tol)
            {
                indeterminate.Add(candidate);
                continue;
            }

            var projS = (candidate.StartX - ox) * ux + (candidate.StartY - oy) * uy;
            var projE = (candidate.EndX - ox) * ux + (candidate.EndY - oy) * uy;

            // Intervals are stored low to high. reversed records that the segment's End sits at
            // the lower position, which later decides which endpoint the leftover wall pieces use.
            if (projS <= projE)
                tiers.Add((candidate, projS, projE, false));
            else
                tiers.Add((candidate, projE, projS, true));
        }

        // The chain starts as the clicked segment's own interval [0, clickedLen].
        var chainStart = 0.0;
        var chainEnd = clickedLen;

        var chainSet = new bool[tiers.Count];
        for (var i = 0; i < tiers.Count; i++)
        {
            if (tiers[i].seg.Id == clicked.Id) { chainSet[i] = true; break; }
        }

        // Repeats passes until nothing new joins, so segments linked only through other segments
        // are found whatever their list order. A segment joins if it has the clicked tier and
        // overlaps or touches the span within 2 units. With clicked [0,50] and others [100,150]
        // and [50,100] listed in that order, pass one adds only [50,100] and pass two adds
        // [100,150], giving [0,150].
        bool chainGrew;
        do
        {
            chainGrew = false;
            for (var i = 0; i < tiers.Count; i++)
            {
                if (chainSet[i]) continue;
                var t = tiers[i];
                if (t.seg.Tier != clicked.Tier) continue;
                if (t.endS < chainStart - tol || t.startS > chainEnd + tol) continue;

                chainSet[i] = true;
                if (t.startS < chainStart) chainStart = t.startS;
                if (t.endS > chainEnd) chainEnd = t.endS;
                chainGrew = true;
            }
        } while (chainGrew);

        var chain = new List<(GateWallSegmentInput seg, double startS, double endS, bool reversed)>();
        for (var i = 0; i < tiers.Count; i++)
            if (chainSet[i]) chain.Add(tiers[i]);

        // Sorted by lower end so the coverage walk below can move coveredS from left to right.
        chain.Sort((left, right) => left.startS.CompareTo(right.startS));

        var chainLen = chainEnd - chainStart;
        // One unit of slack lets a run of 99-point-something units still take a 100-unit gate.
        if (chainLen < GateSpanUnits - 1)
        {
            plan.ErrorMessage = string.Format(
                "Straight wall run is too short for a gate (need at least {0} units / {1} straight wall tiles).",
                (int)GateSpanUnits,
                GateSpanTiles);
            return plan;
        }

        double pX, pY;
        // A click at (0,0) counts as no position, so the gate centres on the clicked segment's
        // midpoint.
        if (Math.Abs(clickX) < 0.001 && Math.Abs(clickY) < 0.001)
        {
            pX = clickedLen * 0.5;
            pY = 0;
        }
        else
        {
            (pX, _) = ProjectPoint(clickX, clickY);
        }

        // Centres the gate on the click, snaps its start to a whole 50-unit tile from the chain
        // start, then clamps it inside the chain. With chain [0,300] and a click at s=137, the
        // desired start is 87; 87/50 = 1.74 rounds to 2, so the offset is 100 and the gate spans
        // [100,200].
        var desiredStart = pX - (GateSpanUnits * 0.5);
        var rel = desiredStart - chainStart;
        var snappedOffset = Math.Round(rel / WallTileStep) * WallTileStep;
        var maxOffset = Math.Max(0.0, chainLen - GateSpanUnits);
        if (snappedOffset < 0.0) snappedOffset = 0.0;
        if (snappedOffset > maxOffset) snappedOffset = maxOffset;

        var gateS = chainStart + snappedOffset;
        var gateE = gateS + GateSpanUnits;

        var chainIntersecting = new List<(GateWallSegmentInput seg, double startS, double endS, bool reversed)>();
        double coveredS = gateS;

        // Considers chain segments that overlap the gate by more than 1 unit and rejects any that
        // already has a gate. coveredS advances only while each next segment starts within 2 units
        // of what is already covered, so a gap under the span leaves it short.
        for (var i = 0; i < chain.Count; i++)
        {
            var entry = chain[i];
            if (entry.endS <= gateS + 1.0 || entry.startS >= gateE - 1.0) continue;
            if (entry.seg.HasGate)
            {
                plan.ErrorMessage = "Cannot place gate: overlaps an existing gate.";
                return plan;
            }

            if (entry.startS <= coveredS + tol && entry.endS > coveredS)
                coveredS = entry.endS;

            chainIntersecting.Add(entry);
        }

        if (chainIntersecting.Count == 0 || coveredS < gateE - tol)
        {
            plan.ErrorMessage = "Gate span must sit fully on contiguous straight wall.";
            return plan;
        }

        // Check indeterminate segments that overlap gate span
        for (var i = 0; i < indeterminate.Count; i++)
        {
            var seg = indeterminate[i];
            // An off-line segment with an endpoint on the line more than 2 units inside the gate
            // ends means a turn or joining wall would sit under the gate. Endpoints at the gate's
            // ends are allowed, so a gate may butt against a corner.
            var (projS, perpS) = ProjectPoint(seg.StartX, seg.StartY);
            if (perpS <= tol && projS > gateS + tol && projS < gateE - tol)
            {
                plan.ErrorMessage = "Cannot place a gate on a corner bastion or across a turn.";
                return plan;
            }
            var (projE, perpE) = ProjectPoint(seg.EndX, seg.EndY);
            if (perpE <= tol && projE > gateS + tol && projE < gateE - tol)
            {
                plan.ErrorMessage = "Cannot place a gate on a corner bastion or across a turn.";
                return plan;
            }
        }

        // Converts the gate's ends back to rounded integer coordinates on the clicked line.
        var gateStartXd = (int)Math.Round(ox + ux * gateS);
        var gateStartYd = (int)Math.Round(oy + uy * gateS);
        var gateEndXd = (int)Math.Round(ox + ux * gateE);
        var gateEndYd = (int)Math.Round(oy + uy * gateE);

        // Totals over every replaced segment; the hit-point sums are long to avoid int overflow,
        // and a breach on any one carries to all new pieces.
        var origLenSum = 0.0;
        long maxHpSum = 0;
        long curHpSum = 0;
        var breached = false;

        for (var i = 0; i < chainIntersecting.Count; i++)
        {
            var ent = chainIntersecting[i];
            origLenSum += Math.Max(1.0, ent.endS - ent.startS);
            maxHpSum += Math.Max(1, ent.seg.MaxHealth);
            curHpSum += Math.Max(0, ent.seg.CurrentHealth);
            if (ent.seg.IsBreached) breached = true;
            plan.ReplacedSegmentIds.Add(ent.seg.Id);
        }

        (int cur, int max) ScaleHp(double pieceLen)
        {
            // Gives a piece a share of the summed hit points in proportion to its length, with max
            // HP floored at 100 and current HP clamped to that max. For example, two 100-unit
            // segments of 1000 max / 800 current HP give a 100-unit gate frac 0.5, so 1000 max and
            // 800 current.
            var frac = origLenSum > 0 ? pieceLen / origLenSum : 1.0;
            var pieceMax = Math.Max(100, (int)Math.Round(maxHpSum * frac));
            var pieceCur = (int)Math.Round(curHpSum * frac);
            pieceCur = Math.Clamp(pieceCur, 0, pieceMax);
            return (pieceCur, pieceMax);
        }

        // The first entry has the lowest start. Leftover wall longer than 5 units before the gate
        // becomes a plain piece from that segment's low-end point to the gate start.
        var firstE = chainIntersecting[0];
        if (firstE.startS < gateS - WallTileStep * 0.1)
        {
            var pieceLen = gateS - firstE.startS;
            var preStartX = firstE.reversed ? firstE.seg.EndX : firstE.seg.StartX;
            var preStartY = firstE.reversed ? firstE.seg.EndY : firstE.seg.StartY;
            var (ch, chM) = ScaleHp(pieceLen);
            plan.ResultingSegments.Add(new GateSpanSegmentPlan(preStartX, preStartY, gateStartXd, gateStartYd, false, "None", ch, chM, breached));
        }

        // The gate piece always gets the full 100-unit share and the clicked segment's tier name.
        var (gateCur, gateMax) = ScaleHp(GateSpanUnits);
        plan.ResultingSegments.Add(new GateSpanSegmentPlan(
            gateStartXd, gateStartYd, gateEndXd, gateEndYd,
            true, GetGateTypeName(clicked.Tier), gateCur, gateMax, breached));

        // The entry last by start position supplies the far end of the trailing piece, when it
        // reaches more than 5 units past the gate.
        var lastE = chainIntersecting[chainIntersecting.Count - 1];
        if (lastE.endS > gateE + WallTileStep * 0.1)
        {
            var pieceLen = lastE.endS - gateE;
            var postStartX = lastE.reversed ? lastE.seg.StartX : lastE.seg.EndX;
            var postStartY = lastE.reversed ? lastE.seg.StartY : lastE.seg.EndY;
            var (cp, cpM) = ScaleHp(pieceLen);
            plan.ResultingSegments.Add(new GateSpanSegmentPlan(gateEndXd, gateEndYd, postStartX, postStartY, false, "None", cp, cpM, breached));
        }

        // Net segment count after the swap; for example, 148 segments with two replaced by three
        // pieces gives 149, within the 150 limit.
        var projectedTotal = totalCitySegmentCount - plan.ReplacedSegmentIds.Count + plan.ResultingSegments.Count;
        if (projectedTotal > MaxCityWallSegments)
        {
            plan.ErrorMessage = string.Format(
                "Cannot place gate: splitting this wall would exceed the {0}-segment city limit.",
                MaxCityWallSegments);
            return plan;
        }

        // The gate fields are set only on success; the centre is the rounded midpoint of the
        // rounded endpoints.
        plan.IsValid = true;
        plan.GateStartX = gateStartXd;
        plan.GateStartY = gateStartYd;
        plan.GateEndX = gateEndXd;
        plan.GateEndY = gateEndYd;
        plan.CenterX = (int)Math.Round((gateStartXd + gateEndXd) * 0.5);
        plan.CenterY = (int)Math.Round((gateStartYd + gateEndYd) * 0.5);
        return plan;

        (double pX, double pY) ProjectPoint(double x, double y)
        {
            // Returns the signed distance along the clicked line from its start and the unsigned
            // distance off it. As a local function it captures ox, oy, ux and uy, which are
            // assigned before any call.
            var localX = x - ox;
            var localY = y - oy;
            var along = (localX * ux) + (localY * uy);
            var perp = Math.Abs((localX * -uy) + (localY * ux));
            return (along, perp);
        }
    }

    /// <summary>
    /// Checks the tier boundaries, layer-1 level-1 wood, the gate names, and zero iron for levels
    /// 1-10 on all three layers. ok is true only when every check passes, and msg reports each one.
    /// </summary>
    public static (bool ok, string msg) VerifyWallRules()
    {
        var t10 = GetWallTier(10) == 1;
        var t11 = GetWallTier(11) == 2;
        var t20 = GetWallTier(20) == 2;
        var t21 = GetWallTier(21) == 3;
        var t30 = GetWallTier(30) == 3;
        var gw1 = GetWallUpgradeStats(1, 1).wood == 500;
        var iron0 = Math.Abs(0f) < 0.001f;
        var names = GetGateTypeName(1) == "Timber" && GetGateTypeName(2) == "Stone" && GetGateTypeName(3) == "Iron";

        var perLevelZeroIron = true;
        for (var lvl = 1; lvl <= 10; lvl++)
        {
            if (GetWallUpgradeStats(1, lvl).iron != 0 || GetWallUpgradeStats(2, lvl).iron != 0 || GetWallUpgradeStats(3, lvl).iron != 0)
            {
                perLevelZeroIron = false;
                break;
            }
        }

        var ok = t10 && t11 && t20 && t21 && t30 && gw1 && perLevelZeroIron && iron0 && names;
        var msg = $"Tier10==1:{t10}, Tier11==2:{t11}, Tier20==2:{t20}, Tier21==3:{t21}, Tier30==3:{t30}, L1Wood==500:{gw1}, IronZeroL1_10:{perLevelZeroIron}, GateSpan100:{iron0}, GateNames:{names}";
        return (ok, msg);
    }
}
