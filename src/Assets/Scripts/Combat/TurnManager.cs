using System.Collections.Generic;
using System.Linq;
using Phalanx.Core;
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Combat
{
    /// <summary>One forecast slot of the turn order: a unit's turn, or a charged ability going off.</summary>
    public readonly struct TimelineEntry
    {
        public readonly Unit Unit;
        public readonly bool IsCast;
        public readonly AbilityData Cast;

        public TimelineEntry(Unit unit, bool isCast = false, AbilityData cast = null)
        {
            Unit = unit;
            IsCast = isCast;
            Cast = cast;
        }
    }

    /// <summary>
    /// The battle's clock (scene singleton). Every clock tick the pending charges count
    /// down (and fire), then each unit in play gains CT by its speed (× its CT-gain
    /// modifiers); the unit with the most CT at 100 or more takes the next turn (ties:
    /// the faster one, then the turn order set at the start). At a turn's start
    /// damage/heal-over-time lands, its statuses count down and expire and its passives
    /// recover HP/stamina; a downed unit instead rolls its recovery save. A turn ends with
    /// <see cref="EndTurn"/> and costs 100 CT. The battle ends as soon as the level's
    /// objectives are decided.
    /// </summary>
    public class TurnManager : MonoBehaviour
    {
        public static TurnManager Instance { get; private set; }

        const float TurnCost = 100f;
        const int MaxTicksPerFrame = 1000;

        private readonly List<Unit> _units = new List<Unit>();
        private bool _advancing;

        /// <summary>Every participant, in turn order, including the downed and the dead.</summary>
        public IReadOnlyList<Unit> Units => _units;
        public Unit ActiveUnit { get; private set; }
        public bool BattleActive { get; private set; }

        /// <summary>Turns taken so far this battle (1 = the first unit's turn).</summary>
        public int TurnNumber { get; private set; }
        public LevelObjectives Objectives { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        private void OnEnable()
        {
            EventBus.Subscribe<AbilityResolvedEvent>(OnAbilityResolved);
        }

        private void OnDisable()
        {
            EventBus.Unsubscribe<AbilityResolvedEvent>(OnAbilityResolved);
        }

        /// <summary>Sorts the turn order (fastest first) and starts the clock on the next frame.</summary>
        public void StartBattle(List<Unit> units)
        {
            _units.Clear();
            _units.AddRange(units.Where(u => u != null).OrderByDescending(u => u.Speed));
            foreach (var u in _units) u.State.Resources.SetCT(0f);
            TurnNumber = 0;
            ActiveUnit = null;
            BattleActive = true;
            EventBus.Publish(new BattleStartedEvent());
            _advancing = true;
        }

        public void SetObjectives(LevelObjectives objectives) => Objectives = objectives;

        /// <summary>Ends the active unit's turn; the next one starts once actions have played out.</summary>
        public void EndTurn()
        {
            if (!BattleActive || ActiveUnit == null) return;
            var unit = ActiveUnit;
            ActiveUnit = null;
            unit.State.Resources.ConsumeTurn();
            EventBus.Publish(new TurnEndedEvent(unit));
            if (CheckBattleEnd()) return;
            _advancing = true;
        }

        private void OnAbilityResolved(AbilityResolvedEvent _) => CheckBattleEnd();

        private void Update()
        {
            if (!_advancing || !BattleActive) return;
            if (ActionSystem.Instance != null && ActionSystem.Instance.IsAnimating) return;
            if (DialogueGate.IsOpen) return;
            Advance();
        }

        // Runs the clock until a unit's turn starts, a charge goes off (then waits for it
        // to play out), or the battle ends.
        private void Advance()
        {
            for (int tick = 0; tick < MaxTicksPerFrame && BattleActive; tick++)
            {
                Unit next = _units
                    .Where(u => u != null && u.InPlay && u.State.Resources.CT >= TurnCost)
                    .OrderByDescending(u => u.State.Resources.CT)
                    .ThenByDescending(u => u.Speed)
                    .FirstOrDefault();
                if (next != null)
                {
                    if (next.IsDown) { RollRecovery(next); continue; }
                    if (BeginTurn(next)) return;
                    continue;
                }

                ActionSystem.Instance?.TickCharges(_units);
                foreach (var u in _units)
                {
                    if (u == null || !u.InPlay) continue;
                    var ctx = new CtAccrualContext();
                    u.State.Query(ctx);
                    u.State.Resources.AdvanceCT(ctx.SpeedMult);
                }
                if (CheckBattleEnd()) return;
                if (ActionSystem.Instance != null && ActionSystem.Instance.IsAnimating) return;
            }
        }

        // Turn-start upkeep — damage/heal over time from the statuses in force, then their
        // countdown and the passive recovery — then the turn itself. False when the unit can't take it.
        private bool BeginTurn(Unit unit)
        {
            var res = unit.State.Resources;
            ActionSystem.Instance?.ApplyStatusTick(unit);
            var ctx = new TurnStartContext();
            unit.State.Query(ctx);
            res.ApplyTurnStart(ctx);
            foreach (var id in unit.State.StatusEffects.ExpiredThisTick.ToArray())
                EventBus.Publish(new UnitStatusExpiredEvent(unit, id));

            if (!unit.IsAlive || !ctx.CanAct)
            {
                if (unit.IsAlive) Debug.Log($"[Combat] {unit.UnitName} can't act this turn.");
                res.ConsumeTurn();
                return CheckBattleEnd();
            }

            TurnNumber++;
            ActiveUnit = unit;
            _advancing = false;
            EventBus.Publish(new TurnStartedEvent(unit, TurnNumber));
            return true;
        }

        // A downed unit's turn is its recovery save: back up at 1 HP, or one fail nearer death.
        private void RollRecovery(Unit unit)
        {
            var res = unit.State.Resources;
            res.ConsumeTurn();
            if (Random.value < res.RecoveryChance)
            {
                res.Recover();
                unit.State.StatusEffects.RemoveEffect("down");
                EventBus.Publish(new UnitRecoveredEvent(unit, false));
            }
            else if (res.FailRecovery())
            {
                unit.State.StatusEffects.RemoveEffect("down");
                EventBus.Publish(new UnitDiedEvent(unit));
            }
            else
            {
                Debug.Log($"[Combat] {unit.UnitName} fails a recovery save ({res.RecoveryFails}/{ResourceLayer.MaxRecoveryFails}).");
            }
            CheckBattleEnd();
        }

        private bool CheckBattleEnd()
        {
            if (!BattleActive) return true;
            var result = (Objectives ?? new LevelObjectives(null)).Evaluate(_units, TurnNumber);
            if (result == BattleResult.Ongoing) return false;
            BattleActive = false;
            ActiveUnit = null;
            _advancing = false;
            EventBus.Publish(new BattleEndedEvent(result));
            return true;
        }

        /// <summary>
        /// Forecasts the next <paramref name="count"/> slots of the turn order from the clock's
        /// current state: entry 0 is the active unit, then turns and charge releases as the
        /// clock would produce them. A cast the player is considering
        /// (<paramref name="pendingCastUnit"/> charging <paramref name="pendingCastAbility"/>)
        /// shows where it would go off.
        /// </summary>
        public IReadOnlyList<TimelineEntry> PredictTimeline(int count, Unit pendingCastUnit = null, AbilityData pendingCastAbility = null)
        {
            var result = new List<TimelineEntry>();
            if (ActiveUnit != null) result.Add(new TimelineEntry(ActiveUnit));

            var ct = new Dictionary<Unit, float>();
            var casts = new Dictionary<Unit, (int ticks, AbilityData ability)>();
            foreach (var u in _units)
            {
                if (u == null || !u.InPlay) continue;
                ct[u] = u.State.Resources.CT - (u == ActiveUnit ? TurnCost : 0f);
                var charge = ActionSystem.Instance?.GetCharge(u);
                if (charge != null && u.IsAlive) casts[u] = (charge.RemainingTicks, charge.Ability); // as TickCharges
            }
            if (pendingCastUnit != null && pendingCastAbility != null && pendingCastAbility.ChargeTicks > 0)
                casts[pendingCastUnit] = (pendingCastAbility.ChargeTicks, pendingCastAbility);
            if (ct.Count == 0) return result;

            for (int tick = 0; result.Count < count && tick < MaxTicksPerFrame; tick++)
            {
                foreach (var u in ct.Keys.Where(u => ct[u] >= TurnCost).OrderByDescending(u => ct[u]).ThenByDescending(u => u.Speed).ToList())
                {
                    result.Add(new TimelineEntry(u));
                    ct[u] -= TurnCost;
                }
                foreach (var u in casts.Keys.ToList())
                {
                    var (ticks, ability) = casts[u];
                    if (--ticks > 0) { casts[u] = (ticks, ability); continue; }
                    result.Add(new TimelineEntry(u, true, ability));
                    casts.Remove(u);
                }
                foreach (var u in ct.Keys.ToList())
                {
                    var ctx = new CtAccrualContext();
                    u.State.Query(ctx);
                    ct[u] += u.Speed * ctx.SpeedMult;
                }
            }
            if (result.Count > count) result.RemoveRange(count, result.Count - count);
            return result;
        }
    }
}
