/*
 * Resolves fights between armies in three forms: an open-field battle, a siege against a garrison
 * behind city defences, and a seeded battle against a generated camp. Each resolver works out
 * element and troop multipliers, adds hero bonuses, then runs rounds in which the attacker strikes
 * first and the other side counters, until one side has no units or a round cap is reached. The
 * open-field and siege resolvers write unit counts and boosted stats back into the CombatArmy
 * objects passed in. The camp resolver counts losses in locals instead. All three share
 * CalculateSurvivingBreakdown to split the attacker's remaining units across troop types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared.Heroes;

namespace Kingdom.Shared
{
    /// <summary>
    /// Mutable army snapshot; ResolveBattle and ResolveCityDefenseBattle overwrite UnitCount,
    /// PhysicalAttack and Defense on it, so a second battle with the same object starts from the
    /// changed values.
    /// </summary>
    public class CombatArmy
    {
        public string CommanderName { get; set; } = string.Empty;
        public ElementType Element { get; set; }
        public TroopType TroopType { get; set; }
        public int UnitCount { get; set; }
        public float PhysicalAttack { get; set; }
        public float MagicAttack { get; set; }
        public float Defense { get; set; }
        /// <summary>
        /// Damage after armour is divided by this and truncated to whole units lost, so with the
        /// default 25 a hit of 60 removes 2 units (60 / 25 = 2.4).
        /// </summary>
        public float BaseHealthPerUnit { get; set; } = 25f;

        // Mixed troop pools (e.g., {Spearmen: 30, Bowmen: 20})
        public Dictionary<TroopType, int> TroopBreakdown { get; set; } = new Dictionary<TroopType, int>();

        // Hero stats assigned to this army
        public List<HeroStats> AssignedHeroStats { get; set; } = new List<HeroStats>();

        // Active Troop Oath skill identifiers
        public List<string> OathSkillIds { get; set; } = new List<string>();

        /// <summary>
        /// The resolvers clamp counts at zero, so zero is the usual defeated value.
        /// </summary>
        public bool IsDefeated => UnitCount <= 0;
    }

    /// <summary>
    /// AttackerLost and DefenderLost are filled as initial count minus the count left when the
    /// round loop stops.
    /// </summary>
    public class CombatResult
    {
        public bool AttackerWon { get; set; }
        public int AttackerInitialCount { get; set; }
        public int DefenderInitialCount { get; set; }
        public int AttackerLost { get; set; }
        public int DefenderLost { get; set; }
        public int Rounds { get; set; }
        /// <summary>
        /// Stays empty when the attacker has no troop breakdown.
        /// </summary>
        public Dictionary<TroopType, int> SurvivingBreakdown { get; set; } = new Dictionary<TroopType, int>();
    }

    /// <summary>
    /// Filled only by ResolveCampBattle, where damage and casualties are credited to one hero per
    /// round in rotation.
    /// </summary>
    public class PerHeroBattleStat
    {
        public string HeroDefId { get; set; } = string.Empty;
        public double DamageDealt { get; set; }
        public double HealingDone { get; set; }
        public double DamageTaken { get; set; }
        public int Casts { get; set; }
        public bool Fell { get; set; }
        public bool VoidWeakened { get; set; }
    }

    public class CampCombatResult : CombatResult
    {
        public List<PerHeroBattleStat> HeroStats { get; set; } = new List<PerHeroBattleStat>();
        /// <summary>
        /// Holds units lost per troop type, not survivors; ResolveCampBattle turns a surviving
        /// split into losses before returning.
        /// </summary>
        public Dictionary<TroopType, int> TroopCasualties { get; set; } = new Dictionary<TroopType, int>();
        public List<string> EventLog { get; set; } = new List<string>(); // first 500 lines
    }

    public static class CombatEngine
    {
        public const int EngineVersion = 2;

        /// <summary>
        /// Returns the bonus for a winning element pairing. Water, Fire, Wind, Lightning and Earth
        /// form a cycle where each beats the next for 1.25, and Light and Shadow beat each other
        /// for 1.20. A losing pairing gets no penalty: Fire against Water returns 1.0, not less.
        /// </summary>
        public static float GetElementMultiplier(ElementType attacker, ElementType defender)
        {
            if (attacker == ElementType.Water && defender == ElementType.Fire || 
                attacker == ElementType.Fire && defender == ElementType.Wind || 
                attacker == ElementType.Wind && defender == ElementType.Lightning || 
                attacker == ElementType.Lightning && defender == ElementType.Earth || 
                attacker == ElementType.Earth && defender == ElementType.Water)
            {
                return 1.25f;
            }

            if ((attacker == ElementType.Light && defender == ElementType.Shadow) || 
                (attacker == ElementType.Shadow && defender == ElementType.Light))
            {
                return 1.20f;
            }

            return 1.0f;
        }

        /// <summary>
        /// Counter bonus of 1.15 for the listed matchups and 1.0 otherwise; no pairing lowers
        /// damage, and Knights or Scouts attacking never earn the bonus.
        /// </summary>
        public static float GetTroopMultiplier(TroopType attacker, TroopType defender)
        {
            if ((attacker == TroopType.Infantry && defender == TroopType.Bowmen) ||
                (attacker == TroopType.Spearmen && defender == TroopType.Cavalry) ||
                (attacker == TroopType.Cavalry && (defender == TroopType.Knights || defender == TroopType.Mages)) ||
                (attacker == TroopType.Bowmen && (defender == TroopType.Spearmen || defender == TroopType.Mages)) ||
                (attacker == TroopType.Mages && (defender == TroopType.Infantry || defender == TroopType.Spearmen)))
            {
                return 1.15f;
            }

            return 1.0f;
        }

        /// <summary>
        /// With a breakdown, returns the unit-weighted average of each type's multiplier against
        /// the defender's single TroopType; the defender's own breakdown is not looked at. Example:
        /// 30 Spearmen and 20 Bowmen against Cavalry give (30 × 1.15 + 20 × 1.0) / 50 = 1.09.
        /// </summary>
        public static float GetArmyTroopMultiplier(CombatArmy attacker, CombatArmy defender)
        {
            if (attacker.TroopBreakdown != null && attacker.TroopBreakdown.Count > 0)
            {
                float totalMultiplier = 0f;
                int count = 0;
                foreach (var kvp in attacker.TroopBreakdown)
                {
                    // Scouts and empty or negative entries add nothing to the average; if nothing
                    // is left the result falls back to 1.0.
                    if (kvp.Value <= 0 || kvp.Key == TroopType.Scout)
                        continue;

                    float m = GetTroopMultiplier(kvp.Key, defender.TroopType);
                    totalMultiplier += m * kvp.Value;
                    count += kvp.Value;
                }
                return count > 0 ? totalMultiplier / count : 1.0f;
            }

            return GetTroopMultiplier(attacker.TroopType, defender.TroopType);
        }

        /// <summary>
        /// Shrinks every troop type by the same ratio, rounding down, then hands leftover units out
        /// one per type in dictionary order. Example: {A: 3, B: 3} with 5 survivors gives ratio
        /// 0.833, floors of 2 and 2, then one leftover unit to the first key, so A is 3 and B is 2.
        /// </summary>
        public static Dictionary<TroopType, int> CalculateSurvivingBreakdown(Dictionary<TroopType, int> original, int survivingTotal)
        {
            if (original == null || original.Count == 0)
                return new Dictionary<TroopType, int>();

            int originalTotal = 0;
            foreach (var val in original.Values)
                originalTotal += val;

            // No survivors, or an empty or non-positive original total, yields every original key
            // mapped to zero rather than an empty map.
            if (originalTotal <= 0 || survivingTotal <= 0)
            {
                var emptyRes = new Dictionary<TroopType, int>();
                foreach (var key in original.Keys)
                    emptyRes[key] = 0;
                return emptyRes;
            }

            // Returns a copy, so survivors are never inflated above the original counts.
            if (survivingTotal >= originalTotal)
                return new Dictionary<TroopType, int>(original);

            float ratio = (float)survivingTotal / originalTotal;
            Dictionary<TroopType, int> result = new Dictionary<TroopType, int>();
            int allocated = 0;

            foreach (var kvp in original)
            {
                int proportional = (int)Math.Floor(kvp.Value * ratio);
                result[kvp.Key] = proportional;
                allocated += proportional;
            }

            // Flooring can only undercount, so the remainder is zero or more. A single pass adds
            // at most one unit to each type, and only to types still below their original count.
            int remainder = survivingTotal - allocated;
            if (remainder > 0)
            {
                foreach (var key in original.Keys)
                {
                    if (remainder <= 0)
                        break;

                    if (result[key] < original[key])
                    {
                        result[key]++;
                        remainder--;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Without an rng, a fresh unseeded Random makes results differ between calls.
        /// </summary>
        public static CombatResult ResolveBattle(CombatArmy attacker, CombatArmy defender, Random rng = null)
        {
            if (rng == null)
                rng = new Random();

            int attackerInitial = attacker.UnitCount;
            int defenderInitial = defender.UnitCount;

            float aElementMult = GetElementMultiplier(attacker.Element, defender.Element);
            float dElementMult = GetElementMultiplier(defender.Element, attacker.Element);

            float aTroopMult = GetArmyTroopMultiplier(attacker, defender);
            float dTroopMult = GetArmyTroopMultiplier(defender, attacker);

            // The attacker gets 0.25 attack per point of summed Command, plus a flat 3 if any Oath
            // id is present. The Oath bonus applies only when heroes are assigned. Because the
            // bonus is written into the army, it stacks if the same object fights again.
            if (attacker.AssignedHeroStats != null && attacker.AssignedHeroStats.Count > 0)
            {
                float totalCommand = attacker.AssignedHeroStats.Sum(s => s.Command);
                attacker.PhysicalAttack += totalCommand * 0.25f;

                if (attacker.OathSkillIds != null && attacker.OathSkillIds.Count > 0)
                {
                    attacker.PhysicalAttack += 3.0f; // Troop Oath skill bonus
                }
            }

            // Defending heroes only raise Defense, by 0.10 per Command point; they add no attack.
            if (defender.AssignedHeroStats != null && defender.AssignedHeroStats.Count > 0)
            {
                float totalCommand = defender.AssignedHeroStats.Sum(s => s.Command);
                defender.Defense += totalCommand * 0.10f;
            }

            int rounds = 0;
            // After 30 rounds the loop stops even with both sides standing, and that counts as a
            // loss for the attacker.
            while (!attacker.IsDefeated && !defender.IsDefeated && rounds < 30)
            {
                rounds++;

                // Attacker hits Defender
                float variance = 0.9f + (float)rng.NextDouble() * 0.2f;
                // Damage grows with attack plus 10, times a tenth of the current unit count, times
                // a 0.9–1.1 roll. Example: attack 20 with 100 units and a roll of 1.0 gives 30 ×
                // 10 = 300. Against an element bonus of 1.25 and Defense 15, that is 360 after
                // armour, or 14 units lost.
                float attackerRoundDamage = (attacker.PhysicalAttack + 10f) * (attacker.UnitCount * 0.1f) * variance;

                if (rng.NextDouble() < 0.05)
                {
                    attackerRoundDamage *= 1.5f;
                }

                float dmgToDefender = attackerRoundDamage * aElementMult * aTroopMult;
                // Damage after armour never drops below 5, and the Math.Max(1, ...) below removes
                // at least one unit, so every hit that lands costs a unit and the fight always
                // moves on.
                float damageToDefenderAfterArmor = Math.Max(5f, dmgToDefender - defender.Defense);
                int defenderLostUnits = (int)(damageToDefenderAfterArmor / defender.BaseHealthPerUnit);
                defender.UnitCount = Math.Max(0, defender.UnitCount - Math.Max(1, defenderLostUnits));

                // A defender wiped out in the attacker's phase gets no counter that round.
                if (defender.IsDefeated)
                    break;

                // Defender hits Attacker
                if (rng.NextDouble() >= 0.03)
                {
                    // Uses the defender's count after this round's losses, so a heavy first strike
                    // also weakens the reply.
                    float defenderRoundDamage = (defender.PhysicalAttack + 8f) * (defender.UnitCount * 0.1f);
                    variance = 0.9f + (float)rng.NextDouble() * 0.2f;
                    defenderRoundDamage *= variance;

                    if (rng.NextDouble() < 0.05)
                    {
                        defenderRoundDamage *= 1.5f;
                    }

                    float dmgToAttacker = defenderRoundDamage * dElementMult * dTroopMult;
                    float damageToAttackerAfterArmor = Math.Max(5f, dmgToAttacker - attacker.Defense);
                    int attackerLostUnits = (int)(damageToAttackerAfterArmor / attacker.BaseHealthPerUnit);
                    attacker.UnitCount = Math.Max(0, attacker.UnitCount - Math.Max(1, attackerLostUnits));
                }
            }

            // Only the attacker's survivors are split by type; the defender's breakdown is not
            // reported.
            var survivingBreakdown = attacker.TroopBreakdown != null && attacker.TroopBreakdown.Count > 0
                ? CalculateSurvivingBreakdown(attacker.TroopBreakdown, attacker.UnitCount)
                : new Dictionary<TroopType, int>();

            return new CombatResult
            {
                AttackerWon = defender.IsDefeated && !attacker.IsDefeated,
                AttackerInitialCount = attackerInitial,
                DefenderInitialCount = defenderInitial,
                AttackerLost = attackerInitial - attacker.UnitCount,
                DefenderLost = defenderInitial - defender.UnitCount,
                Rounds = rounds,
                SurvivingBreakdown = survivingBreakdown
            };
        }

        /// <summary>
        /// Runs the same round loop as ResolveBattle, with city defences added. Wall archers and
        /// boiling oil strike the attacker before each round. A moat cuts melee attack, and a magic
        /// shield sets how magic damage enters. The garrison's armour is Defense scaled by the
        /// defence multiplier, and its damage floor after armour is 3 instead of 5.
        /// </summary>
        public static CombatResult ResolveCityDefenseBattle(CombatArmy attacker, CombatArmy defendingGarrison, CityDefensesDto defenses, Random rng = null)
        {
            if (rng == null)
                rng = new Random();

            int attackerInitial = attacker.UnitCount;
            int defenderInitial = defendingGarrison.UnitCount;

            // Captured once before the loop and used as the garrison's armour every round.
            float effectivePhysicalResistance = defendingGarrison.Defense * defenses.DefenseMultiplier;

            float aElementMult = GetElementMultiplier(attacker.Element, defendingGarrison.Element);
            float dElementMult = GetElementMultiplier(defendingGarrison.Element, attacker.Element);

            float aTroopMult = GetArmyTroopMultiplier(attacker, defendingGarrison);
            float dTroopMult = GetArmyTroopMultiplier(defendingGarrison, attacker);

            // With a breakdown, the army counts as melee if it has any Knights, Spearmen or
            // Cavalry key, even one mapped to zero. Without one, the single TroopType is checked
            // against Infantry, Spearmen and Cavalry. An army can be both melee and ranged and
            // take both wall strikes.
            bool isAttackerMelee = attacker.TroopBreakdown != null && attacker.TroopBreakdown.Count > 0
                ? (attacker.TroopBreakdown.ContainsKey(TroopType.Knights) || attacker.TroopBreakdown.ContainsKey(TroopType.Spearmen) || attacker.TroopBreakdown.ContainsKey(TroopType.Cavalry))
                : (attacker.TroopType == TroopType.Infantry || attacker.TroopType == TroopType.Spearmen || attacker.TroopType == TroopType.Cavalry);

            bool isAttackerRanged = attacker.TroopBreakdown != null && attacker.TroopBreakdown.Count > 0
                ? (attacker.TroopBreakdown.ContainsKey(TroopType.Bowmen) || attacker.TroopBreakdown.ContainsKey(TroopType.Mages))
                : (attacker.TroopType == TroopType.Bowmen || attacker.TroopType == TroopType.Mages);

            // Counts as magic when MagicAttack exceeds 10 or when Mages appear as a breakdown key
            // or as the TroopType.
            bool isAttackerMagic = attacker.MagicAttack > 10f || (attacker.TroopBreakdown != null && attacker.TroopBreakdown.ContainsKey(TroopType.Mages)) || attacker.TroopType == TroopType.Mages;

            if (attacker.AssignedHeroStats != null && attacker.AssignedHeroStats.Count > 0)
            {
                float totalCommand = attacker.AssignedHeroStats.Sum(s => s.Command);
                attacker.PhysicalAttack += totalCommand * 0.25f;

                if (attacker.OathSkillIds != null && attacker.OathSkillIds.Count > 0)
                {
                    attacker.PhysicalAttack += 3.0f; // Troop Oath skill bonus
                }
            }

            if (defendingGarrison.AssignedHeroStats != null && defendingGarrison.AssignedHeroStats.Count > 0)
            {
                float totalCommand = defendingGarrison.AssignedHeroStats.Sum(s => s.Command);
                defendingGarrison.Defense += totalCommand * 0.10f;
            }

            int rounds = 0;
            while (!attacker.IsDefeated && !defendingGarrison.IsDefeated && rounds < 30)
            {
                rounds++;

                // Pre-round Defensive Strikes from Walls/Towers
                if (isAttackerRanged && defenses.WallArchersLevel > 0)
                {
                    int arrowLoss = (int)(defenses.WallArchersDamage / attacker.BaseHealthPerUnit);
                    attacker.UnitCount = Math.Max(0, attacker.UnitCount - Math.Max(1, arrowLoss));
                }

                if (isAttackerMelee && defenses.BoilingOilLevel > 0)
                {
                    int oilLoss = (int)(defenses.BoilingOilDamage / attacker.BaseHealthPerUnit);
                    attacker.UnitCount = Math.Max(0, attacker.UnitCount - Math.Max(1, oilLoss));
                }

                if (attacker.IsDefeated)
                    break;

                // Attacker hits Defender
                float attackerPhysicalAttack = attacker.PhysicalAttack;

                // Works on a local copy, so the moat cut never changes the army's stored
                // PhysicalAttack. A debuff of 0.3 leaves 70% of attack.
                if (isAttackerMelee && defenses.MoatLevel > 0)
                {
                    attackerPhysicalAttack *= (1.0f - defenses.MoatMeleeDebuff);
                }

                float variance = 0.9f + (float)rng.NextDouble() * 0.2f;
                float attackerRoundDamage = (attackerPhysicalAttack + 10f) * (attacker.UnitCount * 0.1f) * variance;

                if (rng.NextDouble() < 0.05)
                {
                    attackerRoundDamage *= 1.5f;
                }

                // Magic damage is added only inside this branch, at 0.05 × units × MagicAttack,
                // reduced by the shield fraction. Example: MagicAttack 20 and 100 units give 100,
                // and a 0.4 shield leaves 60.
                if (isAttackerMagic && defenses.MagicShieldLevel > 0)
                {
                    float magicDmg = attacker.MagicAttack * (attacker.UnitCount * 0.05f);
                    float mitigatedMagicDmg = magicDmg * (1.0f - defenses.MagicShieldReductionPercent);
                    attackerRoundDamage += mitigatedMagicDmg;
                }

                float dmgToDefender = attackerRoundDamage * aElementMult * aTroopMult;
                float damageToDefenderAfterArmor = Math.Max(3f, dmgToDefender - effectivePhysicalResistance);
                int defenderLostUnits = (int)(damageToDefenderAfterArmor / defendingGarrison.BaseHealthPerUnit);
                defendingGarrison.UnitCount = Math.Max(0, defendingGarrison.UnitCount - Math.Max(1, defenderLostUnits));

                if (defendingGarrison.IsDefeated)
                    break;

                // Defender hits Attacker
                if (rng.NextDouble() >= 0.03)
                {
                    // The garrison's counter uses a base of 12, against 8 for an open-field
                    // defender.
                    float defenderRoundDamage = (defendingGarrison.PhysicalAttack + 12f) * (defendingGarrison.UnitCount * 0.1f);
                    variance = 0.9f + (float)rng.NextDouble() * 0.2f;
                    defenderRoundDamage *= variance;

                    if (rng.NextDouble() < 0.05)
                    {
                        defenderRoundDamage *= 1.5f;
                    }

                    float dmgToAttacker = defenderRoundDamage * dElementMult * dTroopMult;
                    float damageToAttackerAfterArmor = Math.Max(5f, dmgToAttacker - attacker.Defense);
                    int attackerLostUnits = (int)(damageToAttackerAfterArmor / attacker.BaseHealthPerUnit);
                    attacker.UnitCount = Math.Max(0, attacker.UnitCount - Math.Max(1, attackerLostUnits));
                }
            }

            var survivingBreakdown = attacker.TroopBreakdown != null && attacker.TroopBreakdown.Count > 0
                ? CalculateSurvivingBreakdown(attacker.TroopBreakdown, attacker.UnitCount)
                : new Dictionary<TroopType, int>();

            return new CombatResult
            {
                AttackerWon = defendingGarrison.IsDefeated && !attacker.IsDefeated,
                AttackerInitialCount = attackerInitial,
                DefenderInitialCount = defenderInitial,
                AttackerLost = attackerInitial - attacker.UnitCount,
                DefenderLost = defenderInitial - defendingGarrison.UnitCount,
                Rounds = rounds,
                SurvivingBreakdown = survivingBreakdown
            };
        }

        /// <summary>
        /// Folds the 64-bit seed into 32 bits by XOR-ing its low and high halves, so a seed of
        /// 0x1_00000002 becomes 2 ^ 1 = 3. System.Random with a fixed seed then replays the same
        /// sequence on the same runtime.
        /// </summary>
        public static Random CreateDeterministicRng(long seed)
        {
            int safeSeed = (int)seed ^ (int)(seed >> 32);
            return new Random(safeSeed);
        }

        /// <summary>
        /// Runs from the seed alone, so the same inputs give the same outcome. Troop counts live in
        /// local pUnits and eUnits, and the attacker's UnitCount and stats are left as they were.
        /// The enemy's strength comes from the camp power at this level rather than from an army
        /// object. Void aura and hero void ratings decide the two march multipliers and which
        /// heroes are marked weakened.
        /// </summary>
        public static CampCombatResult ResolveCampBattle(
            CombatArmy attacker,
            Camps.CampDefinition campDef,
            int level,
            long seed,
            IReadOnlyList<int> heroVoidRatings,
            double voidResistancePercent = 0.0)
        {
            var rng = CreateDeterministicRng(seed);
            var res = new CampCombatResult();
            int aInit = attacker.UnitCount;
            // This placeholder definition feeds only enemy unit generation; GetEnemyPower and the
            // damage modifiers below still receive the possibly null campDef.
            var tmplDef = campDef ?? new Camps.CampDefinition(
                "x","x",1,1,1,null,false,80d,1.1,
                new List<Camps.EnemyUnitTemplate>(),
                new Camps.CampRewardTable(1,80,1.3,new List<Camps.TomeBand>(),1,5,0,0,0,0,0),
                new Camps.CampFirstClearBonus(1,true,new List<int>()),
                new Camps.CampStaminaConfig(10,2),0,0,0,false,0);

            var enemyUnits = Camps.StaminaRules.GenerateExactUnits(tmplDef, level);
            int dInit = enemyUnits.Sum(u => u.Count);
            res.AttackerInitialCount = aInit;
            res.DefenderInitialCount = dInit;
            res.AttackerLost = 0;
            res.DefenderLost = 0;
            res.Rounds = 0;

            int voidAura = campDef?.VoidAuraLevel ?? 0;
            // The first value scales damage dealt each round and the second scales damage taken.
            var (dodge, dmgReduction) = Camps.VoidbaneRules.GetMarchVoidbaneMultipliers(
                heroVoidRatings ?? new List<int>(), voidAura, voidResistancePercent);

            // Scale attacker: hero damage bonus + tank bonus.
            float heroBonus = 0f, tankBonus = 0f;
            if (attacker.AssignedHeroStats != null && attacker.AssignedHeroStats.Count > 0)
            {
                // Per hero, Command counts 0.25, Might 0.2 and Arcana 0.15 toward attack, while
                // Guard 0.2 and Vitality 0.15 are subtracted from enemy damage. One hero with
                // Command 20 and Might 10 adds 7 attack.
                heroBonus = attacker.AssignedHeroStats.Sum(s => (float)s.Command * 0.25f + (float)s.Might * 0.2f + (float)s.Arcana * 0.15f);
                tankBonus = attacker.AssignedHeroStats.Sum(s => (float)s.Guard * 0.2f + (float)s.Vitality * 0.15f);
                if (attacker.OathSkillIds != null && attacker.OathSkillIds.Count > 0) heroBonus += 3f;
            }
            float aDmg = attacker.PhysicalAttack + heroBonus;
            // The enemy base is 60% of camp power minus the tank bonus, never below 5, then scaled
            // by the physical modifier. Example: power 100 and tank 6 give 54, and a modifier of
            // 0.1 gives 59.4.
            float enemyDamageBase = Math.Max(5f, (float)Camps.StaminaRules.GetEnemyPower(campDef, level) * 0.6f - tankBonus);
            if (campDef != null)
            {
                enemyDamageBase *= (float)(1.0 + campDef.PhysicalDamageTakenModifier);
            }
            const int maxRounds = 25;
            var eventLines = new List<string>();
            var statsDict = new Dictionary<string, PerHeroBattleStat>();
            var heroKeys = new List<string>();
            // Each assigned hero is keyed by the Oath id at the same index if that id is not
            // blank, otherwise by hero plus its index. A trailing "_oath" (5 characters) is cut
            // off. Heroes that end up with the same key share one stat entry.
            foreach (var (st, idx) in (attacker.AssignedHeroStats ?? new List<HeroStats>()).Select((st, i) => (st, i)))
            {
                string name = attacker.OathSkillIds != null && attacker.OathSkillIds.Count > idx && !string.IsNullOrWhiteSpace(attacker.OathSkillIds[idx])
                    ? attacker.OathSkillIds[idx]
                    : $"hero{idx}";
                string key = name.EndsWith("_oath", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 5) : name;
                if (!statsDict.ContainsKey(key))
                {
                    // A hero is weakened when an aura is present and its rating is missing or
                    // below the aura level.
                    bool weak = voidAura > 0 && (heroVoidRatings == null || idx >= heroVoidRatings.Count || heroVoidRatings[idx] < voidAura);
                    statsDict[key] = new PerHeroBattleStat { HeroDefId = key, VoidWeakened = weak };
                    heroKeys.Add(key);
                }
            }
            if (statsDict.Count == 0)
            {
                statsDict["Lead Commander"] = new PerHeroBattleStat { HeroDefId = "Lead Commander", VoidWeakened = voidAura > 0 };
                heroKeys.Add("Lead Commander");
            }

            int round = 0;
            int eUnits = dInit;
            int pUnits = aInit;
            while (pUnits > 0 && eUnits > 0 && round < maxRounds)
            {
                round++;
                float rv = 0.9f + (float)rng.NextDouble() * 0.2f;
                // Uses 0.08 per unit and a base of 12. Losses divide by 22, remove at least one
                // unit and are capped at the enemies left. Example: aDmg 20, 50 units, roll 1.0
                // and multiplier 1.0 give 32 × 4 = 128, which removes 5 units.
                float dealt = (aDmg + 12f) * (pUnits * 0.08f) * rv * (float)dodge;
                if (rng.NextDouble() < 0.06) dealt *= 1.4f;
                int eLoss = Math.Min(eUnits, Math.Max(1, (int)(dealt / 22f)));
                eUnits = Math.Max(0, eUnits - eLoss);
                res.DefenderLost += eLoss;
                // Credit rotates through the heroes by round: round 1 goes to the first key, round
                // 2 to the second, and so on. Recorded damage is 8 per enemy unit killed, not the
                // raw damage value.
                string primary = heroKeys[(round - 1) % heroKeys.Count];
                statsDict[primary].DamageDealt += eLoss * 8;
                statsDict[primary].Casts++;

                if (eUnits <= 0) break;

                // counter-attack
                if (rng.NextDouble() < 0.04) { /* evasion */ }
                else
                {
                    float rv2 = 0.9f + (float)rng.NextDouble() * 0.2f;
                    // Scales with the surviving enemy count at 0.07 per unit, the march reduction
                    // factor and the camp's magic modifier, then divides by 25 for units lost.
                    float take = (enemyDamageBase + 8f) * (eUnits * 0.07f) * rv2 * (float)dmgReduction * (float)(1.0 + (campDef?.MagicDamageTakenModifier ?? 0.0));
                    int pLoss = Math.Min(pUnits, Math.Max(1, (int)(take / 25f)));
                    pUnits = Math.Max(0, pUnits - pLoss);
                    res.AttackerLost += pLoss;
                    statsDict[primary].DamageTaken += pLoss * 3;
                    if (eventLines.Count < 500) eventLines.Add($"Round {round}: dealt {eLoss} took {pLoss}");
                }
            }
            res.Rounds = round;
            // Hitting the 25-round cap with both sides alive is a loss, but no hero is marked as
            // fallen.
            res.AttackerWon = eUnits <= 0 && pUnits > 0;
            if (!res.AttackerWon && pUnits <= 0)
            {
                // Only a wiped-out attacker marks every hero entry as fallen.
                foreach (var v in statsDict.Values) v.Fell = true;
            }
            res.HeroStats = statsDict.Values.ToList();
            res.EventLog = eventLines.Take(500).ToList();
            // Splits the survivors (initial minus lost) by type first. The loop below turns that
            // split into losses per type. Example: {Spearmen 30, Bowmen 20} losing 10 of 50 keeps
            // 24 and 16, which records losses of 6 and 4.
            res.TroopCasualties = attacker.TroopBreakdown != null
                ? CalculateSurvivingBreakdown(attacker.TroopBreakdown, Math.Max(0, aInit - res.AttackerLost))
                : new Dictionary<TroopType, int>();
            foreach (var key in res.TroopCasualties.Keys.ToList())
                res.TroopCasualties[key] = Math.Max(0, (attacker.TroopBreakdown.TryGetValue(key, out int orig) ? orig : 0) - res.TroopCasualties[key]);
            return res;
        }
    }
}
