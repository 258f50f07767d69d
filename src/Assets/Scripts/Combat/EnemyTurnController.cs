using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using Phalanx.Core;
using Phalanx.Units;

namespace Phalanx.Combat
{
    /// <summary>
    /// Runs a unit's turn on TurnStartedEvent: decides via its UnitBehavior, acts through
    /// ActionSystem, then always ends the turn.
    /// </summary>
    public class EnemyTurnController : MonoBehaviour
    {
        private void OnEnable()
        {
            EventBus.Subscribe<TurnStartedEvent>(OnTurnStarted);
        }

        private void OnDisable()
        {
            EventBus.Unsubscribe<TurnStartedEvent>(OnTurnStarted);
        }

        private void OnTurnStarted(TurnStartedEvent evt)
        {
            // Units without a UnitBehavior are not driven by this controller.
            if (evt.Unit.GetComponent<UnitBehavior>() == null)
            {
                return;
            }

            StartCoroutine(ExecuteTurn(evt.Unit));
        }

        /// <summary>Short delay so a preview/status event can render before advancing.</summary>
        private const float MinPreviewSeconds = 0.25f;

        private const int MaxActionsPerTurn = 6;

        private IEnumerator ExecuteTurn(Unit unit)
        {
            try
            {
                // Modal yield: don't advance while a dialogue overlay is open.
                yield return new WaitWhile(() => DialogueGate.IsOpen);
                var behavior = unit.GetComponent<UnitBehavior>();
                if (behavior == null)
                {
                    Debug.Log($"[EnemyTurnController] {unit.UnitName} has no behavior — passing turn.");
                    yield break;
                }

                // Move first if the AI asked for it; the chosen ability is then used from the new cell.
                if (TryDecide(behavior, unit, out var decision) && decision.MoveTarget.HasValue)
                {
                    Debug.Log($"[Combat] {unit.UnitName} (AI) moves to {decision.MoveTarget.Value}");
                    try { ActionSystem.Instance.TryMove(unit, decision.MoveTarget.Value); }
                    catch (System.Exception ex)
                    {
                        Debug.LogError($"[EnemyTurnController] {unit.UnitName} TryMove threw: {ex.Message}\n{ex.StackTrace}");
                    }
                    float moveTimeout = Time.time + 5f;
                    yield return new WaitWhile(() => unit.IsMoving && Time.time < moveTimeout);
                    yield return new WaitForSeconds(0.4f);
                }

                // Act, preview each attack, then re-decide, up to MaxActionsPerTurn actions.
                int acts = 0;
                while (acts < MaxActionsPerTurn && unit.IsAlive && TurnManager.Instance.BattleActive
                       && TryDecide(behavior, unit, out decision)
                       && decision.Ability != null && decision.Targets != null && decision.Targets.Length > 0
                       && decision.MoveTarget == null)
                {
                    Debug.Log($"[Combat] {unit.UnitName} (AI) targets {decision.Targets[0].UnitName} with {decision.Ability.AbilityName}");

                    // Show the chance preview and wait for acknowledgement.
                    yield return PreviewAndAcknowledge(unit, decision.Targets[0], decision.Ability);

                    Vector2Int? areaTarget = decision.Ability.IsAreaEffect ? decision.Targets[0].GridCoord : (Vector2Int?)null;
                    try { ActionSystem.Instance.TryUseAbility(unit, decision.Ability, decision.Targets, areaTarget); }
                    catch (System.Exception ex)
                    {
                        Debug.LogError($"[EnemyTurnController] {unit.UnitName} TryUseAbility threw: {ex.Message}\n{ex.StackTrace}");
                    }

                    // Wait for any VFX/animation wave spawned by this action to drain.
                    float timeout = Time.time + 5f;
                    while (ActionSystem.Instance.IsAnimating && Time.time < timeout)
                    {
                        yield return null;
                    }
                    if (ActionSystem.Instance.IsAnimating)
                    {
                        Debug.LogWarning($"[EnemyTurnController] {unit.UnitName}: animation wait timed out — moving on.");
                    }

                    acts++;
                    decision = default;
                }

                // Settle facing toward the nearest opponent.
                if (unit.IsAlive)
                {
                    FaceNearestOpponent(unit);
                }
            }
            finally
            {
                // Always end the turn so one bad decision can't deadlock the battle.
                TurnManager.Instance.EndTurn();
            }
        }

        private static bool TryDecide(UnitBehavior behavior, Unit unit, out TurnDecision decision)
        {
            try
            {
                decision = behavior.Decide(unit, TurnManager.Instance.Units);
                return true;
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[EnemyTurnController] {unit.UnitName} AI threw — passing. {ex.Message}\n{ex.StackTrace}");
                decision = default;
                return false;
            }
        }

        /// <summary>
        /// Publishes a combat preview and holds it for a beat. If the defender can react, waits
        /// for the reaction pick; otherwise, for attacks by non-player units, waits for a key
        /// press or click to acknowledge before the attack resolves.
        /// </summary>
        private IEnumerator PreviewAndAcknowledge(Unit attacker, Unit target, AbilityData ability)
        {
            var preview = ActionSystem.Instance != null
                ? ActionSystem.Instance.PredictOutcome(attacker, target, ability)
                : new CombatPreviewData(target, 0, 100);

            // Reaction prompt: only single-target attacks on a player-side unit can be reacted to
            // (area effects are indefensible).
            var rx = !ability.IsAreaEffect && target.Faction == Faction.Player
                ? AffordableReactions(attacker, target, ability) : new System.Collections.Generic.List<(ReactionChoice, AbilityData)>();
            bool prompt = rx.Count >= 1;
            int rxDodge = 0, rxCounter = 0, rxBlock = 0;
            if (prompt && ActionSystem.Instance != null)
            {
                var rc = ActionSystem.Instance.ComputeDamage(attacker, target, ability);
                rxDodge = rc.DodgeStaminaCost; rxCounter = rc.CounterStaminaCost; rxBlock = rc.BlockStaminaCost;
            }
            EventBus.Publish(new CombatPreviewShownEvent(attacker, target, ability, preview.PredictedDamage, preview.HitPercent,
                false, preview.DodgeChance, preview.CounterChance, preview.BlockChance, preview.Mitigated, preview.Blocked,
                prompt, rxDodge, rxCounter, rxBlock,
                preview.CritPercent, preview.MitigationPct, preview.ReactionAvailable, preview.Immune, null, null, target.transform.position, true));
            yield return new WaitForSeconds(MinPreviewSeconds);

            if (prompt)
            {
                // Defender reacts with the windup visible — yield for the pick.
                var choice = ReactionChoice.None;
                AbilityData rxAbility = null;
                bool chosen = false;
                void Handler(PlayerReactionChosenEvent e) { choice = e.Choice; rxAbility = e.Ability; chosen = true; }
                EventBus.Subscribe<PlayerReactionChosenEvent>(Handler);
                yield return new WaitUntil(() => chosen);
                EventBus.Unsubscribe<PlayerReactionChosenEvent>(Handler);
                ActionSystem.Instance?.SetPendingReaction(target, choice, rxAbility);
            }
            else if (attacker.Faction != Faction.Player)
            {
                yield return new WaitUntil(AckPressed);
            }
            EventBus.Publish(default(CombatPreviewHiddenEvent));
        }

        /// <summary>
        /// Reactions a defender can genuinely afford against this incoming attack: built-in
        /// Dodge/Counter/Block (stamina from ComputeDamage) and held <c>UsableAsReaction</c>
        /// abilities whose effective cost fits current stamina.
        /// </summary>
        private static System.Collections.Generic.List<(ReactionChoice, AbilityData)> AffordableReactions(Unit attacker, Unit target, AbilityData ability)
        {
            var list = new System.Collections.Generic.List<(ReactionChoice, AbilityData)>();
            var sys = ActionSystem.Instance;
            if (sys == null) return list;
            var probe = sys.ComputeDamage(attacker, target, ability);
            int stamina = target.State.Resources.CurrentStamina;
            foreach (var ra in target.State.Spellbook.Abilities)
            {
                if (ra == null || !ra.UsableAsReaction) continue;
                switch (ra.BuiltinReaction)
                {
                    case ReactionChoice.Dodge:
                        if (probe.DodgeChance > 0 && stamina >= probe.DodgeStaminaCost)
                            list.Add((ReactionChoice.Dodge, null));
                        break;
                    case ReactionChoice.Counter:
                        if (probe.CounterChance > 0 && stamina >= probe.CounterStaminaCost)
                            list.Add((ReactionChoice.Counter, null));
                        break;
                    case ReactionChoice.Block:
                        if (ability.IsBlockable && probe.BlockChance > 0 && stamina >= probe.BlockStaminaCost)
                            list.Add((ReactionChoice.Block, null));
                        break;
                    default:
                        if (stamina >= sys.ComputeEffectiveCost(target, ra))
                            list.Add((ReactionChoice.None, ra));
                        break;
                }
            }
            return list;
        }

        private static bool AckPressed()
        {
            var mouse = Mouse.current;
            var keyboard = Keyboard.current;
            return (mouse != null && mouse.leftButton.wasPressedThisFrame)
                || (keyboard != null && keyboard.anyKey.wasPressedThisFrame);
        }

        /// <summary>
        /// Points the unit toward its nearest living opponent. Done at the end of its turn so
        /// this also covers attacks made from a stationary cell.
        /// </summary>
        private static void FaceNearestOpponent(Unit self)
        {
            Unit nearest = null;
            int best = int.MaxValue;
            foreach (var u in TurnManager.Instance.Units)
            {
                if (!u.IsAlive || u.Faction == self.Faction) continue;
                int dist = Mathf.Abs(u.GridCoord.x - self.GridCoord.x) + Mathf.Abs(u.GridCoord.y - self.GridCoord.y);
                if (dist < best) { best = dist; nearest = u; }
            }
            if (nearest != null)
            {
                self.FaceToward(nearest.transform.position);
            }
        }
    }
}
