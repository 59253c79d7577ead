/*
 * Builds the detailed battle report shown on the client from one report JSON element. It starts
 * from the fields of `ParseReportSummaryElement`, then overrides and adds to them using embedded
 * JSON strings (defender snapshot, attacker snapshot, combat result, rewards), local camp and hero
 * definitions, and the local hero roster. Each embedded string is parsed inside its own try block
 * with an empty catch, so a malformed one leaves whatever was gathered before it. The steps depend
 * on their order: the camp lookup needs the camp type from the defender snapshot, the EXP split
 * needs the heroes and result, and the power figure, Void Aura note and tips read the hero and
 * troop rows already built.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Kingdom.Shared.Heroes;
using Kingdom.Client.World;

public partial class NetworkClient : Node
{
    /// <summary>
    /// Returns a fully populated detail for one report element; `fallbackId` becomes the Id only
    /// when the summary yields a non-positive Id. Field lookups pass both snake_case and camelCase
    /// key spellings, so either server naming is read.
    /// </summary>
    private ClientBattleReportDetail ParseReportDetailElement(JsonElement el, int fallbackId)
    {
        // The summary values act as defaults; later blocks replace them when richer data is
        // present, for example the result JSON replacing Victory and the loss counts.
        ClientBattleReportSummary summary = ParseReportSummaryElement(el);
        var d = new ClientBattleReportDetail
        {
            Id = summary.Id > 0 ? summary.Id : fallbackId,
            ReportGuid = summary.ReportGuid,
            CampTypeId = summary.CampTypeId,
            CampDisplayName = summary.CampDisplayName,
            Level = summary.Level,
            Outcome = summary.Outcome,
            Victory = summary.Victory,
            FirstClear = summary.FirstClear,
            IsRead = summary.IsRead,
            IsFavorite = summary.IsFavorite,
            ShareToken = summary.ShareToken,
            RewardsCredited = GetJsonBool(el, false, "rewards_credited", "rewardsCredited"),
            PlayerTroopsLost = summary.PlayerTroopsLost,
            EnemyTroopsDefeated = summary.EnemyTroopsDefeated,
            ExpGained = summary.ExpGained,
            CreatedUtc = summary.CreatedUtc
        };

        // March / camp IDs
        int cid = GetJsonInt(el, 0, "camp_id", "campId");
        // Only positive IDs are assigned, so a missing or zero `camp_id` or `march_id` leaves the
        // property at its default.
        if (cid > 0) d.CampId = cid;
        int mid = GetJsonInt(el, 0, "march_id", "marchId");
        if (mid > 0) d.MarchId = mid;

        // Parse defender snapshot (camp info)
        string defJson = GetJsonString(el, "defender_snapshot_json", "defenderSnapshotJson");
        // The defender snapshot can refine the camp type and level. A parse failure is swallowed
        // and the summary values stay.
        if (!string.IsNullOrWhiteSpace(defJson))
        {
            try
            {
                using var defDoc = JsonDocument.Parse(defJson);
                var defRoot = defDoc.RootElement;
                string campType = GetJsonString(defRoot, "camp", "campTypeId");
                if (!string.IsNullOrEmpty(campType)) d.CampTypeId = campType;
                // The current level is passed as the default, and only a positive value replaces
                // it, so a missing or zero level keeps the summary level.
                int lvlDef = GetJsonInt(defRoot, d.Level, "level");
                if (lvlDef > 0) d.Level = lvlDef;
            }
            catch { }
        }

        // The camp definition is looked up only after the defender snapshot may have changed
        // `CampTypeId`. An empty type skips the lookup and yields null.
        CampDefinition? camp = !string.IsNullOrEmpty(d.CampTypeId)
            ? CampDefinitionLoader.GetCamp(d.CampTypeId)
            : null;

        // A known camp supplies the display name, Void Aura tier and enemy power. Without one, a
        // blank name or the generic "Battle" is shown as "PvE Camp".
        if (camp != null)
        {
            d.CampDisplayName = camp.DisplayName;
            d.VoidAuraLevel = camp.VoidAuraLevel;
            d.EnemyPower = StaminaRules.GetEnemyPower(camp, d.Level);
        }
        else if (string.IsNullOrWhiteSpace(d.CampDisplayName) || d.CampDisplayName == "Battle")
        {
            d.CampDisplayName = "PvE Camp";
        }

        d.RecommendedPower = CampRules.RecommendedPower(d.Level);
        // Covers an unknown camp or a non-positive result from `StaminaRules`. Example: a
        // recommended power of 11500 gives an enemy power of 10000.
        if (d.EnemyPower <= 0) d.EnemyPower = d.RecommendedPower / 1.15;

        // Parse attacker snapshot (heroes + troops)
        var snapHeroes = new List<MarchHeroSnapshot>();
        // Troop counts from the attacker snapshot, keyed by type. They decide which troop-row
        // source is used further down.
        var snapTroops = new Dictionary<TroopType, int>();
        string attJson = GetJsonString(el, "attacker_snapshot_json", "attackerSnapshotJson");
        if (!string.IsNullOrWhiteSpace(attJson))
        {
            try
            {
                using var attDoc = JsonDocument.Parse(attJson);
                var attRoot = attDoc.RootElement;
                // Heroes and troops share one try block, so an exception while deserializing the
                // heroes also skips the troop parsing.
                if (attRoot.TryGetProperty("heroes", out JsonElement hs) && hs.ValueKind == JsonValueKind.Array)
                {
                    // A JSON null array becomes an empty list, so later loops never see null.
                    snapHeroes = System.Text.Json.JsonSerializer.Deserialize<List<MarchHeroSnapshot>>(hs.GetRawText(), _jsonOptions) ?? new List<MarchHeroSnapshot>();
                }
                if (attRoot.TryGetProperty("troops", out JsonElement ts) && ts.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in ts.EnumerateObject())
                    {
                        // Keys are matched to `TroopType` case-insensitively. Unknown keys, and
                        // values that are non-integer or not positive, are dropped.
                        if (System.Enum.TryParse<TroopType>(prop.Name, true, out TroopType tt))
                        {
                            if (prop.Value.TryGetInt32(out int q) && q > 0)
                            {
                                snapTroops[tt] = q;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        // A separate copy, so the report's `UsedTroops` does not share the dictionary that the
        // troop-row logic below reads.
        d.UsedTroops = new Dictionary<TroopType, int>(snapTroops);
        d.UsedHeroIds = new List<string>();
        foreach (var sh in snapHeroes)
        {
            // Heroes with an empty id are left out of `UsedHeroIds`, but they still get a hero row
            // in the loop below.
            if (!string.IsNullOrEmpty(sh.HeroDefId)) d.UsedHeroIds.Add(sh.HeroDefId);
        }

        // Parse battle result
        CampCombatResult? res = null;
        string rJson = GetJsonString(el, "result_json", "resultJson");
        if (!string.IsNullOrWhiteSpace(rJson))
        {
            try
            {
                // If deserialization fails, `res` stays null and the outcome and loss figures from
                // the summary remain in effect.
                res = System.Text.Json.JsonSerializer.Deserialize<CampCombatResult>(rJson, _jsonOptions);
            }
            catch { }
        }

        if (res != null)
        {
            // The combat result takes precedence over the summary for the win flag, the outcome
            // and both loss counts.
            d.Victory = res.AttackerWon;
            d.Outcome = res.AttackerWon ? BattleOutcome.Victory : BattleOutcome.Defeat;
            d.PlayerTroopsLost = res.AttackerLost;
            d.EnemyTroopsDefeated = res.DefenderLost;
        }

        // Distribute EXP
        int expGained = d.ExpGained;
        // EXP is computed locally only when the summary reported none and the camp is known.
        // Example: ExpBase 100, ExpExponent 1.1, level 3 gives 100 × 1.21 = 121, and a defeat cuts
        // that to 24 (121 × 0.2 = 24.2, truncated).
        if (expGained <= 0 && camp != null)
        {
            expGained = (int)(camp.Rewards.ExpBase * Math.Pow(camp.Rewards.ExpExponent, Math.Max(0, d.Level - 1)));
            if (!d.Victory) expGained = (int)(expGained * 0.2);
            d.ExpGained = expGained;
        }

        // Party size is the snapshot hero count, otherwise the result's HeroStats count, otherwise
        // 1. `Math.Max` also keeps it at 1 when HeroStats is present but empty, which prevents
        // dividing by zero.
        int partySize = Math.Max(1, snapHeroes.Count > 0 ? snapHeroes.Count : res?.HeroStats?.Count ?? 1);
        // Integer division drops the remainder: 121 EXP across 3 heroes gives 40 each. With no
        // hero source at all, each share is 0.
        int expPerHero = snapHeroes.Count > 0 || (res != null && res.HeroStats?.Count > 0) ? expGained / partySize : 0;

        double totalHeroPower = 0;
        // Per-hero combat stats keyed by hero id, ignoring case. When an id repeats, the later
        // entry replaces the earlier one.
        var statByHeroId = new Dictionary<string, PerHeroBattleStat>(StringComparer.OrdinalIgnoreCase);
        if (res?.HeroStats != null)
        {
            foreach (var stat in res.HeroStats)
            {
                if (!string.IsNullOrEmpty(stat.HeroDefId))
                    statByHeroId[stat.HeroDefId] = stat;
            }
        }

        foreach (var sh in snapHeroes)
        {
            var def = HeroDefinitionLoader.GetHero(sh.HeroDefId);
            string name = HeroDefinitionLoader.GetHeroDisplayName(sh.HeroDefId);

            // Power is summed only over snapshot heroes; fallback hero rows add nothing. A hero
            // missing from the definitions is rated as Iron rarity.
            totalHeroPower += HeroStatCalculator.CalculatePower(sh.Stats, sh.Level, sh.Stars, def?.Rarity ?? HeroRarity.Iron);

            statByHeroId.TryGetValue(sh.HeroDefId, out PerHeroBattleStat? stat);
            bool fell = stat?.Fell ?? false;
            // A hero counts as weakened when the result says so, or when its snapshot Voidbane is
            // below the camp's aura tier. Example: tier 3 with Voidbane 2 is weakened.
            bool weakenedStat = (stat?.VoidWeakened == true) || (d.VoidAuraLevel > 0 && sh.VoidbaneRating < d.VoidAuraLevel);

            // Fallen heroes receive half their share, truncated: a share of 41 becomes 20.
            int heroExp = fell ? (int)(expPerHero * 0.5) : expPerHero;
            bool leveledUp = false;
            int displayLevel = sh.Level;
            var owned = HeroState.Instance?.CurrentRoster?.OwnedHeroes?.Find(x =>
                string.Equals(x.Id, sh.HeroDefId, StringComparison.OrdinalIgnoreCase));
            // If the local roster already shows a higher level than the snapshot, the level-up is
            // confirmed and that level is displayed. Otherwise a level-up is only predicted from
            // the EXP share, and the snapshot level is still displayed.
            if (owned != null && owned.Level > sh.Level)
            {
                leveledUp = true;
                displayLevel = owned.Level;
            }
            else if (heroExp >= HeroLevelRules.ExpToNext(sh.Level))
            {
                leveledUp = true;
            }

            // Stars below 1 are shown as 1. Damage and healing are rounded to whole numbers, and a
            // hero with no matching stat gets zeros.
            d.Heroes.Add(new ClientHeroReportEntry
            {
                HeroDefId = sh.HeroDefId,
                DisplayName = name,
                Level = displayLevel,
                Stars = sh.Stars > 0 ? sh.Stars : 1,
                VoidbaneRating = sh.VoidbaneRating,
                DamageDealt = (int)Math.Round(stat?.DamageDealt ?? 0),
                HealingDone = (int)Math.Round(stat?.HealingDone ?? 0),
                DamageTaken = (int)Math.Round(stat?.DamageTaken ?? 0),
                SkillCasts = stat?.Casts ?? 0,
                ExpGained = heroExp,
                LeveledUp = leveledUp,
                Fell = fell,
                WeakenedByVoidAura = weakenedStat
            });
        }

        // Second hero source, used only when the snapshot gave none. Rows come from the result
        // stats at level 1 and 1 star, with Voidbane taken from the definition (0 if unknown).
        if (d.Heroes.Count == 0 && res?.HeroStats != null)
        {
            foreach (var stat in res.HeroStats)
            {
                var def = HeroDefinitionLoader.GetHero(stat.HeroDefId);
                d.Heroes.Add(new ClientHeroReportEntry
                {
                    HeroDefId = stat.HeroDefId,
                    DisplayName = HeroDefinitionLoader.GetHeroDisplayName(stat.HeroDefId),
                    Level = 1,
                    Stars = 1,
                    VoidbaneRating = def?.VoidbaneRating ?? 0,
                    DamageDealt = (int)Math.Round(stat.DamageDealt),
                    HealingDone = (int)Math.Round(stat.HealingDone),
                    DamageTaken = (int)Math.Round(stat.DamageTaken),
                    SkillCasts = stat.Casts,
                    ExpGained = stat.Fell ? (int)(expPerHero * 0.5) : expPerHero,
                    LeveledUp = false,
                    Fell = stat.Fell,
                    WeakenedByVoidAura = stat.VoidWeakened
                });
            }
        }

        // Fallback to raw JSON heroStats when no heroes were parsed
        if (d.Heroes.Count == 0 && TryGetPropertyIgnoreCase(el, "heroStats", out JsonElement hsEl) && hsEl.ValueKind == JsonValueKind.Array)
        {
            // Third hero source, read from a raw `heroStats` array on the element itself. EXP and
            // the level-up flag are taken as stored rather than computed.
            foreach (JsonElement hs in hsEl.EnumerateArray())
            {
                string hid = GetJsonString(hs, "heroId", "heroDefId");
                var def = HeroDefinitionLoader.GetHero(hid);
                bool fell = GetJsonBool(hs, false, "fell");
                d.Heroes.Add(new ClientHeroReportEntry
                {
                    HeroDefId = hid,
                    DisplayName = HeroDefinitionLoader.GetHeroDisplayName(hid),
                    Level = 1,
                    Stars = 1,
                    VoidbaneRating = def?.VoidbaneRating ?? 0,
                    DamageDealt = GetJsonInt(hs, 0, "damageDealt"),
                    HealingDone = GetJsonInt(hs, 0, "healingDone"),
                    DamageTaken = GetJsonInt(hs, 0, "damageTaken"),
                    SkillCasts = GetJsonInt(hs, 0, "skillCasts", "casts"),
                    ExpGained = GetJsonInt(hs, 0, "expGained"),
                    LeveledUp = GetJsonBool(hs, false, "leveledUp"),
                    Fell = fell,
                    WeakenedByVoidAura = GetJsonBool(hs, false, "weakenedByVoidAura", "voidWeakened")
                });
            }
        }

        // Parse troops and calculate total deployment Power
        int totalSent = 0;
        // Uses `d.Victory`, which the combat result may already have overridden.
        var battleOutcome = d.Victory ? BattleOutcome.Victory : BattleOutcome.Defeat;
        // Troop rows come from the first available source, in this order: the result's casualty
        // map (only when the snapshot listed no troops), the snapshot counts, the result's total
        // count, and finally the raw `troopStats` array.
        if (res?.TroopCasualties != null && res.TroopCasualties.Count > 0 && snapTroops.Count == 0)
        {
            foreach (var kv in res.TroopCasualties)
            {
                int dead = kv.Value;
                int surv = res.SurvivingBreakdown != null && res.SurvivingBreakdown.TryGetValue(kv.Key, out int s) ? s : 0;
                // Sent is rebuilt as dead plus survivors; a type with no survivor entry counts 0
                // survivors.
                int sent = dead + surv;
                // `CasualtyRules` splits the raw losses into wounded and permanently dead
                // according to the outcome.
                var (wounded, deadCount) = CasualtyRules.Compute(dead, battleOutcome);

                totalSent += sent;
                d.Troops.Add(new ClientTroopReportEntry
                {
                    TroopType = kv.Key,
                    DisplayName = GameConstants.GetTroopDisplayName(kv.Key),
                    Sent = sent,
                    Dead = deadCount,
                    Wounded = wounded,
                    Survived = surv
                });
            }
        }
        else if (snapTroops.Count > 0)
        {
            int totalSnapTroops = 0;
            foreach (int q in snapTroops.Values) totalSnapTroops += q;
            totalSent = totalSnapTroops;

            // The total losses are split once and then shared out in proportion to each type's
            // sent count.
            var (totalWounded, totalDead) = CasualtyRules.Compute(d.PlayerTroopsLost, battleOutcome);

            foreach (var (troopType, sent) in snapTroops)
            {
                // Example: 600 and 400 sent with totals of 50 dead and 100 wounded give 30 dead,
                // 60 wounded and 510 survived for the first type, and 20, 40 and 340 for the
                // second. Rounding each row separately can make the row sums differ slightly from
                // the totals.
                double ratio = totalSnapTroops > 0 ? (double)sent / totalSnapTroops : 0.0;
                int dead = (int)Math.Round(totalDead * ratio);
                int wounded = (int)Math.Round(totalWounded * ratio);
                int surv = Math.Max(0, sent - dead - wounded);
                d.Troops.Add(new ClientTroopReportEntry
                {
                    TroopType = troopType,
                    DisplayName = GameConstants.GetTroopDisplayName(troopType),
                    Sent = sent,
                    Dead = dead,
                    Wounded = wounded,
                    Survived = surv
                });
            }
        }
        else if (res != null && res.AttackerInitialCount > 0)
        {
            // Only a total count is known here, so the whole army is reported as a single
            // Knights row.
            totalSent = res.AttackerInitialCount;
            // Survivors are clamped at zero in case wounded plus dead exceed the initial count.
            var (wounded, dead) = CasualtyRules.Compute(res.AttackerLost, d.Victory ? BattleOutcome.Victory : BattleOutcome.Defeat);
            int surv = Math.Max(0, totalSent - wounded - dead);
            d.Troops.Add(new ClientTroopReportEntry
            {
                TroopType = TroopType.Knights,
                DisplayName = GameConstants.GetTroopDisplayName(TroopType.Knights),
                Sent = totalSent,
                Dead = dead,
                Wounded = wounded,
                Survived = surv
            });
        }
        else
        {
            // Raw JSON troopStats fallback
            if (TryGetPropertyIgnoreCase(el, "troopStats", out JsonElement tsEl) && tsEl.ValueKind == JsonValueKind.Array)
            {
                // Each row is added as stored, and its sent count is added to the total used for
                // power.
                foreach (JsonElement ts in tsEl.EnumerateArray())
                {
                    // An unknown or missing troop type falls back to Knights; counts are taken
                    // as stored, without consistency checks.
                    TroopType type = Enum.TryParse(GetJsonString(ts, "troopType"), true, out TroopType t) ? t : TroopType.Knights;
                    int sent = GetJsonInt(ts, 0, "sent");
                    int dead = GetJsonInt(ts, 0, "dead");
                    int wounded = GetJsonInt(ts, 0, "wounded");
                    int survived = GetJsonInt(ts, 0, "survived");
                    totalSent += sent;
                    d.Troops.Add(new ClientTroopReportEntry
                    {
                        TroopType = type,
                        DisplayName = GameConstants.GetTroopDisplayName(type),
                        Sent = sent,
                        Dead = dead,
                        Wounded = wounded,
                        Survived = survived
                    });
                }
            }
        }

        // Each troop sent is worth 12 power on top of the hero power. Example: 3000 hero power and
        // 1000 troops give 15000.
        d.PlayerPower = totalHeroPower + (totalSent * 12);

        // Void Aura interpretation
        if (d.VoidAuraLevel > 0)
        {
            // Only heroes flagged as weakened count. With an aura present but no hero rows, the
            // count is 0, so the "all resisted" text is shown.
            int weakenedCount = 0;
            foreach (var h in d.Heroes)
            {
                if (h.WeakenedByVoidAura) weakenedCount++;
            }
            d.VoidAuraNote = weakenedCount > 0
                ? $"🌀 Void Aura Tier {d.VoidAuraLevel}: {weakenedCount} of your Starwardens had Voidbane below {d.VoidAuraLevel} and suffered -15% damage dealt and +10% damage taken per missing point."
                : $"🌀 Void Aura Tier {d.VoidAuraLevel}: All assigned Starwardens met the Voidbane threshold and resisted the Void Aura!";
        }
        else
        {
            // Used whenever the aura tier is 0, including when no camp definition was found.
            d.VoidAuraNote = "✨ No Void Aura: This camp does not radiate Black Star corruption.";
        }

        // Structured rewards
        string rewardsJsonStr = GetJsonString(el, "rewards_json", "rewardsJson");
        // Falls back to the embedded `rewards` object when there is no rewards string, so both
        // forms go through the same parsing below.
        if (string.IsNullOrWhiteSpace(rewardsJsonStr) && TryGetPropertyIgnoreCase(el, "rewards", out JsonElement rewardsObj) && rewardsObj.ValueKind == JsonValueKind.Object)
        {
            rewardsJsonStr = rewardsObj.GetRawText();
        }

        if (!string.IsNullOrWhiteSpace(rewardsJsonStr))
        {
            try
            {
                // A parse failure partway through keeps any reward rows already added and skips
                // the rest.
                using var rewardsDoc = JsonDocument.Parse(rewardsJsonStr);
                var rRoot = rewardsDoc.RootElement;
                int food = GetJsonInt(rRoot, 0, "food");
                int wood = GetJsonInt(rRoot, 0, "wood");
                int stone = GetJsonInt(rRoot, 0, "stone");
                int iron = GetJsonInt(rRoot, 0, "iron");
                int gold = GetJsonInt(rRoot, 0, "gold");

                // Only a literal `true` sets FirstClear; false or a missing value leaves the
                // summary value unchanged.
                if (TryGetPropertyIgnoreCase(rRoot, "first", out JsonElement firstEl) && firstEl.ValueKind == JsonValueKind.True)
                {
                    d.FirstClear = true;
                }

                // Only positive amounts get a row, and the rows always come in the order food,
                // wood, stone, iron, gold.
                if (food > 0) d.Rewards.Add(new ClientRewardEntry { Icon = "🌾", DisplayName = "Food", Count = food, Tooltip = $"Food: +{food:N0} for troop upkeep and city growth." });
                if (wood > 0) d.Rewards.Add(new ClientRewardEntry { Icon = "🪵", DisplayName = "Wood", Count = wood, Tooltip = $"Wood: +{wood:N0} for building construction and upgrades." });
                if (stone > 0) d.Rewards.Add(new ClientRewardEntry { Icon = "🪨", DisplayName = "Stone", Count = stone, Tooltip = $"Stone: +{stone:N0} for fortifying walls and structures." });
                if (iron > 0) d.Rewards.Add(new ClientRewardEntry { Icon = "⛏️", DisplayName = "Iron", Count = iron, Tooltip = $"Iron: +{iron:N0} for forging weapons and advanced upgrades." });
                if (gold > 0) d.Rewards.Add(new ClientRewardEntry { Icon = "🪙", DisplayName = "Gold", Count = gold, Tooltip = $"Gold: +{gold:N0} for Starwarden progression and city upgrades." });

                // Parse tomes and items
                if (TryGetPropertyIgnoreCase(rRoot, "tomes", out JsonElement tomesEl) && tomesEl.ValueKind == JsonValueKind.Array)
                {
                    // Tomes are counted by name, ignoring case. Non-string entries are counted as
                    // "Tome of Valor" and blank strings are skipped. Example: ["a", "A", 5] gives
                    // a × 2 and Tome of Valor × 1.
                    var tomeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (JsonElement tEl in tomesEl.EnumerateArray())
                    {
                        string tId = tEl.ValueKind == JsonValueKind.String ? tEl.GetString() ?? "Tome of Valor" : "Tome of Valor";
                        if (string.IsNullOrWhiteSpace(tId)) continue;
                        tomeCounts[tId] = tomeCounts.TryGetValue(tId, out int c) ? c + 1 : 1;
                    }
                    foreach (var kv in tomeCounts)
                    {
                        string displayName = kv.Key;
                        int count = kv.Value;
                        d.Rewards.Add(new ClientRewardEntry { Icon = "📘", DisplayName = displayName, Count = count, Tooltip = $"{displayName}: Grants Starwarden EXP when used in the Starwardens roster." });
                    }
                }

                if (TryGetPropertyIgnoreCase(rRoot, "items", out JsonElement itemsEl) && itemsEl.ValueKind == JsonValueKind.Object)
                {
                    foreach (var item in itemsEl.EnumerateObject())
                    {
                        // Only numbers that fit an int count; anything else becomes 0 and produces
                        // no row.
                        int count = item.Value.ValueKind == JsonValueKind.Number && item.Value.TryGetInt32(out int c) ? c : 0;
                        if (count > 0)
                        {
                            // The item key is lowercased before matching, so "Starstone" and
                            // "starstone" map alike. Unknown keys get the generic relic entry.
                            string key = item.Name.ToLowerInvariant();
                            // Map specific item IDs to icons, pretty names, and tooltips
                            (string icon, string name, string tip) = key switch
                            {
                                "ration_pack" => ("🍖", "Ration Pack", "Ration Pack: Restores +30 Stamina when used."),
                                "tome_minor" => ("📘", "Minor Tome of Valor", "Minor Tome of Valor: Grants Starwarden EXP."),
                                "tome_major" => ("📘", "Major Tome of Valor", "Major Tome of Valor: Grants Starwarden EXP."),
                                "tome_grand" => ("📘", "Grand Tome of Valor", "Grand Tome of Valor: Grants Starwarden EXP."),
                                "starstone" => ("🌠", "Starstone", "Starstone: Ancient star-fallen relic used to summon rare Starwardens on the Starfall Banner."),
                                "muster_writ" => ("📜", "Muster Writ", "Muster Writ: Used at the Summon Altar to recruit Starwardens from the Muster Banner."),
                                "aether" => ("✨", "Void Aether", "Void Aether: Refined Black Star essence required for high-tier Starwarden ascension."),
                                "relic_codex" => ("📕", "Relic Codex", "Relic Codex: Ancient tactical manual used to upgrade Starwarden skills."),
                                _ => ("🎁", "Ancient Relic", "Ancient Relic recovered from the camp.")
                            };
                            d.Rewards.Add(new ClientRewardEntry { Icon = icon, DisplayName = name, Count = count, Tooltip = tip });
                        }
                    }
                }
            }
            catch { }
        }
        else
        {
            // Flat per-resource fields, used only when no rewards JSON exists at all. This form
            // has diamonds but no gold, and its tooltips are shorter.
            int rewardFood = GetJsonInt(el, 0, "reward_food", "rewardFood");
            int rewardWood = GetJsonInt(el, 0, "reward_wood", "rewardWood");
            int rewardStone = GetJsonInt(el, 0, "reward_stone", "rewardStone");
            int rewardIron = GetJsonInt(el, 0, "reward_iron", "rewardIron");
            int rewardDiamonds = GetJsonInt(el, 0, "reward_diamonds", "rewardDiamonds");
            if (rewardFood > 0) d.Rewards.Add(new ClientRewardEntry { Icon = "🌾", DisplayName = "Food", Count = rewardFood, Tooltip = $"Food: +{rewardFood:N0}" });
            if (rewardWood > 0) d.Rewards.Add(new ClientRewardEntry { Icon = "🪵", DisplayName = "Wood", Count = rewardWood, Tooltip = $"Wood: +{rewardWood:N0}" });
            if (rewardStone > 0) d.Rewards.Add(new ClientRewardEntry { Icon = "🪨", DisplayName = "Stone", Count = rewardStone, Tooltip = $"Stone: +{rewardStone:N0}" });
            if (rewardIron > 0) d.Rewards.Add(new ClientRewardEntry { Icon = "⛏️", DisplayName = "Iron", Count = rewardIron, Tooltip = $"Iron: +{rewardIron:N0}" });
            if (rewardDiamonds > 0) d.Rewards.Add(new ClientRewardEntry { Icon = "💎", DisplayName = "Diamonds", Count = rewardDiamonds, Tooltip = $"Diamonds: +{rewardDiamonds:N0}" });
        }

        // Always display EXP points in the rewards list
        if (d.ExpGained > 0)
        {
            // Appended after every other reward source, so the EXP row is always last, whether the
            // EXP came from the summary or from the local formula.
            d.Rewards.Add(new ClientRewardEntry { Icon = "⭐", DisplayName = "Starwarden EXP", Count = d.ExpGained, Tooltip = $"Total Starwarden EXP (+{d.ExpGained:N0}) split among participating Starwardens." });
        }

        // Tips & failure coaching
        foreach (var h in d.Heroes)
        {
            // A hero can add two tips, one for the aura penalty and one for falling.
            if (h.WeakenedByVoidAura)
            {
                d.Tips.Add($"{h.DisplayName} (Voidbane {h.VoidbaneRating}) was weakened by the Tier {d.VoidAuraLevel} Void Aura. Bring a Starwarden with Voidbane {d.VoidAuraLevel}+ to avoid the damage penalty.");
            }
            if (h.Fell)
            {
                d.Tips.Add($"{h.DisplayName} fell during battle and received 50% EXP. Level up your Starwardens or send more frontline troops to absorb damage.");
            }
        }

        // On a defeat, the tip depends on whether the computed march power fell below the
        // recommended power for the level.
        if (!d.Victory)
        {
            if (d.PlayerPower < d.RecommendedPower)
            {
                d.Tips.Add($"Your march power ({d.PlayerPower:N0}) was below the recommended power ({d.RecommendedPower:N0}). Train more troops or level up your Starwardens with Tomes before retrying.");
            }
            else
            {
                d.Tips.Add($"Assign 4 Starwardens whose troop affinities match your army composition to maximize combat synergy.");
            }
        }
        else if (d.Tips.Count == 0)
        {
            // A victory gets the generic praise only when no hero-specific tips were added.
            d.Tips.Add($"Well-coordinated assault! Most fallen troops were treated as wounded in your Infirmary rather than permanently lost.");
        }

        // The returned detail is a new object; nothing here is cached or shared with other
        // reports.
        return d;
    }
}
