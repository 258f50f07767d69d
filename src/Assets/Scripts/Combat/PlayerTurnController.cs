using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Phalanx.Core;
using Phalanx.Grid;
using Phalanx.Grid.Events;
using Phalanx.UI;
using Phalanx.Units;

namespace Phalanx.Combat
{
    /// <summary>
    /// Runs the turn of a unit without a UnitBehavior (the player's) on TurnStartedEvent. Owns the
    /// <see cref="PlayerTurnPhase"/>, announcing each change with PlayerTurnPhaseChangedEvent, and turns
    /// the CombatHUD's requests, the preview dialog's answers and tile clicks into ActionSystem calls:
    /// RootMenu → Move (reach highlighted, hover previews the cost, a click walks) or Act (ability →
    /// target in range → Unit/Tile lock for a charge → preview → confirm) → back to RootMenu; End Turn →
    /// facing → TurnManager.EndTurn. Back (or Esc) goes one step back from every phase.
    /// </summary>
    public class PlayerTurnController : MonoBehaviour
    {
        private Unit _unit;
        private PlayerTurnPhase _phase;
        private AbilityData _ability;

        // MoveSelect: the tiles the unit can stop on; TargetSelect: the tiles in the ability's range.
        private readonly HashSet<Vector2Int> _cells = new HashSet<Vector2Int>();
        private readonly List<Tile> _lit = new List<Tile>();
        private readonly List<Tile> _areaLit = new List<Tile>();

        // The aim being previewed: the clicked tile, who it hits, and a charge's Unit/Tile lock.
        private Tile _aim;
        private Unit[] _targets;
        private Unit _lockUnit;
        private bool _lockTile;

        private void OnEnable()
        {
            EventBus.Subscribe<TurnStartedEvent>(OnTurnStarted);
            EventBus.Subscribe<BattleEndedEvent>(OnBattleEnded);
            EventBus.Subscribe<PlayerMoveRequestedEvent>(OnMoveRequested);
            EventBus.Subscribe<PlayerActRequestedEvent>(OnActRequested);
            EventBus.Subscribe<PlayerEndTurnRequestedEvent>(OnEndTurnRequested);
            EventBus.Subscribe<PlayerMenuBackEvent>(OnMenuBack);
            EventBus.Subscribe<PlayerAbilityChosenEvent>(OnAbilityChosen);
            EventBus.Subscribe<PlayerTargetLockChosenEvent>(OnTargetLockChosen);
            EventBus.Subscribe<PlayerConfirmAttackEvent>(OnConfirmAttack);
            EventBus.Subscribe<PlayerFacingChosenEvent>(OnFacingChosen);
            EventBus.Subscribe<TileSelectedEvent>(OnTileSelected);
            EventBus.Subscribe<TileCursorEnteredEvent>(OnCursorEntered);
            EventBus.Subscribe<TileCursorExitedEvent>(OnCursorExited);
        }

        private void OnDisable()
        {
            EventBus.Unsubscribe<TurnStartedEvent>(OnTurnStarted);
            EventBus.Unsubscribe<BattleEndedEvent>(OnBattleEnded);
            EventBus.Unsubscribe<PlayerMoveRequestedEvent>(OnMoveRequested);
            EventBus.Unsubscribe<PlayerActRequestedEvent>(OnActRequested);
            EventBus.Unsubscribe<PlayerEndTurnRequestedEvent>(OnEndTurnRequested);
            EventBus.Unsubscribe<PlayerMenuBackEvent>(OnMenuBack);
            EventBus.Unsubscribe<PlayerAbilityChosenEvent>(OnAbilityChosen);
            EventBus.Unsubscribe<PlayerTargetLockChosenEvent>(OnTargetLockChosen);
            EventBus.Unsubscribe<PlayerConfirmAttackEvent>(OnConfirmAttack);
            EventBus.Unsubscribe<PlayerFacingChosenEvent>(OnFacingChosen);
            EventBus.Unsubscribe<TileSelectedEvent>(OnTileSelected);
            EventBus.Unsubscribe<TileCursorEnteredEvent>(OnCursorEntered);
            EventBus.Unsubscribe<TileCursorExitedEvent>(OnCursorExited);
        }

        private void Update()
        {
            // Esc is Back, as the HUD's labels promise; while a dialogue line is up the key is the dialogue's.
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame && !DialogueGate.IsOpen)
            {
                OnMenuBack(default);
            }
        }

        private void OnTurnStarted(TurnStartedEvent evt)
        {
            // Units with a UnitBehavior are EnemyTurnController's.
            if (evt.Unit.GetComponent<UnitBehavior>() != null)
            {
                return;
            }

            _unit = evt.Unit;
            _ability = null;
            StartCoroutine(EnterWhenSettled(PlayerTurnPhase.RootMenu));
        }

        private void OnBattleEnded(BattleEndedEvent _)
        {
            StopAllCoroutines();
            if (_phase == PlayerTurnPhase.AttackPreview)
            {
                EventBus.Publish(default(CombatPreviewHiddenEvent));
            }
            SetPhase(PlayerTurnPhase.Idle);
        }

        // ---------- HUD requests ----------

        private void OnMoveRequested(PlayerMoveRequestedEvent _)
        {
            if (_phase == PlayerTurnPhase.RootMenu) SetPhase(PlayerTurnPhase.MoveSelect);
        }

        private void OnActRequested(PlayerActRequestedEvent _)
        {
            if (_phase == PlayerTurnPhase.RootMenu) SetPhase(PlayerTurnPhase.AbilityMenu);
        }

        private void OnEndTurnRequested(PlayerEndTurnRequestedEvent _)
        {
            if (_phase == PlayerTurnPhase.RootMenu) SetPhase(PlayerTurnPhase.FacingSelect);
        }

        /// <summary>One step back: a sub-menu to the root, a target to the ability list, a lock or a
        /// preview to the target. Nothing to undo at the root or while an action plays out.</summary>
        private void OnMenuBack(PlayerMenuBackEvent _)
        {
            switch (_phase)
            {
                case PlayerTurnPhase.MoveSelect:
                case PlayerTurnPhase.AbilityMenu:
                case PlayerTurnPhase.FacingSelect:
                    SetPhase(PlayerTurnPhase.RootMenu);
                    break;
                case PlayerTurnPhase.TargetSelect:
                    SetPhase(PlayerTurnPhase.AbilityMenu);
                    break;
                case PlayerTurnPhase.TargetLockSelect:
                    SetPhase(PlayerTurnPhase.TargetSelect);
                    break;
                case PlayerTurnPhase.AttackPreview:
                    EventBus.Publish(default(CombatPreviewHiddenEvent));
                    SetPhase(PlayerTurnPhase.TargetSelect);
                    break;
            }
        }

        private void OnAbilityChosen(PlayerAbilityChosenEvent e)
        {
            if (_phase != PlayerTurnPhase.AbilityMenu || e.Ability == null) return;
            _ability = e.Ability;
            SetPhase(PlayerTurnPhase.TargetSelect);
        }

        private void OnTargetLockChosen(PlayerTargetLockChosenEvent e)
        {
            if (_phase != PlayerTurnPhase.TargetLockSelect) return;
            // A unit lock follows the unit until the charge fires; a tile lock fires at the tile.
            _lockUnit = e.TargetUnit ? _aim.Occupant as Unit : null;
            _lockTile = !e.TargetUnit;
            ShowPreview();
        }

        private void OnConfirmAttack(PlayerConfirmAttackEvent _)
        {
            if (_phase != PlayerTurnPhase.AttackPreview) return;
            EventBus.Publish(default(CombatPreviewHiddenEvent));
            Vector2Int? center = _lockTile || _ability.IsAreaEffect ? _aim.Coord : (Vector2Int?)null;
            bool used = ActionSystem.Instance.TryUseAbility(_unit, _ability, _targets, center, _lockUnit);
            SetPhase(PlayerTurnPhase.ActionResolving);
            StartCoroutine(EnterWhenSettled(used && _ability.EndsTurn ? PlayerTurnPhase.FacingSelect : PlayerTurnPhase.RootMenu));
        }

        private void OnFacingChosen(PlayerFacingChosenEvent e)
        {
            if (_phase != PlayerTurnPhase.FacingSelect) return;
            _unit.SetFacing(e.Facing);
            EndTurn();
        }

        // ---------- Tiles ----------

        private void OnTileSelected(TileSelectedEvent e)
        {
            // Tiles outside the highlighted reach or range do nothing.
            if (e.Tile == null || CombatInput.IsLocked || !_cells.Contains(e.Tile.Coord)) return;

            if (_phase == PlayerTurnPhase.MoveSelect)
            {
                if (!ActionSystem.Instance.TryMove(_unit, e.Tile.Coord)) return;
                SetPhase(PlayerTurnPhase.ActionResolving);
                StartCoroutine(EnterWhenSettled(PlayerTurnPhase.RootMenu));
            }
            else if (_phase == PlayerTurnPhase.TargetSelect)
            {
                var targets = ActionSystem.Instance.GatherAtTile(_unit, _ability, e.Tile);
                if (targets.Length == 0) return;
                _aim = e.Tile;
                _targets = targets;
                _lockUnit = null;
                _lockTile = false;
                // A charge aimed at a unit asks whether to follow the unit or hold the tile.
                if (_ability.ChargeTicks > 0 && e.Tile.Occupant is Unit)
                    SetPhase(PlayerTurnPhase.TargetLockSelect);
                else
                    ShowPreview();
            }
        }

        private void OnCursorEntered(TileCursorEnteredEvent e)
        {
            if (e.Tile == null || !_cells.Contains(e.Tile.Coord)) return;
            var sys = ActionSystem.Instance;
            if (_phase == PlayerTurnPhase.MoveSelect)
            {
                var c = e.Tile.Coord;
                EventBus.Publish(new MovePreviewEvent(_unit, sys.PreviewMoveCost(_unit, c), sys.PreviewFallDamage(_unit, c),
                    GridSystem.Instance.StandPosition(e.Tile), true));
            }
            else if (_phase == PlayerTurnPhase.TargetSelect && _ability.IsTileAoE)
            {
                // The cells the area would cover from here.
                int radius = _ability.AreaRadiusAt(AbilityMastery.TierFor(_unit, _ability));
                foreach (var c in sys.AoECells(e.Tile, radius))
                    Light(c, TileHighlight.Selected, _areaLit);
            }
        }

        private void OnCursorExited(TileCursorExitedEvent _)
        {
            if (_phase == PlayerTurnPhase.MoveSelect)
                EventBus.Publish(new MovePreviewEvent(_unit, 0, 0, default, false));
            else if (_phase == PlayerTurnPhase.TargetSelect)
                ClearArea();
        }

        // ---------- Phases ----------

        private void SetPhase(PlayerTurnPhase phase, CombatPreviewData preview = null)
        {
            ClearHighlights();
            _phase = phase;
            if (phase == PlayerTurnPhase.MoveSelect) ShowReach();
            else if (phase == PlayerTurnPhase.TargetSelect) ShowRange();
            var charge = _unit != null ? ActionSystem.Instance.GetCharge(_unit) : null;
            EventBus.Publish(new PlayerTurnPhaseChangedEvent(phase, _unit, _ability, charge, preview));
        }

        /// <summary>Waits a frame (a line the last step set off opens then), then while the unit walks,
        /// an action plays out or a dialogue line is up; then enters <paramref name="next"/>. A unit
        /// that fell on its own turn ends it.</summary>
        private IEnumerator EnterWhenSettled(PlayerTurnPhase next)
        {
            yield return null;
            yield return new WaitWhile(() => _unit.IsMoving || ActionSystem.Instance.IsAnimating || DialogueGate.IsOpen);
            if (!TurnManager.Instance.BattleActive || TurnManager.Instance.ActiveUnit != _unit) yield break;
            if (_unit.IsAlive) SetPhase(next);
            else EndTurn();
        }

        private void EndTurn()
        {
            TurnManager.Instance.EndTurn();
            SetPhase(PlayerTurnPhase.Idle);
        }

        /// <summary>Shows the aimed strike: CombatPreviewShownEvent for the dialog, the target tiles and
        /// the timeline card; the player confirms or backs out.</summary>
        private void ShowPreview()
        {
            var sys = ActionSystem.Instance;
            var aimed = _aim.Occupant as Unit;
            var defender = aimed != null && _targets.Contains(aimed) ? aimed : _targets[0];
            var p = sys.PredictOutcome(_unit, defender, _ability);
            SetPhase(PlayerTurnPhase.AttackPreview, p);
            EventBus.Publish(new CombatPreviewShownEvent(_unit, defender, _ability, p.PredictedDamage, p.HitPercent, true,
                p.DodgeChance, p.CounterChance, p.BlockChance, p.Mitigated, p.Blocked,
                critPercent: p.CritPercent, mitigationPct: p.MitigationPct, reactionAvailable: p.ReactionAvailable,
                immune: p.Immune, targets: _targets, hazardLabel: Warnings(defender),
                aimPoint: GridSystem.Instance.StandPosition(_aim)));
        }

        /// <summary>What the preview warns of besides the numbers: damage the attacker takes back
        /// (reflect, thorns) and the statuses a cleanse would lift. Null when nothing.</summary>
        private string Warnings(Unit defender)
        {
            var sys = ActionSystem.Instance;
            var notes = new List<string>();
            var (selfDamage, reason) = sys.PredictSelfDamage(_unit, defender, _ability);
            if (selfDamage > 0) notes.Add($"{reason}: {_unit.UnitName} takes {selfDamage}");
            var lifted = sys.PreviewCleanse(_ability, defender);
            if (lifted.Count > 0) notes.Add("Removes " + string.Join(", ", lifted.Select(d => d.So != null ? d.So.DisplayName : d.Id)));
            return notes.Count > 0 ? string.Join("   ", notes) : null;
        }

        private void ShowReach()
        {
            foreach (var kv in ActionSystem.Instance.ComputeReachable(_unit))
            {
                if (kv.Key == _unit.GridCoord || !kv.Value.Standable) continue;
                _cells.Add(kv.Key);
                Light(kv.Key, TileHighlight.Movement, _lit);
            }
        }

        /// <summary>Tiles within the ability's effective range (from any cell of the unit's footprint)
        /// that a trajectory can reach.</summary>
        private void ShowRange()
        {
            var grid = GridSystem.Instance;
            var sys = ActionSystem.Instance;
            var from = _unit.GridCoord;
            for (int x = 0; x < grid.Width; x++)
            {
                for (int y = 0; y < grid.Depth; y++)
                {
                    var c = new Vector2Int(x, y);
                    if (grid.GetTile(c) == null || _unit.DistanceTo(c) > sys.EffectiveRange(from, c, _ability)
                        || !sys.HasTrajectory(from, c, _ability)) continue;
                    _cells.Add(c);
                    Light(c, TileHighlight.Attack, _lit);
                }
            }
        }

        private static void Light(Vector2Int c, TileHighlight highlight, List<Tile> into)
        {
            var tile = GridSystem.Instance.GetTile(c);
            if (tile == null) return;
            tile.SetHighlight(highlight);
            into.Add(tile);
        }

        private void ClearArea()
        {
            foreach (var tile in _areaLit)
                if (tile != null) tile.SetHighlight(_cells.Contains(tile.Coord) ? TileHighlight.Attack : TileHighlight.None);
            _areaLit.Clear();
        }

        private void ClearHighlights()
        {
            if (_phase == PlayerTurnPhase.MoveSelect)
                EventBus.Publish(new MovePreviewEvent(_unit, 0, 0, default, false));
            _cells.Clear();
            ClearArea();
            foreach (var tile in _lit)
                if (tile != null) tile.SetHighlight(TileHighlight.None);
            _lit.Clear();
        }
    }
}
