/*
 * Runs every combat action on the grid: walking and teleport moves, ability use, delayed Charges,
 * damage and healing, defender reactions, forced movement and per-turn status ticks. It lives as
 * one scene-wide component reached through Instance. Entry points such as TryMove, TryUseAbility
 * and TickCharges check and pay stamina first, then either act at once or push a coroutine onto
 * _actionQueue, and RunActionQueue plays queued coroutines one after another so each
 * announce–impact–resolve sequence finishes before the next begins. Damage is built by
 * ComputeDamage, where the caster's state and then the target's state adjust one DamagePacket;
 * ResolveDamage adds the hit roll, reactions, crits, shields and lifesteal around it. The _charges
 * and _pendingReactions dictionaries carry state between calls, and the Predict/Preview methods
 * run the same calculations but return numbers instead of applying them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Phalanx.Cameras;
using Phalanx.Core;
using Phalanx.Grid;
using Phalanx.Party;
using UnityEngine;
using Phalanx.Data;
using Phalanx.Units;

namespace Phalanx.Combat
{
    /// <summary>
    /// Executes combat actions: movement, abilities, charges, damage, reactions and status ticks.
    /// </summary>
    public class ActionSystem : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake by the first instance to wake; until then it is null, so callers reach
        /// combat through this property only after scene start.
        /// </summary>
        public static ActionSystem Instance { get; private set; }

        /// <summary>
        /// World-unit limit on the vertical gap between two stand positions for abilities of Range
        /// 1 or less; EffectiveRange returns 0 when the gap exceeds it.
        /// </summary>
        private const float MeleeHeightCap = 1f;
        /// <summary>
        /// Tiers a forced move may climb in one step; a step that rises more than this ends the
        /// push as a slam.
        /// </summary>
        private const int ForcedMaxRise = 1;
        /// <summary>
        /// Applied to a crit after reactions and before shields, then rounded: 20 damage becomes
        /// 30, a heal of 7 becomes RoundToInt(10.5) = 10.
        /// </summary>
        private const float CritMultiplier = 1.5f;
        /// <summary>
        /// Crit chance added per point of Precision: Precision 40 adds 0.2, on top of the ability's
        /// own chance, before CritChanceFor clamps to 0..1.
        /// </summary>
        private const float PrecisionCritPerPoint = 0.005f;

        /// <summary>
        /// Base stamina per tile before Conditioning and passive multipliers; also the divisor for
        /// move range, so with 50 spendable stamina and no discounts a unit reaches 5 tiles.
        /// </summary>
        [SerializeField] private int _moveCostPerTile = 10;

        [Header("Fall damage")]
        [SerializeField] private int _safeFallTiers = 2;     // drops up to this are free
        /// <summary>
        /// HP lost per tier past the safe limit: a 5-tier drop with a limit of 2 costs 3 × 10 = 30.
        /// </summary>
        [SerializeField] private int _fallDamagePerTier = 10;

        [Header("Casting")]
        [SerializeField] private StatusEffectSO _castingStatus;
        /// <summary>
        /// Added after all other statuses are cleared on a first downing; its Id is expected to be
        /// "down", the id that recovery and death remove by name.
        /// </summary>
        [SerializeField] private StatusEffectSO _downStatus;

        [Header("Ballistic trajectory")]
        [SerializeField] private float _heightRangePerTier = 1f;   // Tiles of range gained (or lost) per tier of height difference
        [SerializeField] private float _wallClearTiersPerVel = 0.25f; // Height tiers a path may rise per unit of ability InitialVelocity when going over a wall
        [SerializeField] private float _ballisticBonusPerUnit = 0.006f; // Damage bonus per tier of drop × tile distance
        /// <summary>
        /// Upper clamp for BallisticBonus, so a long downward shot adds at most 20% damage at the
        /// default setting.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float _ballisticBonusMax = 0.2f;

        /// <summary>
        /// True while RunActionQueue is draining; EnqueueAction checks it so only one drain
        /// coroutine runs at a time.
        /// </summary>
        private bool _actionRunning;

        // Combat actions are serialized: each one runs to completion (including the target's
        // hit reaction) before the next starts. Reactive counters queue up here and drain after
        // the current animation finishes.
        private readonly Queue<IEnumerator> _actionQueue = new();

        /// <summary>
        /// Reports both the action playing and anything still queued behind it, so a caller waiting
        /// on this sees queued ripostes and charge fires too.
        /// </summary>
        public bool IsAnimating => _actionRunning || _actionQueue.Count > 0;

        private void EnqueueAction(IEnumerator action)
        {
            // The coroutine is only stored here; it does not start until the drain loop reaches
            // it.
            _actionQueue.Enqueue(action);
            // Starting the drain only when idle keeps actions strictly in order; an action
            // enqueued while one plays (a riposte, a fired charge) waits in the queue.
            if (!_actionRunning) StartCoroutine(RunActionQueue());
        }

        private IEnumerator RunActionQueue()
        {
            // Set before the first item starts, so enqueues made synchronously by that item join
            // this drain rather than starting another.
            _actionRunning = true;
            while (_actionQueue.Count > 0)
                yield return StartCoroutine(_actionQueue.Dequeue());
            _actionRunning = false;
        }

        // Active Charges keyed by casting unit.
        private readonly Dictionary<Unit, ChargingState> _charges = new();

        // Pending reaction choices, keyed by defender.
        // Consumed during ResolveDamage. Absent = auto-select.
        private readonly Dictionary<Unit, (ReactionChoice builtin, AbilityData custom)> _pendingReactions = new();

        /// <summary>
        /// Order here fixes the order names appear in ElementTag, e.g. Fire before Frost in "
        /// [Fire+Frost]".
        /// </summary>
        private static readonly (ElementFlags flag, string name)[] ElementNames =
        {
            (ElementFlags.Fire, "Fire"),
            (ElementFlags.Frost, "Frost"),
            (ElementFlags.Poison, "Poison"),
            (ElementFlags.Lightning, "Lightning"),
            (ElementFlags.Holy, "Holy"),
            (ElementFlags.Dark, "Dark"),
            (ElementFlags.Earth, "Earth"),
            (ElementFlags.Bludgeon, "Bludgeon"),
            (ElementFlags.Piercing, "Piercing"),
            (ElementFlags.Slashing, "Slashing"),
        };

        /// <summary>
        /// Outcome of a defender's reaction: Avoided makes ResolveDamage skip the damage entirely;
        /// Blocked and None both let the reduced or unchanged hit land.
        /// </summary>
        private enum ReactionResult
        {
            None,
            Avoided,
            Blocked,
        }

        /// <summary>
        /// Exposes the serialized per-tile cost to other systems without making the field writable.
        /// </summary>
        public int MoveCostPerTile => _moveCostPerTile;

        /// <summary>
        /// Stores one choice per defender, replacing any earlier one; a null ability means the
        /// builtin choice is looked up from the defender's spellbook when the hit arrives.
        /// </summary>
        public void SetPendingReaction(Unit defender, ReactionChoice choice, AbilityData ability = null)
        {
            if (defender != null) _pendingReactions[defender] = (choice, ability);
        }

        /// <summary>
        /// Keeps a single live instance: a later copy destroys its own GameObject and leaves
        /// Instance pointing at the first.
        /// </summary>
        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// Accepts null and returns false, so callers may pass a possibly missing unit.
        /// </summary>
        public bool IsCharging(Unit unit) => unit != null && _charges.ContainsKey(unit);
        /// <summary>
        /// Returns the live ChargingState object, so changes made to it through this reference
        /// affect the running Charge.
        /// </summary>
        public ChargingState GetCharge(Unit unit) => _charges.TryGetValue(unit, out var c) ? c : null;

        // ---- Cost / range / hit chance ----

        // Effective stamina cost: Conditioning above 0 reduces it.
        private static int EffectiveCost(int fitness, int baseCost)
            => Mathf.CeilToInt(baseCost * Mathf.Max(0.5f, 1f - fitness * 0.01f));

        // What this unit will actually pay to use the ability right now (conditioning + passives).
        public int ComputeEffectiveCost(Unit unit, AbilityData ability)
        {
            // Conditioning lowers the base cost by 1% per point down to half price; Conditioning
            // 20 and StaminaCost 30 give ceil(30 × 0.8) = 24, then a 0.9 passive multiplier gives
            // ceil(21.6) = 22. Negative Conditioning raises the cost above base.
            int cost = EffectiveCost(unit.State.Resources.Conditioning, ability.StaminaCost);
            return Mathf.Max(0, Mathf.CeilToInt(cost * PassiveCostMult(unit, ability.Category)));
        }

        private static float PassiveCostMult(Unit unit, AbilityCategory category)
        {
            // Units without a passive loadout pay the unmodified cost.
            if (unit.State.PassiveLoadout == null) return 1f;
            return unit.State.PassiveLoadout.StaminaCostMultiplier(category);
        }

        /// <summary>
        /// Returns how many tiles the unit can pay for, not how far a path may reach; terrain and
        /// mode bonuses are added by ComputeReachable.
        /// </summary>
        public int ComputeMoveRange(Unit unit)
        {
            if (unit.State.StatusEffects.PreventsMovement) return 0;
            var res = unit.State.Resources;
            // Stamina at or below StaminaFloor is reserved, e.g. by a committed Charge, so only
            // the excess is spendable.
            int spendable = res.CurrentStamina - res.StaminaFloor;
            if (spendable <= 0) return 0;
            int cost = EffectiveCost(res.Conditioning, _moveCostPerTile);
            // The minimum of 1 keeps the division below from dividing by zero when passives reduce
            // the per-tile price to nothing. Example: 55 spendable, per-tile cost 10 → 5 tiles.
            cost = Mathf.Max(1, Mathf.CeilToInt(cost * PassiveCostMult(unit, AbilityCategory.Physical)));
            return spendable / cost;
        }

        // What a specific move will cost (the popup preview) — terrain-aware for walkers.
        public int PreviewMoveCost(Unit unit, Vector2Int targetCoord)
        {
            // Computes the cost on the whole move at once, so rounding up happens once: 3 tiles ×
            // 10 at 0.8 costs 24, not 3 × 8 separately rounded.
            var grid = GridSystem.Instance;
            // Staying put, or having no grid, previews as free.
            if (grid == null || targetCoord == unit.GridCoord) return 0;
            var profile = ProfileFor(unit);

            int tiles;
            // Teleporters pay by Manhattan distance regardless of walls or height between the two
            // tiles.
            if (profile.Teleports)
                tiles = Mathf.Abs(targetCoord.x - unit.GridCoord.x) + Mathf.Abs(targetCoord.y - unit.GridCoord.y);
            else
            {
                var path = grid.FindPath(unit.GridCoord, targetCoord, unit.FootprintSize, unit, profile);
                // An unreachable target also previews as 0 here; TryMove rejects it separately.
                if (path == null) return 0;
                // FindPath includes the starting tile, so a path of 4 coordinates is 3 tiles of
                // movement.
                tiles = path.Count - 1;
            }

            int cost = EffectiveCost(unit.State.Resources.Conditioning, tiles * _moveCostPerTile);
            return Mathf.Max(0, Mathf.CeilToInt(cost * PassiveCostMult(unit, AbilityCategory.Physical)));
        }

        /// <summary>
        /// Builds the movement profile that pathing, fall damage and hazard checks all use, from a
        /// MovementContext the unit's state fills in.
        /// </summary>
        public MovementProfile ProfileFor(Unit unit)
        {
            var ctx = new MovementContext();
            unit.State.Query(ctx);
            // Negative jump values from modifiers are treated as 0.
            int jump = Mathf.Max(0, ctx.JumpHeight);
            var mode = ctx.Mode;
            if (mode == null) return MovementProfile.Walking(jump);      // defensive fallback; condition always provides Walking

            // Teleporting overrides every vertical mode; the jump height is ignored for
            // teleporters.
            if (mode.Teleports) return MovementProfile.Teleporting;
            MovementProfile profile;
            switch (mode.Vertical)
            {
                // A grounded no-jump mode walks with jump 0, so only level steps are possible
                // regardless of JumpHeight.
                case VerticalMode.GroundedNoJump: profile = MovementProfile.Walking(0); break;
                case VerticalMode.Aerial:
                    // Aerial modes get a profile built from the mode's ClearsObstacles and
                    // Airborne flags with no climb value.
                    profile = new MovementProfile(true, 0, mode.ClearsObstacles, mode.Airborne);
                    break;
                default:
                    // Climbing: gateMax -1 = uncapped (jumps still cap below), 0 = walker (jump only)
                    profile = mode.ClimbHeight > 0 ? MovementProfile.Climbing(mode.ClimbHeight, jump) : MovementProfile.Walking(jump);
                    break;
            }
            return profile;
        }

        // Range a mode (Sled) grants per move.
        private int ModeRangeBonus(Unit unit)
        {
            // Re-queries the unit's state instead of reusing ProfileFor, since only the mode's
            // RangeBonus is needed here; negative bonuses count as 0.
            var ctx = new MovementContext();
            unit.State.Query(ctx);
            if (ctx.Mode == null) return 0;
            return Mathf.Max(0, ctx.Mode.RangeBonus);
        }

        public Dictionary<Vector2Int, ReachCell> ComputeReachable(Unit unit)
        {
            var grid = GridSystem.Instance;
            // Without a grid the unit can only stay on its own cell at zero cost.
            if (grid == null) return new Dictionary<Vector2Int, ReachCell> { [unit.GridCoord] = new ReachCell(0, 0, true) };
            var profile = ProfileFor(unit);
            int range = ComputeMoveRange(unit);
            // The mode bonus is only added when the unit can afford at least one tile, so a unit
            // with no spendable stamina stays at 0 range.
            if (range > 0) range += ModeRangeBonus(unit);
            return grid.ComputeReachable(unit.GridCoord, range, profile, unit.FootprintSize, unit);
        }

        // Whether a trajectory can exist from fromCoord to target, ignoring range and stamina:
        // Line = the target can be seen; Ballistic = the arc may clear walls as high as the
        // ability's InitialVelocity allows.
        public bool HasTrajectory(Vector2Int fromCoord, Vector2Int target, AbilityData ability)
        {
            // With no ability or no grid there is nothing to test against, so any target passes.
            if (ability == null) return true;
            var grid = GridSystem.Instance;
            if (grid == null) return true;
            switch (ability.Trajectory)
            {
                case TrajectoryType.Line:
                    // Line abilities use a clearance of 0: any blocking terrain between the tiles
                    // breaks sight.
                    return grid.HasLineOfSight(fromCoord, target, 0f);
                case TrajectoryType.Ballistic:
                    // Ballistic abilities pass walls up to the height their InitialVelocity
                    // clears.
                    return grid.HasLineOfSight(fromCoord, target, BallisticClearanceWorld(ability));
                default:
                    return true; // other trajectories: no terrain check
            }
        }

        // -------------------------------------------------------------
        // Trajectory: height-tiered ranges and damage (caster coordinates).
        // -------------------------------------------------------------

        // Wall height a ballistic path may clear, in world units.
        private float BallisticClearanceWorld(AbilityData ability)
        {
            // Converts tiers to world units through the grid's HeightStep, 0.5 when no grid
            // exists. Example: InitialVelocity 8 × 0.25 tiers per unit × 0.5 = 1 world unit of
            // wall cleared.
            float step = GridSystem.Instance != null ? GridSystem.Instance.HeightStep : 0.5f;
            return ability.InitialVelocity * _wallClearTiersPerVel * step;
        }

        // Usable range to a specific target: ballistic abilities gain range shooting down and lose it
        // shooting up, at _heightRangePerTier per tier of height difference (minimum 1).
        // Other abilities keep their range; melee can't reach a target standing too far above or below.
        public int EffectiveRange(Vector2Int fromCoord, Vector2Int target, AbilityData ability)
        {
            // Returns 0 for a null ability, which callers can read as "no valid range".
            if (ability == null) return 0;
            var grid = GridSystem.Instance;
            if (ability.Trajectory != TrajectoryType.Ballistic)
            {
                // Melee: if target and caster are more than 1 tile apart in height stand position, invalid
                if (ability.Range <= 1 && grid != null)
                {
                    var fromTile = grid.GetTile(fromCoord);
                    var toTile = grid.GetTile(target);
                    // Compares world stand heights, not tile height tiers, so the cap of 1 unit
                    // equals two tiers when HeightStep is 0.5.
                    if (fromTile != null && toTile != null && Mathf.Abs(grid.StandPosition(fromTile).y - grid.StandPosition(toTile).y) > MeleeHeightCap)
                        return 0; // Target is elevated too high for direct melee contact.
                }
                // Non-ballistic abilities longer than Range 1 ignore height entirely.
                return ability.Range;
            }

            // Tiles outside the grid count as height 0.
            int fromH = grid?.GetTile(fromCoord)?.Height ?? 0;
            int toH = grid?.GetTile(target)?.Height ?? 0;
            // Range 5 shooting from height 3 at height 1 with 1 tile per tier gives 7; Range 3
            // shooting up 4 tiers gives max(1, -1) = 1, so a ballistic ability keeps at least 1
            // tile of range.
            return Mathf.Max(1, ability.Range + Mathf.RoundToInt((fromH - toH) * _heightRangePerTier));
        }

        // Extra damage fraction for shooting down at the target, scaled by drop and distance.
        public float BallisticBonus(Vector2Int fromCoord, Vector2Int target, AbilityData ability)
        {
            // Only ballistic abilities get a bonus; shooting level or upward gives 0 because the
            // drop is floored at 0.
            if (ability == null || ability.Trajectory != TrajectoryType.Ballistic) return 0f;
            var grid = GridSystem.Instance;
            int fromH = grid?.GetTile(fromCoord)?.Height ?? 0;
            int toH = grid?.GetTile(target)?.Height ?? 0;
            int drop = Mathf.Max(0, fromH - toH);
            int dx = Mathf.Abs(fromCoord.x - target.x) + Mathf.Abs(fromCoord.y - target.y);
            // Drop 2 tiers at Manhattan distance 6: 2 × 6 × 0.006 = 0.072, i.e. 7.2% more damage;
            // the result never exceeds _ballisticBonusMax.
            return Mathf.Clamp(drop * dx * _ballisticBonusPerUnit, 0f, _ballisticBonusMax);
        }

        // Fall damage for a planned path (path[0] is the unit's current tile).
        // The worst single-step drop beyond the character's safe threshold gets graded and applied once, after the move lands.
        private int FallDamageForPath(Unit unit, List<Vector2Int> path)
        {
            // A path of one coordinate means no movement, so no fall is possible.
            if (path == null || path.Count < 2) return 0;
            var grid = GridSystem.Instance;
            int worstDrop = 0;
            // Scans each step and keeps only the single largest drop; drops are not summed, so
            // descending 5→3→1 counts as one drop of 2.
            for (int i = 1; i < path.Count; i++)
            {
                var from = grid.GetTile(path[i - 1]);
                var to = grid.GetTile(path[i]);
                // Steps onto or off missing tiles are ignored rather than counted as falls.
                if (from == null || to == null) continue;
                int drop = from.Height - to.Height; // positive = falling
                worstDrop = Mathf.Max(worstDrop, drop);
            }
            return FallDamageFromDrop(unit, worstDrop);
        }

        // Damage for a drop of maxDrop tiers. forced = shoved or pulled: only the safe-fall threshold applies, not the climb height.
        public int FallDamageFromDrop(Unit unit, int maxDrop, bool forced = false)
        {
            // A zero or negative worst drop (level or climbing paths) costs nothing.
            if (maxDrop <= 0) return 0;
            var profile = ProfileFor(unit);
            // Profiles that ignore height, such as flying, take no fall damage at all.
            if (profile.IgnoresHeight) return 0;
            // A voluntary move uses the larger of the safe threshold and the unit's climb height;
            // a climber with MaxClimb 4 dropping 5 tiers takes (5 − 4) × 10 = 10, while the same
            // drop from a shove takes (5 − 2) × 10 = 30.
            int limit = forced ? _safeFallTiers : Mathf.Max(_safeFallTiers, profile.MaxClimb);
            int over = maxDrop - limit;
            if (over <= 0) return 0;
            return over * _fallDamagePerTier;
        }

        /// <summary>
        /// Previews fall damage along the same path TryMove would take; teleports and unreachable
        /// targets preview 0.
        /// </summary>
        public int PreviewFallDamage(Unit unit, Vector2Int targetCoord)
        {
            var grid = GridSystem.Instance;
            if (grid == null) return 0;
            var profile = ProfileFor(unit);
            if (profile.Teleports) return 0;
            var path = grid.FindPath(unit.GridCoord, targetCoord, unit.FootprintSize, unit, profile);
            return FallDamageForPath(unit, path);
        }

        /// <summary>
        /// Fall damage skips the target's damage modifiers; MinimalDamageCtx only carries the
        /// number for the event, which names the unit as its own source with a "fall" tag.
        /// </summary>
        private void ApplyFallDamage(Unit unit, int dmg)
        {
            if (dmg <= 0) return;
            unit.State.Resources.ModifyHP(-dmg);
            EventBus.Publish(new UnitDamagedEvent(unit, unit, dmg,
                MinimalDamageCtx(ElementFlags.None, dmg), false, "fall"));
            // HP reaching zero from a fall goes through the same down-then-death rule as combat
            // damage.
            if (!unit.IsAlive) ResolveDeathOrDown(unit);
        }

        // Tile content damage for every tile entered along the path.
        private void ApplyPathHazards(Unit unit, List<Vector2Int> path)
        {
            // Index 1 onward: the starting tile is not re-entered, so its content does not hurt
            // the mover again.
            if (path == null) return;
            for (int i = 1; i < path.Count; i++)
            {
                ApplyContentDamage(unit, path[i]);
                // Stops at the first death so a dead or downed unit takes no further hazard damage
                // along the rest of the path.
                if (!unit.IsAlive) return;
            }
        }

        /// <summary>
        /// Damage from whatever content sits on one tile, run through the unit's own receive
        /// modifiers with the tile's element.
        /// </summary>
        private void ApplyContentDamage(Unit unit, Vector2Int coord)
        {
            var content = GridSystem.Instance?.GetTile(coord)?.Content;
            if (content == null || content.DamageOnEnter <= 0) return;
            // Aerial-immune content, such as ground hazards, is skipped only for units whose
            // profile ignores height.
            if (content.AerialImmune && ProfileFor(unit).IgnoresHeight) return;
            // Immunity and vulnerability are evaluated against the tile's element.
            int dmg = ComputeReceiveDamage(unit, content.DamageOnEnter, content.Element, AbilityCategory.Physical);
            // Immunity or full resistance yields 0, and nothing is applied or announced.
            if (dmg <= 0) return;
            unit.State.Resources.ModifyHP(-dmg);
            EventBus.Publish(new UnitDamagedEvent(unit, unit, dmg,
                MinimalDamageCtx(content.Element, dmg)));
            Debug.Log($"[ActionSystem] {unit.UnitName} took {dmg} {content.DisplayName} damage. HP {unit.State.Resources.CurrentHP}/{unit.State.Resources.MaxHP}");
            if (!unit.IsAlive)
            {
                ResolveDeathOrDown(unit);
                Debug.Log($"[ActionSystem] {unit.UnitName} died on {content.DisplayName}.");
            }
        }

        /// <summary>
        /// Checks run in order from cheapest to most expensive: same tile, movement-locking
        /// statuses, destination validity, pathfinding, then stamina.
        /// </summary>
        public bool TryMove(Unit unit, Vector2Int targetCoord)
        {
            var grid = GridSystem.Instance;
            if (grid == null) return false;
            if (targetCoord == unit.GridCoord) return false;
            if (unit.State.StatusEffects.PreventsMovement) return false;

            int size = unit.FootprintSize;
            var profile = ProfileFor(unit);

            // Teleporters take a separate path with its own validity and cost rules.
            if (profile.Teleports) return TryTeleport(unit, targetCoord, profile, size);

            // Multi-tile units test their whole footprint with CanFit; single-tile units need
            // standable ground and no occupant. A missing tile reads as occupied through the ??
            // true, so off-grid targets fail.
            bool destValid = size > 1
                ? grid.CanFit(targetCoord, size, unit)
                : (grid.CanStandOn(targetCoord, profile) && !(grid.GetTile(targetCoord)?.IsOccupied ?? true));
            if (!destValid) return false;

            var path = grid.FindPath(unit.GridCoord, targetCoord, size, unit, profile);
            if (path == null) return false;

            int tiles = path.Count - 1;
            var res = unit.State.Resources;
            int baseCost = EffectiveCost(res.Conditioning, tiles * _moveCostPerTile);
            int cost = Mathf.Max(0, Mathf.CeilToInt(baseCost * PassiveCostMult(unit, AbilityCategory.Physical)));
            // The move must leave stamina at or above StaminaFloor, so a unit holding a Charge
            // cannot spend the stamina reserved for it.
            if (res.CurrentStamina - cost < res.StaminaFloor) return false;

            var from = unit.GridCoord;
            // Fall damage is taken from the planned path before walking, and only applied once the
            // move has happened.
            int fallDmg = FallDamageForPath(unit, path);

            // voluntary: true marks this as a chosen spend, unlike charge payment and reactions.
            res.ModifyStamina(-cost, voluntary: true);

            // The unit is walked first and the move event published before any damage, so
            // listeners see the move even if the fall or a hazard downs the unit.
            unit.WalkPath(path);
            EventBus.Publish(new UnitMovedEvent(unit, from, targetCoord));

            if (fallDmg > 0) ApplyFallDamage(unit, fallDmg);
            // Hazards are skipped once fall damage has downed or killed the unit.
            if (unit.IsAlive) ApplyPathHazards(unit, path);
            return true;
        }

        /// <summary>
        /// A blink that needs line of sight and pays by Manhattan distance, takes no fall damage,
        /// and only triggers content on the landing tile.
        /// </summary>
        private bool TryTeleport(Unit unit, Vector2Int targetCoord, MovementProfile profile, int size)
        {
            var grid = GridSystem.Instance;
            bool destValid = size > 1
                ? grid.CanFit(targetCoord, size, unit)
                : (grid.CanStandOn(targetCoord, profile) && !(grid.GetTile(targetCoord)?.IsOccupied ?? true));
            if (!destValid) return false;

            // Teleport needs line of sight — it's a ranged blink, not passing through walls.
            if (!grid.HasLineOfSight(unit.GridCoord, targetCoord, 0f)) return false;

            // Manhattan distance ignores walls and height between the tiles; the line-of-sight
            // check above is the only terrain gate.
            int tiles = Mathf.Abs(targetCoord.x - unit.GridCoord.x) + Mathf.Abs(targetCoord.y - unit.GridCoord.y);
            int reach = ComputeMoveRange(unit);
            // Zero paid range forbids a teleport even when the mode would add bonus tiles.
            if (reach <= 0) return false;
            // Bonus tiles can push the distance past what stamina pays for; example: 30 spendable,
            // 10 per tile, reach 3 + 2 bonus allows 5 tiles whose raw price of 50 the cap below
            // reduces to 30.
            reach += ModeRangeBonus(unit);
            if (tiles > reach) return false;

            var res = unit.State.Resources;
            int spendable = res.CurrentStamina - res.StaminaFloor;
            int baseCost = EffectiveCost(res.Conditioning, tiles * _moveCostPerTile);
            int cost = Mathf.Max(0, Mathf.CeilToInt(baseCost * PassiveCostMult(unit, AbilityCategory.Physical)));
            cost = Mathf.Min(cost, spendable); // capped at what's spendable; a blink takes no fall damage
            var from = unit.GridCoord;

            res.ModifyStamina(-cost, voluntary: true);
            unit.Blink(targetCoord);
            EventBus.Publish(new UnitMovedEvent(unit, from, targetCoord));
            // Only the landing tile's content applies, since no tiles are entered in between.
            ApplyContentDamage(unit, targetCoord);
            return true;
        }

        // ---- Ability execution ----

        // Pays the cost and queues the ability, or commits a Charge when the ability has ChargeTicks.
        public bool TryUseAbility(Unit unit, AbilityData ability, Unit[] targets, Vector2Int? aoeCenter = null, Unit lockUnit = null)
        {
            // A unit already holding a Charge cannot use abilities flagged BlockedWhileCharging.
            if (IsCharging(unit) && ability.BlockedWhileCharging) return false;
            // Casting prevention only stops Mental abilities; Physical ones remain usable.
            if (ability.Category == AbilityCategory.Mental && unit.State.StatusEffects.PreventsCasting) return false;

            var res = unit.State.Resources;
            int cost = ComputeEffectiveCost(unit, ability);

            // Charged abilities commit without a stamina check here; payment happens when the
            // Charge fires, and FireChargeAsync exhausts the unit if it cannot pay.
            if (ability.ChargeTicks > 0)
            {
                CommitCharge(unit, ability, targets, cost, aoeCenter, lockUnit);
                return true;
            }

            // Immediate abilities need cost without dipping below StaminaFloor; failure returns
            // false with nothing paid.
            if (res.CurrentStamina - cost < res.StaminaFloor) return false;
            res.ModifyStamina(-cost, voluntary: true);

            var centerTile = aoeCenter != null ? GridSystem.Instance?.GetTile(aoeCenter.Value) : null;
            // Stamina is paid now, but the effect applies only when the queued sequence reaches
            // its impact beat.
            EnqueueAction(AnnounceAndApply(unit, ability, targets, PrimaryTarget(targets, centerTile, lockUnit), aoeCenter));
            return true;
        }

        // One combat action, fully sequenced: announce, wait for the impact beat (or a fallback
        // deadline), apply the effect, then wait for the strike to resolve.
        private IEnumerator AnnounceAndApply(Unit unit, AbilityData ability, Unit[] targets,
            Unit primary = null, Vector2Int? aoeCenter = null)
        {
            // Input is held for the whole sequence and focus narrowed to caster and targets; the
            // finally block undoes both when the sequence ends or throws.
            CombatInput.Acquire();
            SetActionFocus(unit, targets);
            try
            {
                // The impact point is the average target position; with no targets it is the world
                // origin.
                Vector3 impact = Centroid(targets);
                // Listeners call the first callback when their animation reaches the hit and the
                // second to claim the visual; only a claim made during Publish affects the
                // deadline read on the next line.
                bool impactFired = false, visualClaimed = false;
                EventBus.Publish(new AbilityAnnouncingEvent(unit, ability, impact,
                    () => impactFired = true,
                    () => visualClaimed = true));

                // A claimed visual gets up to 3 seconds to report impact; otherwise the caster's
                // animator delay, or 0.45 s, is used.
                float deadline = Time.time + (visualClaimed ? 3f : ImpactFallbackFor(unit));
                yield return new WaitUntil(() => impactFired || Time.time >= deadline);

                // Each publish and the effect are wrapped separately so one throwing listener does
                // not skip the effect, the resolution wait or the input release.
                try { EventBus.Publish(new AbilityUsedEvent(unit, ability, targets, impact)); }
                catch (Exception e) { Debug.LogError($"[ActionSystem] AbilityUsedEvent threw: {e.Message}"); }
                bool landed = false;
                try { landed = ApplyEffect(unit, ability, targets, primary, aoeCenter); }
                catch (Exception e) { Debug.LogError($"[ActionSystem] ApplyEffect threw: {e.Message}\n{e.StackTrace}"); }
                // Progression only counts actions that hit at least one target.
                if (landed) ProgressionTracker.OnAction(unit, ability);
                // One frame passes after the effect before target settling is polled.
                yield return null;
                yield return WaitForResolution(unit, targets);
                try { EventBus.Publish(new AbilityResolvedEvent(unit, ability)); }
                catch (Exception e) { Debug.LogError($"[ActionSystem] AbilityResolvedEvent threw: {e.Message}"); }
            }
            finally
            {
                CombatInput.ClearActionFocus();
                CombatInput.Release();
            }
        }

        // Waits until the targets settle (capped), the caster's action animation ends (capped),
        // then holds briefly before the next action.
        private IEnumerator WaitForResolution(Unit caster, Unit[] targets)
        {
            // Targets get at most 3 seconds to finish hit reactions before the sequence moves on.
            float settleTimeout = Time.time + 3f;
            while (!TargetsSettled(targets) && Time.time < settleTimeout)
                yield return null;

            var casterAnim = caster.GetComponent<IActionAnimator>();
            if (casterAnim != null)
            {
                // The caster's own action animation is waited on for at most 0.25 s.
                var capIdle = Time.time + 0.25f;
                yield return new WaitUntil(() => !casterAnim.IsActing || Time.time >= capIdle);
            }

            // A fixed 0.15 s pause separates this action from the next queued one.
            yield return new WaitForSeconds(0.15f);
        }

        /// <summary>
        /// Uses the caster's animator impact delay when it has an IActionAnimator, else 0.45
        /// seconds.
        /// </summary>
        private static float ImpactFallbackFor(Unit caster)
        {
            return caster.GetComponent<IActionAnimator>() is { } anim
                ? anim.ActionImpactDelay
                : 0.45f;
        }

        public void CommitCharge(Unit unit, AbilityData ability, Unit[] targets, int effectiveCost = -1,
                                 Vector2Int? aoeCenter = null, Unit lockUnit = null)
        {
            // A negative cost means the caller did not price it, so the current effective cost is
            // computed here.
            if (effectiveCost < 0) effectiveCost = ComputeEffectiveCost(unit, ability);
            // Raising StaminaFloor to the cost reserves it: moves and immediate abilities cannot
            // spend it until the Charge fires or is cleared.
            unit.State.Resources.StaminaFloor = effectiveCost;
            // Overwrites any Charge the unit already held; the earlier one is dropped without
            // being fired.
            _charges[unit] = new ChargingState(ability, targets, effectiveCost, aoeCenter, lockUnit);
            // Duration 0 makes TryApplyStatus use the status's default duration, and the unit as
            // its own source means Resolve cannot resist it.
            if (_castingStatus != null) TryApplyStatus(unit, _castingStatus, 0, unit);
            EventBus.Publish(new ChargeCommittedEvent(unit, ability));
        }

        // Ticks every living unit's Charge and fires the ones that are ready.
        public void TickCharges(IReadOnlyList<Unit> units)
        {
            // Ready units are collected first and fired after every Charge has ticked, so all
            // Charges advance this tick before any fires.
            var ready = new List<Unit>();
            foreach (var unit in units)
            {
                // Dead units' Charges do not advance; a unit going down loses its Charge through
                // ResolveDeathOrDown.
                if (!unit.IsAlive || !_charges.TryGetValue(unit, out var charge)) continue;
                charge.Tick();
                if (charge.IsReady) ready.Add(unit);
            }
            foreach (var unit in ready) FireCharge(unit);
        }

        private void FireCharge(Unit unit)
        {
            // Queued like the immediate path, so fired charges are ordered against other actions.
            EnqueueAction(FireChargeAsync(unit));
        }

        // Pays the charge (or exhausts the unit), re-gathers targets at the locked unit or AoE center,
        // then runs the announce / impact / resolve sequence.
        private IEnumerator FireChargeAsync(Unit unit)
        {
            CombatInput.Acquire();
            try
            {
                // The Charge may have been cancelled between enqueue and this run; breaking out
                // still reaches the finally and releases input.
                if (!_charges.TryGetValue(unit, out var charge)) yield break;
                var res = unit.State.Resources;
                // Compared against CurrentStamina rather than spendable stamina, because the floor
                // equals this same cost.
                bool exhausted = res.CurrentStamina < charge.EffectiveCost;

                if (exhausted)
                {
                    // An exhausted unit loses all stamina and gains a one-turn Exhausted effect,
                    // but the ability still fires below.
                    res.ExhaustStamina();
                    unit.State.StatusEffects.AddEffect(new ExhaustedEffect(1));
                }
                else
                {
                    // Not voluntary: this payment was committed earlier, not chosen now.
                    res.ModifyStamina(-charge.EffectiveCost, voluntary: false);
                }

                var targets = charge.Targets;
                Tile centerTile = null;
                // A living lock unit takes priority, so the Charge follows its mark; otherwise the
                // stored area center is used, and with neither the original targets stand.
                if (charge.LockUnit != null && charge.LockUnit.IsAlive)
                    centerTile = GridSystem.Instance.GetTile(charge.LockUnit.GridCoord);
                else if (charge.AoeCenter != null)
                    centerTile = GridSystem.Instance.GetTile(charge.AoeCenter.Value);
                Vector3 impact;
                if (centerTile != null)
                {
                    // Targets are re-gathered at fire time so units that moved in or out of the
                    // area since commit are counted.
                    targets = GatherAtTile(unit, charge.Ability, centerTile);
                    impact = GridSystem.Instance.StandPosition(centerTile);
                }
                else
                {
                    impact = Centroid(targets);
                }

                // Clears before announcing, so the floor and Casting status are gone even if later
                // steps throw; the local charge still holds the ability and targets.
                ClearCharge(unit);

                SetActionFocus(unit, targets);
                CameraRig.Instance?.FocusOn(unit.transform.position);
                bool impactFired = false, visualClaimed = false;
                EventBus.Publish(new AbilityAnnouncingEvent(unit, charge.Ability, impact,
                    () => impactFired = true,
                    () => visualClaimed = true));
                float deadline = Time.time + (visualClaimed ? 3f : ImpactFallbackFor(unit));
                yield return new WaitUntil(() => impactFired || Time.time >= deadline);

                try { EventBus.Publish(new ChargeFiredEvent(unit, charge.Ability, targets, impact, exhausted)); }
                catch (Exception e) { Debug.LogError($"[ActionSystem] ChargeFiredEvent threw: {e.Message}"); }
                bool landed = false;
                // The center tile's coord becomes the forced-move blast point, which for a locked
                // Charge is the lock unit's current tile.
                try { landed = ApplyEffect(unit, charge.Ability, targets, PrimaryTarget(targets, centerTile, charge.LockUnit), centerTile?.Coord); }
                catch (Exception e) { Debug.LogError($"[ActionSystem] FireCharge ApplyEffect threw: {e.Message}\n{e.StackTrace}"); }
                if (landed) ProgressionTracker.OnAction(unit, charge.Ability);
                yield return null;
                yield return WaitForResolution(unit, targets);
                try { EventBus.Publish(new AbilityResolvedEvent(unit, charge.Ability)); }
                catch (Exception e) { Debug.LogError($"[ActionSystem] AbilityResolvedEvent (charge) threw: {e.Message}"); }
            }
            finally
            {
                CombatInput.ClearActionFocus();
                CombatInput.Release();
            }
        }

        // Limits input focus to the caster and its targets while an action plays.
        private void SetActionFocus(Unit caster, Unit[] targets)
        {
            // Null caster and null target entries are left out of the focus list.
            var participants = new List<IUnit>();
            if (caster != null) participants.Add(caster);
            if (targets != null)
                foreach (var t in targets)
                    if (t != null) participants.Add(t);
            CombatInput.SetActionFocus(participants);
        }

        private void ClearCharge(Unit unit)
        {
            // Drops the Charge and resets StaminaFloor to 0, so any floor set by other means is
            // cleared as well.
            _charges.Remove(unit);
            unit.State.Resources.StaminaFloor = 0;
            // Removes the Casting status by Id when one is configured.
            if (_castingStatus != null) unit.State.StatusEffects.RemoveEffect(_castingStatus.Id);
        }

        // Drops a unit's Charge without firing it.
        public void CancelCharge(Unit unit)
        {
            // Does nothing for units without a Charge, so the removal event below is never sent
            // spuriously.
            if (!_charges.ContainsKey(unit)) return;
            ClearCharge(unit);
            // Restores the idle animation since the casting pose no longer applies.
            unit.GetComponent<UnitAnimator>()?.RefreshIdle();
            // The removal event is published here and not in ClearCharge, so a Charge that fires
            // does not report its Casting status as removed.
            if (_castingStatus != null) EventBus.Publish(new StatusRemovedEvent(unit, _castingStatus.DisplayName));
        }

        // ---- Damage / heal application ----

        /// <param name="primary">The explicitly-targeted unit, reflect source for spells.</param>
        private bool ApplyEffect(Unit caster, AbilityData ability, Unit[] targets, Unit primary = null,
                                 Vector2Int? aoeCenter = null)
        {
            // Returns true when at least one target was hit; reflection, damage and effects are
            // applied per target in order.
            if (targets == null) return false;

            bool anyHit = false;
            // The caster's mastery tier picks the effect list and, in called helpers, chain jumps
            // and power.
            int tier = AbilityMastery.TierFor(caster, ability);
            // Only a hostile ability aimed at a specific primary target can be reflected, and only
            // that primary's statuses are checked.
            if (primary != null && !ability.IsBeneficialTargeting && Reflects(primary, ability))
            {
                EventBus.Publish(new SpellReflectedEvent(primary, caster, ability.AbilityName));
                targets = ReflectedTargets(caster, ability); // the reflected ability lands around the caster instead
            }

            foreach (var target in targets)
            {
                if (target == null) continue;
                // Dead targets are skipped except downed ones, which damaging abilities and
                // downed-targeting abilities such as revives or Siphon can still reach.
                if (!target.IsAlive && !(target.IsDown && (ability.DealsDamage || ability.TargetsDowned))) continue;

                // A miss or avoided hit skips that target's effects; an immune or absorbed hit
                // still counts as landing.
                if (ability.DealsDamage && !ResolveDamage(caster, target, ability)) continue;
                anyHit = true;

                // Mastery tier picks the effect list.
                foreach (var effect in ability.EffectsAt(tier))
                {
                    // Stops the effect list once the target has died or gone down, unless the
                    // ability targets downed units and the target is down.
                    if (!target.IsAlive && (!target.IsDown || !ability.TargetsDowned)) break;

                    switch (effect)
                    {
                        case HealEffect heal:        ResolveHeal(caster, target, heal);        break;
                        case LifegainEffect life:    ResolveLifegain(target, life);            break;
                        case ApplyStatusEffect app:
                            // Null statuses in the data are skipped instead of failing the effect
                            // list.
                            if (app.Status != null) TryApplyStatus(target, app.Status, app.Duration, caster); break;
                        case RemoveStatusEffect rm:  ApplyRemoveStatuses(target, rm);                 break;
                        case SiphonEffect siphon:    ResolveSiphon(caster, target, siphon);           break;
                        case ChainLightningEffect ch: ResolveChain(caster, target, ability, ch);      break;
                        case ForcedMoveEffect fm:    ResolveForcedMove(caster, target, fm, aoeCenter);  break;
                    }
                }

                // Weapon and passive on-hit effects proc when a physical attack connects.
                if (target.IsAlive && ability.DealsDamage && ability.Category == AbilityCategory.Physical)
                {
                    ApplyWeaponOnHit(caster, target);
                    ApplyOnHitEffects(caster.State.PassiveLoadout?.OnHitEffects, caster, target);
                }

                // Thorns: a Contact ability that connects triggers the target's worn on-hurt effects.
                if (caster.IsAlive && ability.Contact && ability.DealsDamage)
                    ApplyOnHurt(target, caster);
            }

            return anyHit;
        }

        // The equipped weapon's on-hit effects.
        private void ApplyWeaponOnHit(Unit caster, Unit target)
        {
            // Units without equipment get no weapon on-hit effects.
            ApplyOnHitEffects(caster.State.Equipment?.WeaponOnHitEffects, caster, target);
        }

        // Shared by weapon and passive on-hit effects: effects that fire when an attack connects.
        private void ApplyOnHitEffects(IEnumerable<AbilityEffect> effects, Unit caster, Unit target)
        {
            // Effects stop as soon as the target dies; unknown effect types are ignored.
            if (effects == null) return;
            foreach (var eff in effects)
            {
                if (!target.IsAlive) break;
                switch (eff)
                {
                    case DamageEffect d:      ApplyReceiveDamage(target, d.Power, d.Element, AbilityCategory.Physical, caster); break;
                    case ApplyStatusEffect s: if (s.Status != null) TryApplyStatus(target, s.Status, s.Duration, caster); break;
                    case RemoveStatusEffect r:  ApplyRemoveStatuses(target, r);                            break;
                }
            }
        }

        // The wearer's worn on-hurt effects, turned on the attacker when struck.
        private void ApplyOnHurt(Unit wearer, Unit attacker)
        {
            // Runs the wearer's on-hurt effects against the attacker, with the wearer as the
            // damage and status source; stops when the attacker dies.
            var effects = wearer.State.Equipment?.WornOnHurtEffects;
            if (effects == null) return;
            foreach (var eff in effects)
            {
                if (!attacker.IsAlive) break;
                switch (eff)
                {
                    case DamageEffect d:      ApplyReceiveDamage(attacker, d.Power, d.Element, AbilityCategory.Physical, wearer); break;
                    case ApplyStatusEffect s: if (s.Status != null) TryApplyStatus(attacker, s.Status, s.Duration, wearer); break;
                    case RemoveStatusEffect r:  ApplyRemoveStatuses(attacker, r);                            break;
                }
            }
        }

        // Sum of the shield points left on a unit's statuses.
        private static int TotalShield(Unit u)
        {
            // Only statuses with shield points left count; used by PredictOutcome to show damage
            // after shields.
            int sum = 0;
            foreach (var e in u.State.StatusEffects.ActiveEffects)
                if (e is DataStatusEffect d && d.RemainingShield > 0) sum += d.RemainingShield;
            return sum;
        }

        // Shields soak damage before HP; spent shields are removed. Returns the amount soaked.
        private int ConsumeShields(Unit u, int dmg)
        {
            // Walks statuses in list order, each absorbing as much as it holds. Example: shields
            // of 10 and 15 against 18 damage: the first soaks 10 and is removed, the second soaks
            // 8 and keeps 7; returns 18.
            if (dmg <= 0) return 0;
            int used = 0;
            // Collect first; removal while iterating would break the enumeration.
            var expired = new List<string>();
            foreach (var e in u.State.StatusEffects.ActiveEffects)
            {
                if (dmg <= 0) break;
                if (e is not DataStatusEffect d || d.RemainingShield <= 0) continue;
                int soak = Mathf.Min(d.RemainingShield, dmg);
                d.RemainingShield -= soak;
                used += soak;
                dmg -= soak;
                if (d.RemainingShield <= 0) expired.Add(d.Id);
            }
            foreach (var id in expired) u.State.StatusEffects.RemoveEffect(id);
            return used;
        }

        // Typed damage outside the attack pipeline (on-hit, on-hurt, collisions).
        private void ApplyReceiveDamage(Unit unit, int amount, ElementFlags element,
            AbilityCategory category, Unit source)
        {
            // Runs only the target-side phase: there is no caster phase, hit roll, reaction, crit
            // or shield consumption here.
            if (amount <= 0 || unit == null || !unit.IsAlive) return;
            var packet = new DamagePacket { Elements = element, Category = category, BaseMagnitude = amount };
            var ctx = new DamageReceiveContext { Packet = packet, IncomingDamage = amount };
            unit.State.Query(ctx);
            ctx.Recompute();
            // Absorbed damage heals by its magnitude, at least 1 HP.
            if (ctx.WasAbsorbed)
            {
                int amt = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(ctx.FinalDamage)));
                unit.State.Resources.ModifyHP(amt);
                EventBus.Publish(new UnitHealedEvent(unit, amt, false));
                return;
            }
            // Immune hits still publish a 0-damage event so the immunity can be shown.
            if (ctx.WasImmune)
            {
                EventBus.Publish(new UnitDamagedEvent(unit, source, 0, ctx));
                return;
            }
            int dmg = Mathf.Max(0, Mathf.RoundToInt(ctx.FinalDamage));
            if (dmg <= 0) return;
            unit.State.Resources.ModifyHP(-dmg);
            EventBus.Publish(new UnitDamagedEvent(unit, source, dmg, ctx));
            // Zero HP from this path goes through the shared down-then-death rule.
            if (!unit.IsAlive) ResolveDeathOrDown(unit);
        }

        // HP floor resolution shared by all damage paths: first downing enters the
        // Down state (recoverable), a second downing removes the unit.
        private void ResolveDeathOrDown(Unit u)
        {
            // Ignores living units and those already dead.
            if (u == null || u.IsAlive) return;
            var res = u.State.Resources;
            if (res.IsDead) return;
            if (res.IsDown)
            {
                // A unit already down dies for good: its down status is removed and it is marked
                // permanently dead.
                u.State.StatusEffects.RemoveEffect("down");
                res.Permadie();
                EventBus.Publish(new UnitDiedEvent(u));
            }
            else
            {
                // A first downing marks the unit down and cancels any Charge before the status
                // wipe.
                res.GoDown();
                CancelCharge(u); // the Casting status goes with the rest, and so does its Charge
                // All statuses go, then the down status is added after the wipe so it survives.
                u.State.StatusEffects.ClearAll();
                if (_downStatus != null)
                    u.State.StatusEffects.AddEffect(new DataStatusEffect(_downStatus, null, _downStatus.DefaultDuration));
                EventBus.Publish(new UnitDownedEvent(u));
            }
        }

        // Forced movement (knockback, pull, vacuum): the target is walked step by step, then fall,
        // tile content and collision damage are applied.
        private void ResolveForcedMove(Unit caster, Unit target, ForcedMoveEffect fm, Vector2Int? aoeCenter)
        {
            // Units not in play are not moved.
            if (target == null || !target.InPlay) return;

            int maxDrop; bool slammed; Unit blocker; Vector2Int impactCoord;
            var path = ForcedMovePath(caster, target, fm, aoeCenter, out maxDrop, out slammed, out blocker, out impactCoord);

            // A one-coordinate path means no movement; collision damage below can still apply when
            // the first step slammed.
            if (path.Count > 1)
            {
                var from = target.GridCoord;
                var dest = path[path.Count - 1];
                // The target goes straight to the final tile of the computed path; intermediate
                // tiles are only used for the drop and slam calculation.
                target.Shove(dest);
                EventBus.Publish(new UnitMovedEvent(target, from, dest));

                // forced: true uses only the safe-fall tiers, so a climber's climb height gives no
                // protection from being shoved off a ledge.
                int fall = FallDamageFromDrop(target, maxDrop, forced: true);
                if (fall > 0) ApplyFallDamage(target, fall);
                // Only the destination's content applies, unlike walking, which hurts on every
                // tile entered.
                if (target.IsAlive) ApplyContentDamage(target, dest);
            }

            // A slam hurts both the pushed unit and whatever blocked it, with the caster as source
            // for both.
            if (slammed && fm.CollisionDamage > 0)
            {
                if (target.IsAlive)
                    ApplyReceiveDamage(target, fm.CollisionDamage, fm.CollisionElement, AbilityCategory.Physical, caster);
                if (blocker != null && blocker.IsAlive)
                    ApplyReceiveDamage(blocker, fm.CollisionDamage, fm.CollisionElement, AbilityCategory.Physical, caster);
            }
        }

        private List<Vector2Int> ForcedMovePath(Unit caster, Unit target, ForcedMoveEffect fm, Vector2Int? aoeCenter,
            out int maxDrop, out bool slammed, out Unit blocker, out Vector2Int impactCoord)
        {
            // Out values start at their no-movement, no-collision defaults so early returns are
            // well defined.
            maxDrop = 0; slammed = false; blocker = null; impactCoord = default;
            var path = new List<Vector2Int>();
            var grid = GridSystem.Instance;
            if (caster == null || target == null || grid == null) return path;
            // path[0] is the start tile, matching the convention FindPath uses for walking.
            path.Add(target.GridCoord);

            // Units immune to forced movement stay put with no slam, so they also take no
            // collision damage.
            if (target.State.StatusEffects.ImmuneToForcedMove) return path;

            // Pull heads toward the blast, not away from it.
            bool inward = fm.Kind == ForcedMoveKind.Pull || fm.Kind == ForcedMoveKind.Vacuum;
            // Knockback and Vacuum radiate from the area center when one is given; Push-type moves
            // and Pull always measure from the caster.
            var blast = (fm.Kind == ForcedMoveKind.Knockback || fm.Kind == ForcedMoveKind.Vacuum)
                        && aoeCenter != null
                ? aoeCenter.Value
                : caster.GridCoord;

            // The step direction comes from the offset away from the blast point, reversed for
            // inward moves.
            var dir = target.GridCoord - blast;
            if (inward) dir = -dir;
            var step = StepToward(dir);
            if (step == Vector2Int.zero) return path; // sitting on the blast center — nowhere to go

            var profile = ProfileFor(target);
            int size = target.FootprintSize;
            var fromCoord = target.GridCoord;

            // At least one step is tried even when Distance is 0 or negative.
            for (int i = 0; i < Mathf.Max(1, fm.Distance); i++)
            {
                var next = fromCoord + step;
                // Inward moves stop before entering the blast tile, so a pulled unit ends adjacent
                // to the caster or center.
                if (inward && next == blast) break;

                var cur = grid.GetTile(fromCoord);
                var tile = grid.GetTile(next);

                if (size <= 1)
                {
                    // A single-tile target hits a slam on the grid edge, an occupied tile
                    // (recording the occupant as blocker), or unstandable terrain.
                    if (tile == null) { slammed = true; impactCoord = next; break; }     // off the grid edge — wedge against it
                    if (tile.IsOccupied) { slammed = true; blocker = tile.Occupant as Unit; impactCoord = next; break; }
                    if (!grid.CanStandOn(next, profile)) { slammed = true; impactCoord = next; break; }
                }
                else if (!grid.CanFit(next, size, target))
                {
                    // A large target slams when its footprint cannot fit, and any unit in that
                    // footprint is the blocker.
                    slammed = true; impactCoord = next; blocker = FootprintBlocker(next, size, target); break;
                }
                // Rising more than ForcedMaxRise tiers in one step is a wall: the push stops there
                // as a slam.
                if (tile.Height - cur.Height > ForcedMaxRise) { slammed = true; impactCoord = next; break; }  // can't climb the wall

                // Only the largest single-step drop is kept, matching how walking falls are
                // graded.
                maxDrop = Mathf.Max(maxDrop, cur.Height - tile.Height); // the worst drop is what gets scored
                fromCoord = next;
                path.Add(fromCoord);
            }
            return path;
        }

        // A large target's blocker can be any occupied cell of the footprint it would land on,
        // not just the anchor's occupant.
        private static Unit FootprintBlocker(Vector2Int anchor, int size, Unit self)
        {
            // Scans the footprint cells in FootprintCells order and returns the first unit other
            // than the mover.
            var grid = GridSystem.Instance;
            foreach (var c in GridSystem.FootprintCells(anchor, size))
            {
                var u = grid.GetTile(c)?.Occupant as Unit;
                if (u != null && u != self) return u;
            }
            return null;
        }

        // The same walk ResolveForcedMove simulates, run on demand for targeting.
        public List<Vector2Int> PreviewForcedPath(Unit caster, Unit target, ForcedMoveEffect fm,
            Vector2Int? aoeCenter, out bool slammed, out Unit blocker, out Vector2Int impactCoord)
        {
            // Same path and slam data the real move would produce, without the drop, so previews
            // match the applied result.
            return ForcedMovePath(caster, target, fm, aoeCenter, out _, out slammed, out blocker, out impactCoord);
        }

        // One-tile step along d: diagonal unless one axis clearly dominates.
        private static Vector2Int StepToward(Vector2Int d)
        {
            // Steps diagonally unless one axis is more than twice the other. Example: (5,2) gives
            // (1,0) since 5 > 4; (3,2) gives (1,1); (0,0) gives (0,0).
            int ax = Mathf.Abs(d.x), ay = Mathf.Abs(d.y);
            int sx = d.x > 0 ? 1 : (d.x < 0 ? -1 : 0);
            int sy = d.y > 0 ? 1 : (d.y < 0 ? -1 : 0);
            if (ax > 2 * ay) sy = 0;        // mostly horizontal: step straight
            else if (ay > 2 * ax) sx = 0;   // mostly vertical: step straight
            return new Vector2Int(sx, sy);
        }

        // -------------------------------------------------------------
        // Chain Lightning: from the primary target the bolt jumps to the nearest enemies not yet
        // struck, each jump dealing the ability's base damage scaled by Falloff^jump. A jump with no
        // candidate in range ends the chain early.
        // -------------------------------------------------------------
        private void ResolveChain(Unit caster, Unit primary, AbilityData ability, ChainLightningEffect chain)
        {
            // Chain damage uses the damage part's base Power directly, without mastery power
            // scaling or the ballistic bonus; with no damage part it defaults to Lightning with 0
            // power.
            var dmgE = ability.Damage;
            var element = dmgE?.Element ?? ElementFlags.Lightning;
            // Falloff is kept between 0.1 and 1, so each jump is at most as strong as the last and
            // the chain cannot grow.
            float falloff = Mathf.Clamp(chain.Falloff, 0.1f, 1f);
            // The first jump is already reduced once. Example: Power 40, falloff 0.5 gives jumps
            // of 20, 10, 5, 2.5, 1.25, then stops when power falls below 1.
            float power = (dmgE?.Power ?? 0) * falloff;
            // The jump count comes from the mastery tier, with the effect's Jumps passed to
            // ChainJumpsAt.
            int jumps = ability.ChainJumpsAt(AbilityMastery.TierFor(caster, ability), chain.Jumps);

            // The primary starts in the struck set, so the chain never returns to it; the
            // primary's own hit comes from ResolveDamage before this effect.
            var struck = new HashSet<Unit> { primary };
            var path = new List<Vector3> { caster.transform.position, primary.transform.position };
            var hopFrom = primary;

            for (int hop = 0; hop < jumps && power >= 1f; hop++)
            {
                // Each hop searches from the unit most recently struck, not from the primary.
                var next = NearestChainTarget(caster, hopFrom.GridCoord, chain.JumpRange, struck);
                if (next == null) break; // the chain ends: nothing standing close enough

                DealDirectDamage(caster, next, element, ability.Category, power, dmgE);
                struck.Add(next);
                path.Add(next.transform.position);
                hopFrom = next;
                power *= falloff;
            }

            // The effect plays even when no jump happened, drawing just caster to primary.
            ChainLightningVfx.Play(path);
        }

        // Closest living enemy of the caster within range, not yet struck.
        private Unit NearestChainTarget(Unit caster, Vector2Int from, int range, HashSet<Unit> exclude)
        {
            // Searches the area cells around from, so height filtering in AoECells applies to
            // chain range too.
            var grid = GridSystem.Instance;
            var center = grid?.GetTile(from);
            if (center == null) return null;

            Unit best = null;
            int bestDist = int.MaxValue;
            foreach (var c in AoECells(center, range))
            {
                // Only living units of another faction that have not yet been struck qualify.
                if (grid.GetTile(c)?.Occupant is not Unit u || !u.IsAlive || u.Faction == caster.Faction || exclude.Contains(u)) continue;
                int d = Mathf.Abs(c.x - from.x) + Mathf.Abs(c.y - from.y);
                // Strict comparison keeps the first unit found at a given distance.
                if (d < bestDist) { best = u; bestDist = d; }
            }
            return best;
        }

        // Direct damage with no hit roll, crit or reaction.
        private void DealDirectDamage(Unit caster, Unit target, ElementFlags element,
            AbilityCategory category, float power, DamageEffect dmgE)
        {
            // Skips the hit roll, crit and reactions, but still runs both damage phases and
            // consumes shields.
            if (target == null || !target.IsAlive) return;
            var ctx = ComputeDamage(caster, target, element, category, power,
                dmgE?.ScaleStat ?? CombatStat.Auto, dmgE?.GuardStat ?? CombatStat.Auto);

            if (ctx.WasImmune) { EventBus.Publish(new UnitDamagedEvent(target, caster, 0, ctx)); return; }
            if (ctx.WasAbsorbed) // absorbed like a direct hit: heal the target, never shield damage
            {
                int healed = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(ctx.FinalDamage)));
                target.State.Resources.ModifyHP(healed);
                EventBus.Publish(new UnitHealedEvent(target, healed, false));
                return;
            }
            int dmg = Mathf.Max(0, Mathf.RoundToInt(ctx.FinalDamage));
            int absorbed = ConsumeShields(target, dmg);
            dmg -= absorbed;
            ctx.Prevented = absorbed;

            target.State.Resources.ModifyHP(-dmg);
            EventBus.Publish(new UnitDamagedEvent(target, caster, dmg, ctx));
            if (!target.IsAlive) ResolveDeathOrDown(target);
        }

        // The Siphon effect: a *downed* enemy is captured and removed for good.
        // It banks the target's Siphon yield and, if the effect allows, reveals the template's
        // ability, movement and passive yields to the party.
        private void ResolveSiphon(Unit caster, Unit target, SiphonEffect effect)
        {
            // Requires the target to be down; a standing enemy is left untouched and only logged.
            if (target == null || target.State?.Resources == null) return;
            if (!target.State.Resources.IsDown)
            {
                Debug.Log($"[Siphon] {target.UnitName} isn't Down — Siphon only captures downed enemies.");
                return;
            }

            var party = PartyState.Instance;
            var template = ProgressionTracker.TemplateFor(target);

            // A template's own positive Siphon currency overrides the effect's amount.
            int amount = template != null && template.SiphonCurrency > 0
                ? template.SiphonCurrency
                : effect.Currency;

            int revealed = 0;
            // With no party the currency and reveals are skipped, but the target is still removed
            // below.
            if (party != null)
            {
                party.AddSiphon(amount);
                EventBus.Publish(new SiphonGainedEvent(caster, amount));

                if (effect.RevealAbilities && template != null)
                {
                    if (template.SiphonYield != null)
                        foreach (var ab in template.SiphonYield)
                            if (ab != null) { party.Reveal(SpellbookLayer.KeyOf(ab)); revealed++; }
                    if (template.SiphonMovementYield != null)
                        foreach (var mode in template.SiphonMovementYield)
                            if (mode != null) { party.Reveal(mode.Key); revealed++; }
                    if (template.SiphonPassiveYield != null)
                        foreach (var p in template.SiphonPassiveYield)
                            if (p != null) { party.Reveal(p.Key); revealed++; }
                }
            }

            // The captured unit's down status is removed and it dies for good, publishing a normal
            // death event.
            target.State.StatusEffects.RemoveEffect("down");
            target.State.Resources.Permadie();
            EventBus.Publish(new UnitDiedEvent(target));
            Debug.Log($"[Siphon] Captured {target.UnitName}: +{amount} Siphon, {revealed} abilities revealed.");
        }

        // Whether any of the target's statuses reflect this ability.
        private bool Reflects(Unit target, AbilityData ability)
        {
            // Any one status with a positive reflect fraction that matches the ability is enough.
            if (target == null || ability == null) return false;

            var dmgE = ability.Damage;
            var element = dmgE?.Element ?? ElementFlags.None;

            foreach (var e in target.State.StatusEffects.ActiveEffects)
            {
                if (e is not DataStatusEffect d || d.So == null || d.So.ReflectFraction <= 0f) continue;
                // Spell-only reflects ignore Physical abilities.
                if (d.So.ReflectSpellsOnly && ability.Category != AbilityCategory.Mental) continue;
                // An element filter requires at least one shared element flag; an ability with no
                // element never passes a filtered reflect.
                if (d.So.ReflectElements != ElementFlags.None && (element & d.So.ReflectElements) == 0) continue;
                return true;
            }

            return false;
        }

        // Units a reflected ability hits instead: the caster alone, or, for an area ability,
        // every living unit in that area around the caster (the caster included).
        private Unit[] ReflectedTargets(Unit caster, AbilityData ability)
        {
            // The area is centered on the caster's own tile, with the radius from the caster's
            // mastery tier.
            var grid = GridSystem.Instance;
            var center = grid?.GetTile(caster.GridCoord);
            int radius = ability.AreaRadiusAt(AbilityMastery.TierFor(caster, ability));
            // Single-target abilities, or a caster off the grid, reflect onto the caster alone.
            if (center == null || radius <= 0) return new[] { caster };

            var list = new List<Unit>();
            foreach (var c in AoECells(center, radius))
            {
                var t = grid.GetTile(c);
                if (t?.Occupant is Unit u && u.IsAlive && !list.Contains(u)) list.Add(u);
            }
            // The caster is added even when standing outside its own area, as long as it is alive.
            if (caster.IsAlive && !list.Contains(caster)) list.Add(caster);
            return list.ToArray();
        }

        // The unit an ability is aimed at: the locked unit, the center tile's occupant, or the first target.
        private static Unit PrimaryTarget(Unit[] targets, Tile centerTile, Unit lockUnit)
        {
            // A living lock unit wins over the center tile's occupant and the first target.
            if (lockUnit != null && lockUnit.IsAlive) return lockUnit; // a charge locked its mark at commit
            if (centerTile?.Occupant is Unit u) return u;
            return targets != null && targets.Length > 0 ? targets[0] : null;
        }

        // Damage a unit would take from a typed amount after its own modifiers; 0 when immune.
        private int ComputeReceiveDamage(Unit unit, int amount, ElementFlags element, AbilityCategory category)
        {
            // Runs only the target's receive modifiers and returns the number, publishing nothing;
            // used for tile content and the thorns preview.
            if (amount <= 0 || unit == null) return 0;
            var packet = new DamagePacket { Elements = element, Category = category, BaseMagnitude = amount };
            var ctx = new DamageReceiveContext { Packet = packet, IncomingDamage = amount };
            unit.State.Query(ctx);
            ctx.Recompute();
            return ctx.WasImmune ? 0 : Mathf.Max(0, Mathf.RoundToInt(ctx.FinalDamage));
        }

        // Damage the attacker takes back from a reflect, or from the defender's on-hurt effects
        // for a Contact ability; (0, null) when neither applies.
        public (int damage, string reason) PredictSelfDamage(Unit attacker, Unit defender, AbilityData ability)
        {
            // Only damaging abilities can hurt their user back; reflection is checked before
            // thorns and, when it applies, the thorns total is not added.
            if (attacker == null || defender == null || ability == null || !ability.DealsDamage) return (0, null);
            if (Reflects(defender, ability))
            {
                // Reflected damage is computed with the attacker as both caster and target, so its
                // own deal and receive modifiers both apply.
                var self = ComputeDamage(attacker, attacker, ability);
                return (self.WasImmune ? 0 : Mathf.Max(0, Mathf.RoundToInt(self.FinalDamage)), "Reflects");
            }
            if (ability.Contact)
            {
                // Only DamageEffect entries add thorns; status-applying on-hurt effects are not
                // counted.
                int thorns = 0;
                var effects = defender.State.Equipment?.WornOnHurtEffects;
                if (effects != null)
                    foreach (var eff in effects)
                        if (eff is DamageEffect d) thorns += ComputeReceiveDamage(attacker, d.Power, d.Element, AbilityCategory.Physical);
                if (thorns > 0) return (thorns, "Thorns");
            }
            return (0, null);
        }

        /// <summary>
        /// Public wrapper so targeting and UI can test reflection without the private helper.
        /// </summary>
        public bool IsReflected(Unit defender, AbilityData ability) => Reflects(defender, ability);

        private void ApplyRemoveStatuses(Unit target, RemoveStatusEffect effect)
        {
            // Removes each collected status and announces it by display name, or by Id when the
            // status has no data asset.
            foreach (var data in CollectCleansed(target, effect))
            {
                target.State.StatusEffects.RemoveEffect(data.Id);
                EventBus.Publish(new StatusRemovedEvent(target, data.So != null ? data.So.DisplayName : data.Id));
            }

            // Cleansing the Casting status also cancels the Charge it belongs to.
            if (_castingStatus != null && IsCharging(target) && !target.State.StatusEffects.HasEffect(_castingStatus.Id))
                CancelCharge(target);
        }

        // Named statuses first, then a sweep of cleansable statuses by polarity (up to Count when set).
        // A status already named isn't collected twice.
        private List<DataStatusEffect> CollectCleansed(Unit target, RemoveStatusEffect effect)
        {
            // Returns an empty list for a null effect or target, so previews of abilities without
            // removal show nothing.
            var hits = new List<DataStatusEffect>();
            if (effect == null || target == null) return hits;

            var active = target.State.StatusEffects.ActiveEffects;

            // Named statuses — DataStatusEffects only.
            if (effect.Statuses != null && effect.Statuses.Length > 0)
            {
                foreach (var e in active)
                {
                    if (e is not DataStatusEffect d || d.So == null) continue;
                    if (Array.IndexOf(effect.Statuses, d.So) >= 0) hits.Add(d);
                }
            }

            // Sweep half.
            if (effect.Sweep != CleanseFilter.None)
            {
                // A Count of 0 or less means the sweep has no limit.
                int maxRemovals = effect.Count > 0 ? effect.Count : int.MaxValue;
                foreach (var e in active)
                {
                    if (maxRemovals <= 0) break;
                    if (e is not DataStatusEffect d || d.So == null) continue;
                    if (!d.So.Cleansable) continue;
                    // Skipping named hits keeps a status from being listed twice and from using up
                    // a sweep slot.
                    if (hits.Contains(d)) continue;

                    // Unknown filter values match nothing.
                    bool pass = effect.Sweep switch
                    {
                        CleanseFilter.Buffs   => d.So.Polarity == StatusPolarity.Buff,
                        CleanseFilter.Debuffs => d.So.Polarity == StatusPolarity.Debuff,
                        CleanseFilter.Any     => true,
                        _ => false,
                    };
                    if (!pass) continue;

                    hits.Add(d);
                    maxRemovals--;
                }
            }

            return hits;
        }

        // Statuses the ability's removal would take off the target right now, for the preview.
        public List<DataStatusEffect> PreviewCleanse(AbilityData ability, Unit target)
        {
            // A null ability becomes a null removal effect, which yields an empty list.
            return CollectCleansed(target, ability?.StatusRemoval);
        }

        // =============================================================
        // Damage pipeline: damage is a Packet; two contexts consult
        // independent rule sets over the same numbers.
        // =============================================================

        // Ability overload: mastery power and ballistic bonus, then the packet pipeline.
        public DamageReceiveContext ComputeDamage(Unit caster, Unit target, AbilityData ability)
        {
            // Applies mastery power first, then the ballistic bonus as a multiplier: power 40 with
            // a 0.072 bonus becomes 42.88 before modifiers.
            var dmgE = ability.Damage;
            int tier = AbilityMastery.TierFor(caster, ability);
            float power = ability.PowerAt(tier, dmgE?.Power ?? 0)
                * (1f + BallisticBonus(caster.GridCoord, target.GridCoord, ability));
            return ComputeDamage(caster, target, dmgE?.Element ?? ElementFlags.None,
                ability.Category, power, dmgE?.ScaleStat ?? CombatStat.Auto,
                dmgE?.GuardStat ?? CombatStat.Auto);
        }

        // The single damage source of truth: phase one lets caster-side modifiers act on the
        // packet; phase two lets the target's present state act on the same packet.
        public DamageReceiveContext ComputeDamage(Unit caster, Unit target,
            ElementFlags element, AbilityCategory category, float power,
            CombatStat scaleStat = CombatStat.Auto, CombatStat guardStat = CombatStat.Auto)
        {
            // SourceCoord records where the hit came from, available to receive-side rules.
            var packet = new DamagePacket
            {
                Elements = element, Category = category,
                GuardStat = guardStat, BaseMagnitude = power,
                SourceCoord = caster.GridCoord,
            };

            // FinalDamage starts at the raw power; the caster's state query adjusts it in phase
            // one.
            var deal = new DamageDealContext
            {
                Packet = packet, Category = category,
                ScaleStat = scaleStat, FinalDamage = power,
            };
            caster.State.Query(deal);

            // Phase two starts from the caster-adjusted number as incoming damage, then the
            // target's state adjusts it.
            var ctx = new DamageReceiveContext { Packet = packet, IncomingDamage = deal.FinalDamage };
            target.State.Query(ctx);
            ctx.Recompute();
            // An absorbed hit is a heal expressed in damage units: FinalDamage stays negative so
            // previews read the sign naturally; the resolve paths heal instead.
            if (ctx.WasAbsorbed) ctx.FinalDamage = -Mathf.Abs(ctx.IncomingDamage);
            return ctx;
        }

        public int ComputeHitChance(Unit attacker, Unit target)
        {
            // Hit chance by the attacker's side relative to the target's facing:
            // 85 on the faced side, 100 on the opposite side, 92 on the flanks.
            Vector2Int delta = attacker.GridCoord - target.GridCoord;
            int side;
            if (Mathf.Abs(delta.x) >= Mathf.Abs(delta.y))
                side = delta.x > 0 ? 1 : 3;
            else
                side = delta.y > 0 ? 0 : 2;

            // Side relative to facing; +4 keeps it non-negative before the modulo. Example:
            // attacker at offset (3,1) is side 1; facing 1 gives 0 → 85, facing 3 gives 2 → 100,
            // facing 0 or 2 gives 92.
            int relative = (side - (int)target.State.Position.Facing + 4) % 4;
            return relative switch { 0 => 100 - 15, 2 => 100, _ => 100 - 8 };
        }

        public HealReceiveContext ComputeHeal(Unit target, AbilityData ability)
        {
            // A heal part takes priority over a lifegain part; with neither, the amount is 0 and
            // the kind is Lifegain.
            int power = ability.HealPart != null ? ability.HealPart.Power
                : ability.LifegainPart != null ? ability.LifegainPart.Power : 0;
            var kind = ability.HealPart != null ? EffectType.Heal : EffectType.Lifegain;
            var ctx = new HealReceiveContext { Kind = kind, Amount = Mathf.Max(0, power) };
            // The target's state may change the amount or flip it to damage through
            // InvertToDamage.
            target.State.Query(ctx);
            return ctx;
        }

        // Whether the target has any reaction it could afford against this hit.
        public bool HasReactionAvailable(Unit target, DamageReceiveContext ctx)
        {
            // Checks only spellbook abilities flagged UsableAsReaction; builtin reactions need a
            // positive chance in ctx, while custom ones need only their stamina cost.
            if (target?.State == null) return false;
            int stamina = target.State.Resources.CurrentStamina;
            foreach (var ability in target.State.Spellbook.Abilities)
            {
                if (ability == null || !ability.UsableAsReaction) continue;
                switch (ability.BuiltinReaction)
                {
                    case ReactionChoice.Dodge:
                        if (ctx != null && ctx.DodgeChance > 0 && stamina >= ctx.DodgeStaminaCost) return true;
                        break;
                    case ReactionChoice.Counter:
                        if (ctx != null && ctx.CounterChance > 0 && stamina >= ctx.CounterStaminaCost) return true;
                        break;
                    case ReactionChoice.Block:
                        if (ctx != null && ctx.BlockChance > 0 && stamina >= ctx.BlockStaminaCost) return true;
                        break;
                    default:
                        if (stamina >= ComputeEffectiveCost(target, ability)) return true;
                        break;
                }
            }
            return false;
        }

        // Preview numbers for an attack or heal on a defender.
        public CombatPreviewData PredictOutcome(Unit attacker, Unit defender, AbilityData ability)
        {
            // Missing ability or defender gives a neutral preview with 100 in the second numeric
            // slot, the same shape used for non-damaging abilities below.
            if (ability == null || defender == null)
                return new CombatPreviewData(defender, 0, 100, 0, 0, 0, 0, 0, 0, 0, false, false);

            // Pure heals preview as negative damage, or positive when the target inverts heals
            // into harm.
            if (ability.IsHealing && !ability.DealsDamage)
            {
                var heal = ComputeHeal(defender, ability);
                int amount = Mathf.Max(0, heal.Amount);
                float healCrit = CritChanceFor(attacker, ability.HealPart?.CritChance ?? 0f);
                return new CombatPreviewData(defender, heal.InvertToDamage ? amount : -amount, 100, 0, 0, 0, 0, 0,
                    Mathf.RoundToInt(healCrit * 100f), 0, false, false);
            }
            // Abilities that neither damage nor heal get the neutral preview.
            if (!ability.DealsDamage && !ability.IsHealing)
                return new CombatPreviewData(defender, 0, 100, 0, 0, 0, 0, 0, 0, 0, false, false);

            var ctx = ComputeDamage(attacker, defender, ability);
            // Absorbed hits show as a negative number, immune hits as 0, and anything else as at
            // least 1.
            int damage = ctx.WasAbsorbed
                ? -Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(ctx.FinalDamage)))
                : ctx.WasImmune ? 0 : Mathf.Max(1, Mathf.RoundToInt(ctx.FinalDamage));
            // Positive damage is reduced by all shield points the defender holds.
            if (damage > 0) damage = Mathf.Max(0, damage - TotalShield(defender));
            // A reflected ability shows no damage on the defender; PredictSelfDamage reports what
            // returns to the attacker.
            if (Reflects(defender, ability)) damage = 0;

            bool area = ability.IsAreaEffect;
            var book = defender.State.Spellbook;
            // Area abilities skip the hit roll and reactions in ResolveDamage, so they preview
            // 100% hit and no reaction chances.
            int hit = area ? 100 : ComputeHitChance(attacker, defender);
            int dodge = area || !book.HasBuiltinReaction(ReactionChoice.Dodge) ? 0 : ctx.DodgeChance;
            int counter = area || !book.HasBuiltinReaction(ReactionChoice.Counter) ? 0 : ctx.CounterChance;
            // Block also needs a blockable incoming ability, matching ReactionChanceCost.
            int block = area || !ability.IsBlockable || !book.HasBuiltinReaction(ReactionChoice.Block) ? 0 : ctx.BlockChance;
            int crit = Mathf.RoundToInt(CritChanceFor(attacker, ability.Damage?.CritChance ?? 0f) * 100f);
            float final = ctx.WasAbsorbed ? -Mathf.Abs(ctx.FinalDamage) : ctx.WasImmune ? 0f : ctx.FinalDamage;
            // Percent change from incoming to final: incoming 40, final 30 gives −25; near-zero
            // incoming shows 0.
            int modifierPercent = ctx.IncomingDamage > 0.01f
                ? Mathf.RoundToInt((final / ctx.IncomingDamage - 1f) * 100f)
                : 0;
            bool canReact = !area && HasReactionAvailable(defender, ctx);
            // Mitigation is hidden for absorbed or immune hits.
            int mitigated = ctx.WasAbsorbed || ctx.WasImmune ? 0 : Mathf.Max(0, Mathf.RoundToInt(ctx.MitigatedAmount));
            return new CombatPreviewData(defender, damage, hit, dodge, counter, block, mitigated, 0, crit, modifierPercent, canReact, ctx.WasImmune);
        }

        // Crit chance: the ability's own plus the caster's Precision.
        private static float CritChanceFor(Unit caster, float abilityCrit)
        {
            // Clamped to 0..1, so large Precision cannot push crit chance past certain.
            return Mathf.Clamp01(abilityCrit + (caster != null ? caster.State.Resources.Precision * PrecisionCritPerPoint : 0f));
        }

        // A single damaging hit: hit roll, pipeline, defender reaction, crit, shields, lifesteal.
        // Returns false when the hit missed or was avoided.
        private bool ResolveDamage(Unit caster, Unit target, AbilityData ability, bool allowDefense = true)
        {
            var dmgE = ability.Damage;
            (ReactionChoice builtin, AbilityData custom)? chosen = null;
            // A pending choice is consumed only by a defended single-target hit; area hits leave
            // it waiting for a later hit.
            if (allowDefense && !ability.IsAreaEffect && _pendingReactions.TryGetValue(target, out var pending))
            {
                _pendingReactions.Remove(target);
                chosen = pending;
            }

            if (!ability.IsAreaEffect)
            {
                int hitChance = ComputeHitChance(caster, target);
                // Range(0, 100) with ints returns 0..99, so a hit chance of 85 misses on rolls
                // 85–99, 15% of the time.
                if (UnityEngine.Random.Range(0, 100) >= hitChance)
                {
                    EventBus.Publish(new UnitMissedEvent(target, caster));
                    return false;
                }
            }

            var ctx = ComputeDamage(caster, target, ability);
            // Absorbed hits heal the target at least 1 HP and get no reaction; lifesteal with
            // negative damage hurts the caster.
            if (ctx.WasAbsorbed)
            {
                int healed = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(ctx.FinalDamage)));
                target.State.Resources.ModifyHP(healed);
                EventBus.Publish(new UnitHealedEvent(target, healed, false));
                ApplyLifesteal(caster, dmgE.Lifesteal, dmgE.Element, -healed);
                return true;
            }
            // Immune hits count as landed, so the ability's other effects still apply, but no
            // reaction is rolled.
            if (ctx.WasImmune)
            {
                EventBus.Publish(new UnitDamagedEvent(target, caster, 0, ctx));
                return true;
            }

            var result = ReactionResult.None;
            if (allowDefense && !ability.IsAreaEffect)
            {
                // A chosen custom reaction wins; a chosen builtin is looked up in the spellbook,
                // and choosing None declines to react; with no pending choice one is picked
                // automatically.
                AbilityData reaction = chosen.HasValue
                    ? chosen.Value.custom ?? (chosen.Value.builtin != ReactionChoice.None
                        ? target.State.Spellbook.GetBuiltinReaction(chosen.Value.builtin)
                        : null)
                    : PickAutoReaction(target, ctx, ability);
                if (reaction != null)
                    result = ResolveReaction(reaction, ctx, target, caster, ability);
            }
            // An avoided hit returns false, so ApplyEffect skips that target's effects as for a
            // miss.
            if (result == ReactionResult.Avoided) return false;

            int dmg = Mathf.Max(0, Mathf.RoundToInt(ctx.FinalDamage));
            // Crit is rolled after reactions on the reduced damage, then shields soak the result.
            // Example: 20 damage crits to 30, a 12-point shield leaves 18 for HP.
            bool crit = dmg > 0 && UnityEngine.Random.value < CritChanceFor(caster, dmgE.CritChance);
            if (crit) dmg = Mathf.RoundToInt(dmg * CritMultiplier);
            int absorbed = ConsumeShields(target, dmg);
            dmg -= absorbed;
            ctx.Prevented = absorbed;

            target.State.Resources.ModifyHP(-dmg);
            EventBus.Publish(new UnitDamagedEvent(target, caster, dmg, ctx, crit));
            // Lifesteal uses damage after shields, so soaked damage gives nothing back.
            ApplyLifesteal(caster, dmgE.Lifesteal, dmgE.Element, dmg);
            if (!target.IsAlive) ResolveDeathOrDown(target);
            return true;
        }

        /// <summary>
        /// A chance of 0 or less never succeeds; 100 always does, since rolls stop at 99.
        /// </summary>
        private static bool Roll(int chancePercent)
            => chancePercent > 0 && UnityEngine.Random.Range(0, 100) < chancePercent;

        // Success chance and stamina cost of a reaction against this hit.
        private (int chance, int cost) ReactionChanceCost(AbilityData rx, DamageReceiveContext rcv, AbilityData incoming, Unit defender)
        {
            switch (rx.BuiltinReaction)
            {
                case ReactionChoice.Dodge:   return (rcv.DodgeChance, rcv.DodgeStaminaCost);
                case ReactionChoice.Counter: return (rcv.CounterChance, rcv.CounterStaminaCost);
                case ReactionChoice.Block:   return (incoming.IsBlockable ? rcv.BlockChance : 0, rcv.BlockStaminaCost);
                // Custom reactions succeed on every roll and cost their normal ability price.
                default:                     return (100, ComputeEffectiveCost(defender, rx));
            }
        }

        // With no reaction chosen: the affordable Dodge or Block with the best chance.
        private AbilityData PickAutoReaction(Unit target, DamageReceiveContext rcv, AbilityData incoming)
        {
            // Only Dodge and Block are ever chosen automatically; Counter needs an explicit
            // choice.
            var book = target.State.Spellbook;
            int stamina = target.State.Resources.CurrentStamina;
            AbilityData best = null;
            int bestChance = 0;

            void Consider(ReactionChoice choice, int chance, int cost)
            {
                // Options with no chance, or that the defender cannot afford, are skipped, as are
                // builtins missing from the spellbook.
                if (chance <= 0 || stamina < cost) return;
                var candidate = book.GetBuiltinReaction(choice);
                if (candidate != null && chance > bestChance)
                {
                    best = candidate;
                    bestChance = chance;
                }
            }

            Consider(ReactionChoice.Dodge, rcv.DodgeChance, rcv.DodgeStaminaCost);
            // Block is considered after Dodge and must have a strictly higher chance to replace
            // it, so ties favour Dodge.
            Consider(ReactionChoice.Block, incoming.IsBlockable ? rcv.BlockChance : 0, rcv.BlockStaminaCost);
            return best;
        }

        // Rolls and pays for a reaction, then applies its block, mitigation, retaliation, heals,
        // statuses, dodge and riposte.
        private ReactionResult ResolveReaction(AbilityData rx, DamageReceiveContext rcvCtx, Unit defender, Unit attacker, AbilityData incoming)
        {
            var (chance, cost) = ReactionChanceCost(rx, rcvCtx, incoming, defender);
            // An unaffordable reaction or a failed roll costs nothing and leaves the hit
            // unchanged.
            if (chance <= 0 || defender.State.Resources.CurrentStamina < cost) return ReactionResult.None;
            if (!Roll(chance)) return ReactionResult.None;

            defender.State.Resources.ModifyStamina(-cost, voluntary: false);
            EventBus.Publish(new ReactionUsedEvent(defender, attacker, rx.AbilityName, true));

            bool avoided = false, mitigated = false;

            // The builtin Block adds its BlockAmount as flat reduction; the blocked portion is
            // recorded separately and MitigatedAmount is restored so the block is not reported as
            // mitigation.
            if (rx.BuiltinReaction == ReactionChoice.Block)
            {
                rcvCtx.WasBlocked = true;
                float keptMitigation = rcvCtx.MitigatedAmount;
                float before = rcvCtx.FinalDamage;
                rcvCtx.FlatReduction += rcvCtx.BlockAmount;
                rcvCtx.Recompute();
                rcvCtx.BlockedAmount = before - rcvCtx.FinalDamage;
                rcvCtx.MitigatedAmount = keptMitigation;
                mitigated = true;
            }

            // Reaction-specific reductions stack on top: flat reduction adds, and a 0.25 damage
            // reduction multiplies mitigation by 0.75; the difference adds to BlockedAmount.
            if (rx.ReactionFlatMitigation > 0 || rx.ReactionDamageReduction > 0f)
            {
                float keptMitigation = rcvCtx.MitigatedAmount;
                float before = rcvCtx.FinalDamage;
                rcvCtx.FlatReduction += rx.ReactionFlatMitigation;
                rcvCtx.MitigationMultiplier *= 1f - rx.ReactionDamageReduction;
                rcvCtx.Recompute();
                rcvCtx.WasBlocked = true;
                rcvCtx.BlockedAmount += Mathf.Max(0f, before - rcvCtx.FinalDamage);
                rcvCtx.MitigatedAmount = keptMitigation;
                mitigated = true;
            }

            // Retaliation runs the full damage pipeline with the defender as caster and applies
            // its final value floored at 0.
            if (rx.ReactionRetaliateDamage > 0 && attacker.IsAlive)
            {
                var back = ComputeDamage(defender, attacker, rx.Damage?.Element ?? ElementFlags.None,
                    rx.Category, rx.ReactionRetaliateDamage);
                int dmg = Mathf.Max(0, Mathf.RoundToInt(back.FinalDamage));
                attacker.State.Resources.ModifyHP(-dmg);
                EventBus.Publish(new UnitDamagedEvent(attacker, defender, dmg, back));
                if (!attacker.IsAlive) ResolveDeathOrDown(attacker);
            }

            // Status ids go through the id-based TryApplyStatus, which has no Resolve resistance
            // roll.
            if (!string.IsNullOrEmpty(rx.ReactionAttackerStatusId) && attacker.IsAlive)
                TryApplyStatus(attacker, rx.ReactionAttackerStatusId, rx.ReactionAttackerStatusDuration);

            // The self heal bypasses heal modifiers and is applied as its raw number.
            if (rx.ReactionSelfHeal > 0)
            {
                defender.State.Resources.ModifyHP(rx.ReactionSelfHeal);
                EventBus.Publish(new UnitHealedEvent(defender, rx.ReactionSelfHeal, false));
            }

            if (!string.IsNullOrEmpty(rx.ReactionSelfStatusId))
                TryApplyStatus(defender, rx.ReactionSelfStatusId, rx.ReactionSelfStatusDuration);

            // An avoiding reaction marks the hit dodged and makes ResolveDamage skip all damage,
            // crit and lifesteal.
            if (rx.ReactionAvoids)
            {
                rcvCtx.WasDodged = true;
                EventBus.Publish(new UnitDodgedEvent(defender, attacker));
                avoided = true;
            }

            // Riposte needs the hit not to have been avoided; it is queued, not applied now.
            if (rx.RipostesWithBasicAttack && !avoided)
            {
                rcvCtx.WasCountered = true;
                EventBus.Publish(new UnitCounteredEvent(defender, attacker));
                TryRiposte(defender, attacker);
            }

            if (avoided) return ReactionResult.Avoided;
            return mitigated ? ReactionResult.Blocked : ReactionResult.None;
        }

        // Queues a basic-attack riposte when the attacker is within the defender's reach.
        private void TryRiposte(Unit defender, Unit attacker)
        {
            // Either side being dead cancels the riposte before anything is queued.
            if (defender == null || attacker == null || !defender.IsAlive || !attacker.IsAlive) return;
            var basic = PickBasicAttack(defender);
            if (basic == null) return;
            // The defender must be within the basic attack's range of the attacker.
            if (defender.DistanceTo(attacker) > basic.Range) return;
            // Queued behind the current action, so the riposte plays after the incoming hit has
            // resolved.
            EnqueueAction(RiposteAsync(defender, attacker, basic));
        }

        // First equipped single-target physical attack that needs no charge.
        private static AbilityData PickBasicAttack(Unit unit)
        {
            // Picks the first match in EquippedActives order; units without one cannot riposte.
            foreach (var ability in unit.State.EquippedActives())
            {
                if (ability != null && ability.DealsDamage && ability.Category == AbilityCategory.Physical
                    && ability.ChargeTicks == 0 && !ability.IsAreaEffect)
                    return ability;
            }
            return null;
        }

        private IEnumerator RiposteAsync(Unit defender, Unit attacker, AbilityData ability)
        {
            CombatInput.Acquire();
            try
            {
                // Either unit may have died while the riposte waited in the queue.
                if (!defender.IsAlive || !attacker.IsAlive) yield break;

                defender.FaceToward(attacker.transform.position);
                Vector3 impact = attacker.transform.position;
                bool impactFired = false, visualClaimed = false;
                EventBus.Publish(new AbilityAnnouncingEvent(defender, ability, impact,
                    () => impactFired = true,
                    () => visualClaimed = true));
                float deadline = Time.time + (visualClaimed ? 3f : ImpactFallbackFor(defender));
                yield return new WaitUntil(() => impactFired || Time.time >= deadline);

                try { EventBus.Publish(new ReactionUsedEvent(defender, attacker, "Riposte", true)); }
                catch (Exception e) { Debug.LogError($"[ActionSystem] Riposte ReactionUsedEvent threw: {e.Message}"); }
                // allowDefense false means the riposte cannot be reacted to, so it cannot trigger
                // a further riposte.
                try { ResolveDamage(defender, attacker, ability, false); }
                catch (Exception e) { Debug.LogError($"[ActionSystem] Riposte ResolveDamage threw: {e.Message}\n{e.StackTrace}"); }
                yield return null;
                yield return WaitForResolution(defender, new[] { attacker });
                try { EventBus.Publish(new AbilityResolvedEvent(defender, ability)); }
                catch (Exception e) { Debug.LogError($"[ActionSystem] Riposte AbilityResolvedEvent threw: {e.Message}"); }
            }
            finally
            {
                CombatInput.Release();
            }
        }

        // Heals (or, when inverted, harms) the target; a healed downed unit recovers.
        private void ResolveHeal(Unit caster, Unit target, HealEffect effect)
        {
            // Down state is read before healing so a successful revive can be detected afterwards.
            bool wasDown = target.IsDown;
            var ctx = new HealReceiveContext { Kind = EffectType.Heal, Amount = Mathf.Max(0, effect.Power) };
            target.State.Query(ctx);
            int amount = Mathf.Max(0, ctx.Amount);
            // Heals can crit like attacks, using the heal effect's crit chance plus Precision.
            bool crit = amount > 0 && UnityEngine.Random.value < CritChanceFor(caster, effect.CritChance);
            if (crit) amount = Mathf.RoundToInt(amount * CritMultiplier);

            // An inverted heal deals at least 1 Holy damage directly, without the damage pipeline
            // or shields.
            if (ctx.InvertToDamage)
            {
                int dmg = Mathf.Max(1, amount);
                target.State.Resources.ModifyHP(-dmg);
                EventBus.Publish(new UnitDamagedEvent(target, caster, dmg, MinimalDamageCtx(ElementFlags.Holy, dmg), crit));
                if (!target.IsAlive) ResolveDeathOrDown(target);
                return;
            }

            target.State.Resources.ModifyHP(amount);
            EventBus.Publish(new UnitHealedEvent(target, amount, crit));
            // A unit that was down and is alive after the heal recovers: its down status is
            // removed and recovery announced.
            if (wasDown && target.IsAlive)
            {
                target.State.StatusEffects.RemoveEffect("down");
                EventBus.Publish(new UnitRecoveredEvent(target, false));
            }
        }

        /// <summary>
        /// Lifegain applies its raw power with no heal modifiers, crit or revive handling.
        /// </summary>
        private void ResolveLifegain(Unit target, LifegainEffect effect)
        {
            int amount = Mathf.Max(0, effect.Power);
            target.State.Resources.ModifyHP(amount);
            EventBus.Publish(new UnitHealedEvent(target, amount, false));
        }

        // Heals the caster by a share of the damage dealt; negative damage (absorbed hits) hurts it instead.
        private void ApplyLifesteal(Unit caster, float lifesteal, ElementFlags element, int signedDamage)
        {
            if (lifesteal <= 0f || caster == null || !caster.IsAlive) return;
            // Mathf.RoundToInt rounds halves to even: 18 damage at 0.3 gives 5; an absorbed −6 at
            // 0.5 gives −3, hurting the caster.
            int amount = Mathf.RoundToInt(signedDamage * lifesteal);
            if (amount == 0) return;
            caster.State.Resources.ModifyHP(amount);
            if (amount > 0)
            {
                EventBus.Publish(new UnitHealedEvent(caster, amount, false));
                return;
            }
            int dmg = -amount;
            EventBus.Publish(new UnitDamagedEvent(caster, caster, dmg, MinimalDamageCtx(element, dmg)));
            if (!caster.IsAlive) ResolveDeathOrDown(caster);
        }

        /// <summary>
        /// Carries only element and amount for damage that skipped the pipeline, so event listeners
        /// get a context with matching incoming and final numbers.
        /// </summary>
        private static DamageReceiveContext MinimalDamageCtx(ElementFlags element, int dmg)
        {
            return new DamageReceiveContext
            {
                Packet = new DamagePacket { Elements = element, BaseMagnitude = dmg },
                IncomingDamage = dmg,
                FinalDamage = dmg,
            };
        }

        private void TryApplyStatus(Unit target, string statusId, int duration)
        {
            if (string.IsNullOrEmpty(statusId)) return;
            // DurationOverride starts at −1 so the target's query can set 0 or more to override
            // the requested duration.
            var ctx = new StatusApplyContext { StatusId = statusId, DurationOverride = -1 };
            target.State.Query(ctx);
            if (!ctx.CanApply) return;
            int finalDuration = ctx.DurationOverride >= 0 ? ctx.DurationOverride : duration;
            // The factory may not know the id; then nothing is applied or announced.
            var status = StatusEffectFactory.Create(statusId, finalDuration);
            if (status == null) return;
            target.State.StatusEffects.AddEffect(status);
            EventBus.Publish(new StatusAppliedEvent(target, statusId, finalDuration, null));
        }

        // Debuffs from another unit may be resisted by the target's Resolve (up to 60%).
        private void TryApplyStatus(Unit target, StatusEffectSO so, int durationOverride, Unit source)
        {
            // A null status asset does nothing.
            if (so == null) return;
            var ctx = new StatusApplyContext { StatusId = so.Id, DurationOverride = -1 };
            target.State.Query(ctx);
            if (!ctx.CanApply) return;

            // Only debuffs from another unit can be resisted: Resolve 20 gives 30%, and 40 or more
            // hits the 60% cap.
            if (so.Polarity == StatusPolarity.Debuff && source != null && source != target
                && UnityEngine.Random.value < Mathf.Min(0.6f, target.State.Resources.Resolve * 0.015f))
            {
                EventBus.Publish(new StatusResistedEvent(target, so.DisplayName, source));
                return;
            }

            // Duration priority: the target's override when 0 or more, then a positive requested
            // duration, else the status default.
            int duration = ctx.DurationOverride >= 0 ? ctx.DurationOverride
                : durationOverride > 0 ? durationOverride : so.DefaultDuration;
            target.State.StatusEffects.AddEffect(new DataStatusEffect(so, source, duration));
            EventBus.Publish(new StatusAppliedEvent(target, so.DisplayName, duration, source));
        }

        // Per-turn damage and healing from a unit's data statuses, scaled by stacks.
        public void ApplyStatusTick(Unit unit)
        {
            // Dead or null units get no tick.
            if (unit == null || !unit.IsAlive) return;
            // Iterates a copy because tick damage can down the unit, and downing clears every
            // status from the live list.
            foreach (var effect in new List<StatusEffect>(unit.State.StatusEffects.ActiveEffects))
            {
                if (!unit.IsAlive) return;
                if (effect is not DataStatusEffect d) continue;
                if (d.So.DamagePerTurn > 0)
                    ApplyTickDamage(unit, d.So.DamagePerTurn * d.Stacks, d.So.Element);
                if (unit.IsAlive && d.So.HealPerTurn > 0)
                    ApplyTickHeal(unit, d.So.HealPerTurn * d.Stacks);
            }
        }

        /// <summary>
        /// Tick damage is Mental, has the unit as its own source, and goes through receive
        /// modifiers only.
        /// </summary>
        private void ApplyTickDamage(Unit unit, int amount, ElementFlags element)
        {
            var packet = new DamagePacket { Elements = element, Category = AbilityCategory.Mental, BaseMagnitude = amount };
            var ctx = new DamageReceiveContext { Packet = packet, IncomingDamage = amount };
            unit.State.Query(ctx);
            ctx.Recompute();
            if (ctx.WasAbsorbed)
            {
                int healed = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(ctx.FinalDamage)));
                unit.State.Resources.ModifyHP(healed);
                EventBus.Publish(new UnitHealedEvent(unit, healed, false));
                return;
            }
            // Immune ticks are silent, unlike ApplyReceiveDamage which reports 0.
            if (ctx.WasImmune) return;
            int dmg = Mathf.Max(0, Mathf.RoundToInt(ctx.FinalDamage));
            if (dmg <= 0) return;
            unit.State.Resources.ModifyHP(-dmg);
            EventBus.Publish(new UnitDamagedEvent(unit, unit, dmg, ctx));
            if (!unit.IsAlive) ResolveDeathOrDown(unit);
        }

        /// <summary>
        /// Heal ticks use heal modifiers and may be inverted into Holy damage.
        /// </summary>
        private void ApplyTickHeal(Unit unit, int amount)
        {
            var ctx = new HealReceiveContext { Kind = EffectType.Heal, Amount = amount };
            unit.State.Query(ctx);
            int heal = Mathf.Max(0, ctx.Amount);
            if (heal <= 0) return;

            if (ctx.InvertToDamage)
            {
                unit.State.Resources.ModifyHP(-heal);
                EventBus.Publish(new UnitDamagedEvent(unit, unit, heal, MinimalDamageCtx(ElementFlags.Holy, heal)));
                if (!unit.IsAlive) ResolveDeathOrDown(unit);
            }
            else
            {
                int before = unit.State.Resources.CurrentHP;
                unit.State.Resources.ModifyHP(heal);
                // Reports only HP actually gained, so a unit at full health shows no heal.
                int gained = unit.State.Resources.CurrentHP - before;
                if (gained > 0) EventBus.Publish(new UnitHealedEvent(unit, gained, false));
            }
        }

        private static bool TargetsSettled(Unit[] targets)
        {
            // No targets means nothing to wait on; units without an IActionAnimator count as
            // settled.
            if (targets == null) return true;
            foreach (var t in targets)
            {
                if (t == null) continue;
                var anim = t.GetComponent<IActionAnimator>();
                if (anim != null && !anim.IsSettled) return false;
            }
            return true;
        }

        // " [Fire+Frost]" style tag, with the multiplier when it isn't 1.
        private static string ElementTag(ElementFlags e, float mult)
        {
            // Example: Fire and Frost at 1.5 give " [Fire+Frost ×1.5]"; a multiplier within 0.01
            // of 1 is left off.
            if (e == ElementFlags.None) return "";
            var names = new List<string>();
            foreach (var (flag, name) in ElementNames)
                if ((e & flag) != 0) names.Add(name);
            string joined = string.Join("+", names);
            return Mathf.Abs(mult - 1f) < 0.01f ? $" [{joined}]" : $" [{joined} ×{mult:0.##}]";
        }

        private static Vector3 Centroid(Unit[] targets)
        {
            // Empty or null target lists give the world origin.
            if (targets == null || targets.Length == 0) return Vector3.zero;
            Vector3 sum = Vector3.zero;
            foreach (var t in targets) sum += t.transform.position;
            return sum / targets.Length;
        }

        // Cells within radius (Manhattan) of the target tile, or of every cell of a large occupant's
        // footprint (one ring smaller); cells too far above or below the center are left out.
        public IEnumerable<Vector2Int> AoECells(Tile target, int radius)
        {
            // A large occupant spreads the area from every footprint cell with the radius reduced
            // by one, so its diamond matches the outer ring a single tile would give.
            var origins = new List<Vector2Int>();
            int reach = radius;
            if (target != null && target.Occupant is Unit large && large.FootprintSize > 1)
            {
                origins.AddRange(large.Cells);
                reach = Mathf.Max(0, radius - 1);
            }
            else
            {
                // A null target falls back to the default coordinate as the only origin.
                origins.Add(target != null ? target.Coord : default);
            }

            var grid = GridSystem.Instance;
            int centerHeight = target != null ? target.Height : 0;
            var cells = new HashSet<Vector2Int>();
            foreach (var origin in origins)
            {
                for (int x = -reach; x <= reach; x++)
                {
                    for (int y = -reach; y <= reach; y++)
                    {
                        if (Mathf.Abs(x) + Mathf.Abs(y) > reach) continue;
                        var cell = origin + new Vector2Int(x, y);
                        var tile = grid != null ? grid.GetTile(cell) : null;
                        // Cells differing from the center by more than radius height tiers are
                        // dropped; off-grid cells are kept, and callers skip them when no tile
                        // exists.
                        if (tile == null || Mathf.Abs(tile.Height - centerHeight) <= radius)
                            cells.Add(cell);
                    }
                }
            }
            // The set merges overlapping diamonds from a large footprint, so each cell appears
            // once.
            return cells;
        }

        // Who an ability aimed at this tile hits, by its targeting mode.
        public Unit[] GatherAtTile(Unit caster, AbilityData ability, Tile center)
        {
            // A null center hits nobody.
            if (center == null) return Array.Empty<Unit>();
            switch (ability.Targeting)
            {
                case TargetingMode.SingleEnemy:
                {
                    var u = center.Occupant as Unit;
                    // Single modes read the center tile's occupant, filtered by faction, self or
                    // down state as the mode requires.
                    return u != null && u.Faction != caster.Faction ? new[] { u } : Array.Empty<Unit>();
                }
                case TargetingMode.SingleTarget:
                {
                    var u = center.Occupant as Unit;
                    return u != null ? new[] { u } : Array.Empty<Unit>();
                }
                case TargetingMode.SingleNotSelf:
                {
                    var u = center.Occupant as Unit;
                    return u != null && u != caster ? new[] { u } : Array.Empty<Unit>();
                }
                case TargetingMode.SingleAlly:
                {
                    var u = center.Occupant as Unit;
                    return u != null && u.Faction == caster.Faction ? new[] { u } : Array.Empty<Unit>();
                }
                case TargetingMode.SingleCorpse:
                {
                    // Corpse targeting reads the tile's Corpse slot instead of its occupant.
                    var u = center.Corpse as Unit;
                    return u != null ? new[] { u } : Array.Empty<Unit>();
                }
                case TargetingMode.SingleDowned:
                {
                    var u = center.Occupant as Unit;
                    return u != null && u.IsDown ? new[] { u } : Array.Empty<Unit>();
                }
                case TargetingMode.AoE:
                case TargetingMode.AoEEnemy:
                case TargetingMode.AoEAlly:
                case TargetingMode.AoECorpse:
                case TargetingMode.AoEDowned:
                    // Every area mode shares GatherAoE, which applies its own faction, corpse and
                    // downed filters.
                    return GatherAoE(caster, ability, center);
                default:
                    return Array.Empty<Unit>();
            }
        }

        // Units in the ability's area around center, filtered by its AoE targeting mode.
        public Unit[] GatherAoE(Unit caster, AbilityData ability, Tile center)
        {
            // Radius comes from the caster's mastery tier, so the same ability covers more ground
            // at higher tiers.
            var hits = new List<Unit>();
            if (center == null) return hits.ToArray();

            var grid = GridSystem.Instance;
            bool corpses = ability.Targeting == TargetingMode.AoECorpse;
            bool downed = ability.Targeting == TargetingMode.AoEDowned;
            int radius = ability.AreaRadiusAt(AbilityMastery.TierFor(caster, ability));
            foreach (var c in AoECells(center, radius))
            {
                var tile = grid.GetTile(c);
                if (tile == null) continue;
                // Corpse modes look at corpses; all others look at occupants.
                var u = corpses ? tile.Corpse as Unit : tile.Occupant as Unit;
                if (u == null) continue;
                if (downed && !u.IsDown) continue;
                // Faction filtering only applies to living-area modes; plain AoE hits every unit
                // in range, the caster included.
                if (!corpses && !downed)
                {
                    bool hostile = u.Faction != caster.Faction;
                    if ((ability.Targeting == TargetingMode.AoEEnemy && !hostile)
                        || (ability.Targeting == TargetingMode.AoEAlly && hostile))
                        continue;
                }
                // A large unit covering several cells is added once.
                if (!hits.Contains(u)) hits.Add(u);
            }
            return hits.ToArray();
        }
    }
}
