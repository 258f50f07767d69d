using System.Collections.Generic;
using UnityEngine;
using Phalanx.Grid;
using Phalanx.Units;

namespace Phalanx.Combat
{
    /// <summary>
    /// Heuristic AI brain for a unit.
    ///
    /// Runs entirely on existing primitives — <see cref="ActionSystem.ComputeReachable"/> for movement, <see cref="ActionSystem.ComputeDamage"/> /
    /// <see cref="ActionSystem.PredictSelfDamage"/> to score targets, <see cref="ActionSystem.ComputeEffectiveCost"/> for stamina — so it weighs
    /// resists, absorbs, reflects and fall damage the same way the action itself does.
    ///
    /// Decision each turn:
    ///   0. (timid): flee the nearest enemy, never attack.
    ///   1. (support, when <see cref="HealThreshold"/> &gt; 0): mend the most wounded ally (self included) with a heal, or — for a
    ///      critical undead patient past <see cref="DireThreshold"/> — a self-draining strike. If none is in range, step toward it.
    ///   2. engage: strike the nearest enemy (a living one, else a downed one to finish off) with the damaging ability of the
    ///      best expected damage net of <see cref="SelfPreservation"/>-weighted self-harm; failing that, apply a debuff. If nothing's
    ///      in reach, step toward them.
    /// A unit that can do neither just ends its turn.
    /// </summary>
    public class UnitBehavior : MonoBehaviour
    {
        /// <summary>How heavily each point of a candidate step's fall damage weighs on its score, per <see cref="SelfPreservation"/> level.
        /// A landing whose fall would drop the unit to 0 HP is never picked at all.</summary>
        private const float FallWeightPerLevel = 0.1f;
        /// <summary>How heavily each point of a candidate strike's predicted self-damage weighs against the damage it deals, per
        /// <see cref="SelfPreservation"/> level.</summary>
        private const float SelfHarmPerLevel = 0.3f;

        [Header("Tuning — set by the BehaviorSO at spawn")]
        public int SelfPreservation = 2;
        public float HealThreshold = 0f;
        public float DireThreshold = 0f;
        public float SelfSafetyFloor = 0.3f;

        public bool Timid = false;

        /// <summary>Picks this unit's move + (optional) action for its turn. See the class doc for the priority
        /// order (mend the wounded → strike the nearest foe). Pure: reads the grid and the units, returns a plan.</summary>
        public TurnDecision Decide(Unit self, IReadOnlyList<Unit> allUnits)
        {
            // Without a state there are no resources or abilities to read, so the default plan is
            // returned, the same as ending the turn.
            if (self?.State == null) return default(TurnDecision);
            ActionSystem combat = ActionSystem.Instance;
            // A unit that is charging makes no decision at all, not even a move.
            if (combat == null || combat.IsCharging(self)) return default(TurnDecision);

            // A non-combatant (a protected VIP): flee the nearest enemy, never attack.
            if (Timid)
            {
                // A timid unit never reaches the support or engage phases. With no enemy left it
                // holds its ground.
                Unit threat = FindNearestEnemy(self, allUnits);
                return new TurnDecision(threat != null ? ChooseMoveAway(self, threat) : null);
            }

            // 1) Support: mend the most wounded ally (self included). Skipped without a HealThreshold — a pure
            // aggressor never heals itself.
            if (HealThreshold > 0f)
            {
                // Self counts as a patient here, so a wounded supporter may spend its turn on
                // itself.
                Unit patient = MostWoundedAlly(self, allUnits, includeSelf: true, threshold: HealThreshold);
                if (patient != null)
                {
                    var healNow = ChooseSupport(self, patient, self.GridCoord);
                    if (healNow.HasValue) return new TurnDecision(null, healNow.Value.ability, healNow.Value.targets);
                    // There is no step toward oneself. A self-patient that can't heal where it
                    // stands, or a patient with no reachable landing, falls through to engage.
                    Vector2Int? stepToward = patient != self ? ChooseMoveToward(self, patient) : null;
                    if (stepToward.HasValue)
                    {
                        var healAfter = ChooseSupport(self, patient, stepToward.Value);
                        if (healAfter.HasValue) return new TurnDecision(stepToward, healAfter.Value.ability, healAfter.Value.targets);
                        // The step is still taken when no heal fits after it, so next turn starts
                        // closer.
                        return new TurnDecision(stepToward);
                    }
                }
            }

            // 2) Engage: strike the nearest living foe (else the nearest downed one to finish off).
            Unit target = FindNearestEnemy(self, allUnits);
            if (target != null)
            {
                var strikeNow = BestOffensive(self, target, self.GridCoord);
                if (strikeNow.HasValue) return new TurnDecision(null, strikeNow.Value.ability, strikeNow.Value.targets);
                Vector2Int? stepToward = ChooseMoveToward(self, target);
                if (stepToward.HasValue)
                {
                    var strikeAfter = BestOffensive(self, target, stepToward.Value);
                    // The approach is committed even with no action after it; the plan is then a
                    // move with a null ability.
                    return new TurnDecision(stepToward, strikeAfter.HasValue ? strikeAfter.Value.ability : null, strikeAfter.HasValue ? strikeAfter.Value.targets : null);
                }
            }

            // Out of options (no one mendable or reachable, or boxed in) — end the turn.
            return default(TurnDecision);
        }

        /// <summary>Nearest living enemy to <paramref name="self"/> (else, failing that, the nearest downed enemy — worth finishing).</summary>
        protected static Unit FindNearestEnemy(Unit self, IReadOnlyList<Unit> allUnits)
        {
            Unit liveBest = null, downBest = null;
            int liveBestDist = int.MaxValue, downBestDist = int.MaxValue;
            foreach (Unit other in allUnits)
            {
                // Only faction is compared. A foe that is neither alive nor down is ignored
                // entirely.
                if (other.Faction == self.Faction) continue;
                int dist = self.DistanceTo(other);
                if (other.IsAlive)
                {
                    if (dist < liveBestDist) { liveBestDist = dist; liveBest = other; }
                }
                else if (other.IsDown)
                {
                    if (dist < downBestDist) { downBestDist = dist; downBest = other; }
                }
            }
            // A living foe wins at any distance: a live one 9 tiles away beats a downed one next
            // door.
            return liveBest ?? downBest; // the living take precedence; a downed one still gets finished
        }

        /// <summary>The most wounded living unit of <paramref name="self"/>'s team whose HP fraction is below <paramref name="threshold"/> (i.e. worth a heal attempt), or null.
        /// <paramref name="includeSelf"/> decides whether the unit also heals itself. Dead (incl. downed) units aren't patients.</summary>
        protected static Unit MostWoundedAlly(Unit self, IReadOnlyList<Unit> allUnits, bool includeSelf, float threshold)
        {
            Unit best = null;
            // Seeding with the threshold means only units strictly below it qualify. At 0.5, an
            // ally at exactly 0.5 is skipped and one at 0.4 is picked. On ties the first found is
            // kept.
            float bestRatio = threshold;
            foreach (Unit other in allUnits)
            {
                if (!other.IsAlive) continue;
                if (other.Faction != self.Faction) continue;
                if (!includeSelf && other == self) continue;
                float ratio = HpRatio(other);
                if (ratio < bestRatio) { bestRatio = ratio; best = other; }
            }
            return best;
        }

        /// <summary>Current HP / MaxHP for a unit, 1 when maxHP isn't positive (a guard against a zero-max-HP unit / a data slip).</summary>
        protected static float HpRatio(Unit u)
        {
            ResourceLayer res = u.State.Resources;
            // Integer HP is cast before dividing: 7/20 gives 0.35, not 0.
            return res.MaxHP <= 0 ? 1f : (float)res.CurrentHP / res.MaxHP;
        }

        // ---------- Movement: score the reachable, safe (non-lethal-drop) landing tiles by distance to target ----------

        /// <summary>The best landing tile to move toward <paramref name="target"/>: the smallest footprint-to-target Manhattan distance plus the planned fall damage
        /// weighted by <see cref="SelfPreservation"/> (so a cautious unit prefers a gentler drop, while a reckless one shrugs it off). A landing whose fall would
        /// drop this unit to 0 HP is never picked; the unit's own tile and non-standable tiles are skipped. Null when nothing qualifies.</summary>
        protected Vector2Int? ChooseMoveToward(Unit self, Unit target)
        {
            ActionSystem combat = ActionSystem.Instance;
            if (combat == null) return null;
            int size = self.FootprintSize;
            int hpNow = self.State.Resources.CurrentHP;
            Vector2Int? best = null;
            // Strict < keeps the first tile in enumeration order on a score tie.
            float bestScore = float.MaxValue;
            foreach (var kvp in combat.ComputeReachable(self))
            {
                Vector2Int anchor = kvp.Key;
                // The current tile is excluded, so a null result is the only way to say "stay
                // put".
                if (anchor == self.GridCoord || !kvp.Value.Standable) continue; // own tile is not a destination; skip non-standable cells
                int drop = kvp.Value.MaxDrop;
                int fall = combat.FallDamageFromDrop(self, drop, forced: false);
                // The fall is compared against current HP, not max: at 5 HP a 5-point fall is
                // refused.
                if (fall >= hpNow) continue; // never pick a landing that would kill this unit
                // Example: a tile at distance 3 with a 4-point fall, at SelfPreservation 2, scores
                // 3 + 4×2×0.1 = 3.8. That beats a fall-free tile at distance 4. At
                // SelfPreservation 5 it scores 5 and loses.
                float score = FootprintDistance(anchor, size, target) + fall * SelfPreservation * FallWeightPerLevel;
                if (score < bestScore) { bestScore = score; best = anchor; }
            }
            return best;
        }

        /// <summary>The other half of <see cref="ChooseMoveToward"/>: pick the safe landing tile that puts the most ground between this unit and <paramref name="threat"/>,
        /// less the planned fall damage weighted by <see cref="SelfPreservation"/>. Never a drop that would kill, and only tiles farther than where it stands.
        /// Null when the unit can't get away — then it just holds its ground.</summary>
        protected Vector2Int? ChooseMoveAway(Unit self, Unit threat)
        {
            ActionSystem combat = ActionSystem.Instance;
            if (combat == null) return null;
            int size = self.FootprintSize;
            int hpNow = self.State.Resources.CurrentHP;
            // Baseline distance from where the unit stands; any landing must beat it strictly.
            int now = FootprintDistance(self.GridCoord, size, threat);
            Vector2Int? best = null;
            float bestScore = float.MinValue;
            foreach (var kvp in combat.ComputeReachable(self))
            {
                Vector2Int anchor = kvp.Key;
                if (anchor == self.GridCoord || !kvp.Value.Standable) continue;
                int fall = combat.FallDamageFromDrop(self, kvp.Value.MaxDrop, forced: false);
                if (fall >= hpNow) continue; // a fleeing unit doesn't step off a cliff — it stands instead
                int dist = FootprintDistance(anchor, size, threat);
                if (dist <= now) continue; // not getting away — nothing better than holding here
                // Example: distance 6 with a 3-point fall at SelfPreservation 2 scores 6 − 0.6 =
                // 5.4. That loses to a fall-free tile at distance 6 scoring 6.
                float score = dist - fall * SelfPreservation * FallWeightPerLevel;
                if (score > bestScore) { bestScore = score; best = anchor; }
            }
            return best;
        }

        /// <summary>Min over all anchor-footprint × target cells of the Manhattan distance.</summary>
        protected static int FootprintDistance(Vector2Int anchor, int size, Unit target)
        {
            int best = int.MaxValue;
            // Cost grows with footprint cells × target cells; a single-cell pair does one
            // comparison.
            foreach (Vector2Int fp in GridSystem.FootprintCells(anchor, size))
                foreach (Vector2Int tc in target.Cells)
                    best = Mathf.Min(best, Mathf.Abs(fp.x - tc.x) + Mathf.Abs(fp.y - tc.y));
            return best;
        }

        // ---------- Action selection (re-evaluated after a move: it might bring something into range) ----------

        /// <summary>True when <paramref name="self"/> could use <paramref name="ability"/> this turn at all: not reaction-only, not blocked while charging, and with stamina left
        /// after the <see cref="ActionSystem.ComputeEffectiveCost"/> to stay at or above the unit's floor.</summary>
        protected static bool CanAct(Unit self, AbilityData ability)
        {
            if (ability == null || ability.ReactionOnly) return false;
            ActionSystem combat = ActionSystem.Instance;
            if (combat == null) return false;
            if (ability.BlockedWhileCharging && combat.IsCharging(self)) return false;
            ResourceLayer res = self.State.Resources;
            // Example: stamina 10, effective cost 4 and floor 3 leave 6 ≥ 3, so the ability is
            // allowed. A cost of 8 would leave 2 and block it.
            return res.CurrentStamina - combat.ComputeEffectiveCost(self, ability) >= res.StaminaFloor;
        }

        /// <summary>The targets <paramref name="ability"/>'s <see cref="TargetingMode"/> resolves to when aimed at <paramref name="primaryTarget"/>, or null when it doesn't apply for that aim
        /// (e.g. a single-ally ability pointed at a foe).</summary>
        protected static Unit[] BuildTargets(Unit self, AbilityData ability, Unit primaryTarget)
        {
            // Area abilities are centred on the primary target's anchor tile, not on its nearest
            // cell.
            Vector2Int anchor = primaryTarget.GridCoord;
            int radius = ability.AreaRadius;
            switch (ability.Targeting)
            {
                case TargetingMode.SingleEnemy:   return primaryTarget.Faction == self.Faction ? null : new[] { primaryTarget };
                case TargetingMode.SingleAlly:    return primaryTarget.Faction != self.Faction ? null : new[] { primaryTarget };
                case TargetingMode.SingleTarget:  return new[] { primaryTarget };
                case TargetingMode.SingleNotSelf: return primaryTarget == self ? null : new[] { primaryTarget };
                case TargetingMode.Self:          return new[] { self };
                case TargetingMode.AoE:      return GatherAoELiving(anchor, radius, self, enemyOnly: false);
                case TargetingMode.AoEEnemy: return GatherAoELiving(anchor, radius, self, enemyOnly: true);
                case TargetingMode.AoEAlly:  return GatherAoELiving(anchor, radius, self, enemyOnly: false, allyOnly: true);
                case TargetingMode.AllEnemies: return GatherAllLiving(self, enemyOnly: true);
                case TargetingMode.AllAllies:  return GatherAllLiving(self, enemyOnly: false, allyOnly: true);
                default: return null;
            }
        }

        /// <summary>Living units within Manhattan <c>&lt;= radius</c> of <paramref name="center"/>, filtered by side.</summary>
        protected static Unit[] GatherAoELiving(Vector2Int center, int radius, Unit self, bool enemyOnly, bool allyOnly = false)
        {
            var results = new List<Unit>();
            GridSystem gs = GridSystem.Instance;
            // Without a grid the result is empty, which every caller treats as "ability not
            // usable".
            if (gs == null) return results.ToArray();
            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    // This keeps a Manhattan diamond: radius 1 covers 5 tiles, radius 2 covers 13.
                    if (Mathf.Abs(dx) + Mathf.Abs(dy) > radius) continue;
                    Unit u = gs.GetTile(center + new Vector2Int(dx, dy))?.Occupant as Unit;
                    if (u == null || !u.IsAlive) continue;
                    bool isEnemy = u.Faction != self.Faction;
                    if (enemyOnly && !isEnemy) continue;
                    if (allyOnly && isEnemy) continue;
                    // A unit occupying several tiles inside the area would otherwise be listed
                    // once per tile.
                    if (!results.Contains(u)) results.Add(u);
                }
            }
            return results.ToArray();
        }

        /// <summary>Every living unit on the grid, filtered the same way.</summary>
        protected static Unit[] GatherAllLiving(Unit self, bool enemyOnly, bool allyOnly = false)
        {
            var results = new List<Unit>();
            GridSystem gs = GridSystem.Instance;
            if (gs == null) return results.ToArray();
            for (int x = 0; x < gs.Width; x++)
            {
                for (int z = 0; z < gs.Depth; z++)
                {
                    Unit u = gs.GetTile(new Vector2Int(x, z))?.Occupant as Unit;
                    if (u == null || !u.IsAlive) continue;
                    bool isEnemy = u.Faction != self.Faction;
                    if (enemyOnly && !isEnemy) continue;
                    if (allyOnly && isEnemy) continue;
                    if (!results.Contains(u)) results.Add(u);
                }
            }
            return results.ToArray();
        }

        /// <summary>The best action to plant on <paramref name="target"/> from the tile <paramref name="fromCoord"/> (the unit's current grid coord, or a candidate
        /// landing it's about to move to): offense first (<see cref="BestDamageAbility"/>), else a debuff (<see cref="FirstDebuff"/>).</summary>
        protected (AbilityData ability, Unit[] targets)? BestOffensive(Unit self, Unit target, Vector2Int fromCoord)
        {
            // Offense first: a damaging ability worth landing wins over any debuff.
            var strike = BestDamageAbility(self, target, fromCoord);
            if (strike != null) return strike;

            // Else a debuff.
            return FirstDebuff(self, target, fromCoord);
        }

        /// <summary>The best damaging action into <paramref name="target"/> from <paramref name="fromCoord"/>, ranked by expected damage (effective damage × hit chance; an
        /// area effect always lands) minus the predicted self-damage weighted by <see cref="SelfPreservation"/> — or null when none scores above zero.
        /// Out-of-range, trajectory-less, absorbed, immune, zero-damage and reflected strikes are skipped.</summary>
        protected (AbilityData ability, Unit[] targets)? BestDamageAbility(Unit self, Unit target, Vector2Int fromCoord)
        {
            ActionSystem combat = ActionSystem.Instance;
            if (combat == null) return null;
            AbilityData best = null;
            Unit[] bestTargets = null;
            // Starting at 0 means an ability needs strictly positive utility to be picked at all.
            float bestU = 0f;
            foreach (AbilityData a in self.State.EquippedActives())
            {
                if (!a.DealsDamage || !CanAct(self, a)) continue;
                // Range is measured from fromCoord's footprint, so the after-move pass judges
                // reach from the landing tile.
                if (FootprintDistance(fromCoord, self.FootprintSize, target) > combat.EffectiveRange(fromCoord, target.GridCoord, a)) continue;
                if (!combat.HasTrajectory(fromCoord, target.GridCoord, a)) continue;
                Unit[] targets = BuildTargets(self, a, target);
                if (targets == null || targets.Length == 0) continue;
                // Only damage to the primary target is scored, even when the ability hits several
                // units.
                var dmg = combat.ComputeDamage(self, target, a);
                if (dmg.WasAbsorbed || dmg.WasImmune) continue;
                // Negative or fractional results are rounded and clamped: 0.4 becomes 0 and the
                // ability is skipped.
                int damage = Mathf.Max(0, Mathf.RoundToInt(dmg.FinalDamage));
                if (damage <= 0 || combat.IsReflected(target, a)) continue;
                // The hit chance is treated as a percentage, so 75 becomes 0.75. Area abilities
                // skip the roll.
                float hitChance = a.IsAreaEffect ? 1f : combat.ComputeHitChance(self, target) / 100f;
                int selfDamage = combat.PredictSelfDamage(self, target, a).Item1;
                // Example: 10 damage at 80% gives 8. Then 5 self-damage at SelfPreservation 2
                // costs 5×2×0.3 = 3, leaving u = 5. At SelfPreservation 5 the cost is 7.5, leaving
                // 0.5.
                float u = damage * hitChance - selfDamage * SelfPreservation * SelfHarmPerLevel;
                if (u > bestU) { bestU = u; best = a; bestTargets = targets; }
            }
            if (best == null) return null;
            return (best, bestTargets);
        }

        /// <summary>The first usable non-damaging, status-applying ability aimed at <paramref name="target"/> from <paramref name="fromCoord"/>: not reflected by the target,
        /// within range, and with a trajectory.</summary>
        protected static (AbilityData ability, Unit[] targets)? FirstDebuff(Unit self, Unit target, Vector2Int fromCoord)
        {
            // No early return on a missing ActionSystem. Each check below falls back instead,
            // using the raw Range for reach.
            ActionSystem combat = ActionSystem.Instance;
            foreach (AbilityData a in self.State.EquippedActives())
            {
                if (a.StatusApplied == null || a.DealsDamage || !CanAct(self, a)) continue;
                if (combat != null && combat.IsReflected(target, a)) continue;
                int r = combat != null ? combat.EffectiveRange(fromCoord, target.GridCoord, a) : a.Range;
                if (FootprintDistance(fromCoord, self.FootprintSize, target) > r) continue;
                // A ranged debuff must be fired from a tile with a trajectory to the target.
                if (combat != null && !combat.HasTrajectory(fromCoord, target.GridCoord, a)) continue;
                Unit[] targets = BuildTargets(self, a, target);
                if (targets == null || targets.Length == 0) continue;
                // No scoring: the first qualifying ability in EquippedActives order wins.
                return (a, targets);
            }
            return null;
        }

        // ---------- Support ----------

        /// <summary>Pick how to mend <paramref name="patient"/> from <paramref name="selfCoord"/>: a fitting healing ability first, else — only when <see cref="DireThreshold"/> is set,
        /// the patient's race inverts healing and its HP fraction is at or below that threshold — a self-draining strike that wouldn't leave the unit below
        /// <see cref="SelfSafetyFloor"/>.</summary>
        private (AbilityData ability, Unit[] targets)? ChooseSupport(Unit self, Unit patient, Vector2Int selfCoord)
        {
            var heal = ChooseHeal(self, patient, selfCoord);   // the cure is preferred when it fits
            if (heal != null) return heal;

            // The drain is only tried after every heal has failed, and only when all three
            // conditions hold.
            if (DireThreshold > 0f && patient.State.Race.InvertsHealing && HpRatio(patient) <= DireThreshold)
                return ChooseSacrificeDrain(self, patient, selfCoord);

            return null;
        }

        private (AbilityData ability, Unit[] targets)? ChooseSacrificeDrain(Unit self, Unit patient, Vector2Int selfCoord)
        {
            ActionSystem combat = ActionSystem.Instance;
            ResourceLayer selfRes = self.State.Resources;
            // The MaxHP guard keeps the safety-floor division below from dividing by zero.
            if (combat == null || selfRes.MaxHP <= 0) return null;
            foreach (AbilityData a in self.State.EquippedActives())
            {
                if (!a.DealsDamage) continue;
                if ((a.Damage?.Lifesteal ?? 0f) <= 0f) continue;      // only a swing that actually drains
                // Only SingleTarget passes, since the patient is an ally and SingleEnemy would
                // reject it.
                if (a.Targeting != TargetingMode.SingleTarget) continue;
                if (!CanAct(self, a)) continue;
                // Reach here uses the ability's raw Range.
                if (FootprintDistance(selfCoord, self.FootprintSize, patient) > a.Range) continue;
                var dmg = combat.ComputeDamage(self, patient, a);
                // Only a strike the patient absorbs counts as mending; one that would wound it is
                // skipped.
                if (!dmg.WasAbsorbed) continue;                       // the strike must be absorbed by the patient to mend it
                // Example: FinalDamage −12.4 rounds to 12, and lifesteal 0.5 gives a recoil of 6.
                int drainApprox = Mathf.RoundToInt(Mathf.RoundToInt(Mathf.Abs(dmg.FinalDamage)) * (a.Damage?.Lifesteal ?? 0f));
                // Example: at 20/40 HP a recoil of 6 leaves 14/40 = 0.35, which passes a 0.3
                // floor. A recoil of 9 leaves 0.275 and is refused.
                if (((float)(selfRes.CurrentHP - drainApprox)) / selfRes.MaxHP < SelfSafetyFloor) continue;   // the recoil must leave self above the safety floor
                Unit[] targets = BuildTargets(self, a, patient);
                if (targets == null || targets.Length == 0) continue;
                return (a, targets);
            }
            return null;
        }

        private static (AbilityData ability, Unit[] targets)? ChooseHeal(Unit self, Unit patient, Vector2Int selfCoord)
        {
            bool inverted = patient.State.Race.InvertsHealing;
            foreach (AbilityData a in self.State.EquippedActives())
            {
                if (!a.IsHealing) continue;
                // Heals without a HealPart are still allowed on an inverting body.
                if (a.HealPart != null && inverted) continue;          // healing through an inverted body = harming
                bool selfTargeted = a.Targeting == TargetingMode.Self;
                // Self-targeted heals only count when the patient is this unit.
                if (selfTargeted && patient != self) continue;
                // SingleTarget and SingleNotSelf heals aren't in the ally set, so they are never
                // chosen here.
                if (!selfTargeted && !IsAllyTargeted(a.Targeting)) continue;
                if (!CanAct(self, a)) continue;
                if (FootprintDistance(selfCoord, self.FootprintSize, patient) > a.Range) continue;
                Unit[] targets = BuildTargets(self, a, patient);
                if (targets == null || targets.Length == 0) continue;
                return (a, targets);
            }
            return null;
        }

        /// <summary>
        /// The order of the patterns doesn't matter; any match returns true.
        /// </summary>
        private static bool IsAllyTargeted(TargetingMode m) => m is TargetingMode.SingleAlly or TargetingMode.Self or TargetingMode.AoEAlly or TargetingMode.AllAllies;
    }
}
