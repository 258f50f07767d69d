/*
 * Turns combat events from the EventBus into console lines prefixed "[Combat]". A static bootstrap
 * creates a single instance, and enabling or disabling it attaches or detaches every handler along
 * with a scene-load hook. Each handler formats only the fields of its own event, using the shared
 * N, Ns and Tags helpers so that null units and empty target lists still print. The component
 * holds no state of its own; every line is built from the event alone.
 */
using System.Linq;
using Phalanx.Core;
using Phalanx.Grid;
using Phalanx.Units;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Phalanx.Combat
{
    /// <summary>
    /// Central combat feed: prints a line for EVERY combat event —
    /// battle start/end, turns, abilities, charges, damage, heals, misses,
    /// reactions, deaths, down/recover, and ALL status changes (gained, lost,
    /// resisted, expired). Creates itself before the first scene loads and
    /// persists across scenes; already-fired events are not replayed.
    /// </summary>
    public class CombatLog : MonoBehaviour
    {
        /// <summary>
        /// Runs once at startup, before any scene object exists, so logging is active from the
        /// first event.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            // Skips creating a second log when one is already found; two instances would print
            // every event twice.
            if (FindAnyObjectByType<CombatLog>() != null) return;
            // Creating the object with the component attached fires OnEnable at once, so
            // subscription starts here, and DontDestroyOnLoad keeps it through scene changes.
            DontDestroyOnLoad(new GameObject("CombatLog", typeof(CombatLog)));
        }

        // Re-subscribe on every scene load so the handlers stay registered
        // across scene changes.

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            Subscribe();
        }

        private void OnDisable()
        {
            // Removes the scene hook and the handlers together, so a disabled log stops printing
            // and is not re-registered by later scene loads.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Unsubscribe();
        }

        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            // Removing before adding keeps this instance from holding a second registration of the
            // same handler after each load.
            Unsubscribe();
            Subscribe();
        }

        private void Subscribe()
        {
            EventBus.Subscribe<BattleStartedEvent>(OnBattleStart);
            EventBus.Subscribe<BattleEndedEvent>(OnBattleEnd);
            EventBus.Subscribe<TurnStartedEvent>(OnTurnStart);
            EventBus.Subscribe<AbilityUsedEvent>(OnAbilityUsed);
            EventBus.Subscribe<ChargeCommittedEvent>(OnChargeCommitted);
            EventBus.Subscribe<ChargeFiredEvent>(OnChargeFired);

            EventBus.Subscribe<UnitDamagedEvent>(OnDamaged);
            EventBus.Subscribe<UnitHealedEvent>(OnHealed);
            EventBus.Subscribe<UnitMissedEvent>(OnMissed);
            EventBus.Subscribe<ReactionUsedEvent>(OnReactionUsed);
            EventBus.Subscribe<UnitDiedEvent>(OnDied);
            EventBus.Subscribe<UnitDownedEvent>(OnDowned);
            EventBus.Subscribe<UnitRecoveredEvent>(OnRecovered);

            EventBus.Subscribe<StatusAppliedEvent>(OnStatusApplied);
            EventBus.Subscribe<StatusRemovedEvent>(OnStatusRemoved);
            EventBus.Subscribe<StatusResistedEvent>(OnStatusResisted);
            EventBus.Subscribe<UnitStatusExpiredEvent>(OnStatusExpired);
            EventBus.Subscribe<SpellReflectedEvent>(OnReflected);
        }

        /// <summary>
        /// Must list exactly the same event and handler pairs as Subscribe; a handler left out here
        /// would keep logging after OnDisable.
        /// </summary>
        private void Unsubscribe()
        {
            EventBus.Unsubscribe<BattleStartedEvent>(OnBattleStart);
            EventBus.Unsubscribe<BattleEndedEvent>(OnBattleEnd);
            EventBus.Unsubscribe<TurnStartedEvent>(OnTurnStart);
            EventBus.Unsubscribe<AbilityUsedEvent>(OnAbilityUsed);
            EventBus.Unsubscribe<ChargeCommittedEvent>(OnChargeCommitted);
            EventBus.Unsubscribe<ChargeFiredEvent>(OnChargeFired);

            EventBus.Unsubscribe<UnitDamagedEvent>(OnDamaged);
            EventBus.Unsubscribe<UnitHealedEvent>(OnHealed);
            EventBus.Unsubscribe<UnitMissedEvent>(OnMissed);
            EventBus.Unsubscribe<ReactionUsedEvent>(OnReactionUsed);
            EventBus.Unsubscribe<UnitDiedEvent>(OnDied);
            EventBus.Unsubscribe<UnitDownedEvent>(OnDowned);
            EventBus.Unsubscribe<UnitRecoveredEvent>(OnRecovered);

            EventBus.Unsubscribe<StatusAppliedEvent>(OnStatusApplied);
            EventBus.Unsubscribe<StatusRemovedEvent>(OnStatusRemoved);
            EventBus.Unsubscribe<StatusResistedEvent>(OnStatusResisted);
            EventBus.Unsubscribe<UnitStatusExpiredEvent>(OnStatusExpired);
            EventBus.Unsubscribe<SpellReflectedEvent>(OnReflected);
        }

        // ---- helpers ----

        private static void Log(string s) => Debug.Log($"[Combat] {s}");

        /// <summary>
        /// A null unit prints "?" instead of throwing, so a handler never fails on a missing
        /// participant.
        /// </summary>
        private static string N(Unit u) => u != null ? u.UnitName : "?";

        /// <summary>
        /// A null or empty array prints a dash; otherwise names are comma-joined, e.g. two targets
        /// give "A, B".
        /// </summary>
        private static string Ns(Unit[] us)
            => (us == null || us.Length == 0) ? "—" : string.Join(", ", us.Select(N));

        // Qualifier tags for a damage line; crit, backstab and effectiveness stack.
        private static string Tags(UnitDamagedEvent e)
        {
            // Effectiveness above 1.01 tags weak, and between 0.001 and 0.99 tags resisted; values
            // near 1 and values at or below 0.001 add no tag. For example, 1.5 gives " [weak!]",
            // 0.5 gives " [resisted]" and 0 gives nothing.
            string t = "";
            if (e.WasCrit) t += " [crit]";
            if (e.FacingRelation == FacingRelation.Back) t += " [backstab]";
            if (e.Effectiveness > 1.01f) t += " [weak!]";
            else if (e.Effectiveness > 0.001f && e.Effectiveness < 0.99f) t += " [resisted]";
            // Each amount is tagged only when positive, so a crit with 3 blocked reads " [crit]
            // [blocked 3]".
            if (e.Blocked > 0) t += $" [blocked {e.Blocked}]";
            if (e.Prevented > 0) t += $" [prevented {e.Prevented}]";
            if (e.Mitigated > 0) t += $" [mitigated {e.Mitigated}]";
            return t;
        }

        // ---- handlers ----

        private void OnBattleStart(BattleStartedEvent _) => Log("—— Battle start ——");
        private void OnBattleEnd(BattleEndedEvent e) => Log($"—— Battle end: {e.Result} ——");
        private void OnTurnStart(TurnStartedEvent e) => Log($"Turn {e.TurnNumber}: {N(e.Unit)}");

        private void OnAbilityUsed(AbilityUsedEvent e)
            => Log($"{N(e.Caster)} used {e.Ability?.AbilityName} on {Ns(e.Targets)}");

        private void OnChargeCommitted(ChargeCommittedEvent e)
            => Log($"{N(e.Caster)} began charging {e.Ability?.AbilityName}");

        private void OnChargeFired(ChargeFiredEvent e)
            => Log($"{N(e.Caster)}'s {e.Ability?.AbilityName} fired{(e.WasExhausted ? " (Exhausted!)" : "")}");

        private void OnDamaged(UnitDamagedEvent e)
        {
            // An immune hit returns early, before the target's HP is read.
            if (e.WasImmune)
            {
                Log($"{N(e.Target)} was immune to {N(e.Source)}'s hit");
                return;
            }
            var r = e.Target.State.Resources;
            // Element None leaves the element word out, so plain damage reads "for 5" rather than
            // "for 5 None".
            string elem = e.Element != ElementFlags.None ? $" {e.Element}" : "";
            // The optional cause describes what the event was (status tick, AoE,
            // backlash, ...); HP follows in the parenthetical.
            string hpTag = $"  (HP {r.CurrentHP}/{r.MaxHP})";
            string note = string.IsNullOrEmpty(e.Cause) ? "" : " " + e.Cause;
            // Self-inflicted damage is phrased passively. With Amount 5, Element Fire and Cause
            // "burn", this gives "X took 5 Fire burn damage" followed by the HP parenthetical.
            if (e.Source == e.Target)
                Log($"{N(e.Target)} took {e.Amount}{elem}{note} damage{Tags(e)}{hpTag}");
            else
                Log($"{N(e.Source)} hit {N(e.Target)} for {e.Amount}{elem}{note}{Tags(e)}{hpTag}");
        }

        private void OnHealed(UnitHealedEvent e)
            => Log($"{N(e.Target)} healed {e.Amount}{(e.WasCrit ? " (crit)" : "")}");

        private void OnMissed(UnitMissedEvent e) => Log($"{N(e.Source)} missed {N(e.Target)}");
        private void OnReactionUsed(ReactionUsedEvent e)
            => Log($"{N(e.Reactor)} used {e.ReactionName}{(e.Success ? " (success!)" : " (failed)")}");
        /// <summary>
        /// A player unit's death is reported as permadeath; a null unit falls to "? died".
        /// </summary>
        private void OnDied(UnitDiedEvent e)
            => Log($"{N(e.Unit)} {(e.Unit != null && e.Unit.Faction == Faction.Player ? "is lost — permadead" : "died")}");
        private void OnDowned(UnitDownedEvent e) => Log($"{N(e.Unit)} went down");
        private void OnRecovered(UnitRecoveredEvent e)
            => Log($"{N(e.Unit)} {(e.Full ? "recovered fully" : "got back up (recovery save)")}");

        /// <summary>
        /// " from &lt;source&gt;" is appended only when a source exists, as it also is for resisted
        /// statuses.
        /// </summary>
        private void OnStatusApplied(StatusAppliedEvent e)
            => Log($"{N(e.Target)} gained {e.StatusName} ({e.Duration} turn(s)){(e.Source != null ? " from " + N(e.Source) : "")}");
        private void OnStatusRemoved(StatusRemovedEvent e) => Log($"{N(e.Target)} lost {e.StatusName}");
        private void OnStatusResisted(StatusResistedEvent e)
            => Log($"{N(e.Target)} resisted {e.StatusName}{(e.Source != null ? " from " + N(e.Source) : "")}");
        private void OnStatusExpired(UnitStatusExpiredEvent e) => Log($"{N(e.Unit)}'s {e.StatusId} expired");
        private void OnReflected(SpellReflectedEvent e)
            => Log($"{N(e.Reflector)} reflected {N(e.Caster)}'s {e.AbilityName}");
    }
}
