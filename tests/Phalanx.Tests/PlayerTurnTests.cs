/*
 * Drives a booted game session through its text commands to check the player's turn. Each test
 * gets a new instance, so it boots a fresh game, sets a fixed seed, clicks into a battle and
 * records the latest turn phase and combat preview from the event bus. Helpers play turns forward
 * until a suitable player unit is up, build the exact HUD button labels from an ability's source
 * and cost, and hover the mouse over tiles through the main camera. Assertions then read the
 * session's screen text, unit resources and positions, and the recorded phase.
 */
using System;
using System.Linq;
using Phalanx.Combat;
using Phalanx.Core;
using Phalanx.Grid;
using Phalanx.Player;
using Phalanx.UI;
using Phalanx.Units;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Phalanx.Tests
{
    /// <summary>
    /// The player's turn as the Combat scene runs it: New Game → Green Field → Enter → deployment
    /// Confirm, then the HUD, the tiles and the preview dialog driven through the start's commands.
    /// </summary>
    [Collection("Game")]
    public class PlayerTurnTests
    {
        /// <summary>
        /// Every command and screen read in these tests goes through this session.
        /// </summary>
        private readonly Session _s;
        /// <summary>
        /// Holds the phase from the latest PlayerTurnPhaseChangedEvent, so tests read it only after
        /// the commands that change it.
        /// </summary>
        private PlayerTurnPhase _phase;
        /// <summary>
        /// Holds the latest CombatPreviewShownEvent; the reaction tests read the attacker and
        /// defender of the strike on screen from it.
        /// </summary>
        private CombatPreviewShownEvent _preview;

        public PlayerTurnTests()
        {
            // Boot clears the event bus, so the subscriptions below are made after that clear and
            // stay for the test.
            _s = TestGame.Boot();
            // A fixed seed before the menu clicks makes the Unity random rolls from here on repeat
            // from run to run.
            UnityEngine.Random.InitState(7);
            // Do asserts that each click found a visible, enabled target, so a renamed button
            // fails here. The last label has two spaces on each side of the arrow.
            _s.Do("click New Game", "click Green Field", "click Enter", "click Confirm  →  To Battle");
            EventBus.Subscribe<PlayerTurnPhaseChangedEvent>(e => _phase = e.Phase);
            EventBus.Subscribe<CombatPreviewShownEvent>(e => _preview = e);
        }

        // ---------- jobs ----------

        [Fact]
        public void Move_WalksToAClickedReachableTile_SpendingStamina()
        {
            Unit unit = NextPlayerTurn();
            int stamina = unit.State.Resources.CurrentStamina;
            // Takes a standable tile exactly two steps away from the reach that ActionSystem
            // computes for the unit; First throws if there is none.
            Vector2Int dest = ActionSystem.Instance.ComputeReachable(unit)
                .First(kv => kv.Value.Steps == 2 && kv.Value.Standable).Key;

            _s.Do("click Move");
            // Hovering before the click makes the screen show the move's stamina cost, which must
            // equal what PreviewMoveCost gives.
            Hover(dest);
            int cost = ActionSystem.Instance.PreviewMoveCost(unit, dest);
            Assert.Contains($"(gui) −{cost} ST", _s.Show());
            _s.Do($"tile {dest.x} {dest.y}");

            Assert.Equal(dest, unit.GridCoord);
            Assert.Equal(stamina - cost, unit.State.Resources.CurrentStamina);
            Assert.Equal(PlayerTurnPhase.RootMenu, _phase);
        }

        [Fact]
        public void Attack_PreviewThenConfirm_StrikesTheFoe()
        {
            var (unit, attack, foe) = TurnWith(a => a.Id == "attack");
            int stamina = unit.State.Resources.CurrentStamina;
            int hp = foe.State.Resources.CurrentHP;
            int damage = 0;
            // Only damage to this foe is added; damage to anyone else adds 0.
            EventBus.Subscribe<UnitDamagedEvent>(e => damage += e.Target == foe ? e.Amount : 0);

            // The category, the ability button, then the foe's tile: Do returns the output of the
            // last command, which is the preview dialog.
            string preview = _s.Do(Category(unit, attack), AbilityButton(unit, attack), $"tile {foe.GridCoord.x} {foe.GridCoord.y}");
            Assert.Equal(PlayerTurnPhase.AttackPreview, _phase);
            Assert.Contains($"{unit.UnitName}  →  {foe.UnitName}", preview);
            Assert.Contains("[Confirm]  [Cancel]", preview);

            UnityEngine.Random.InitState(35); // the next rolls all come out low: the strike hits
            _s.Do("click Confirm");

            Assert.True(damage > 0);
            // Expected HP is floored at zero in case the damage is larger than the HP.
            Assert.Equal(Mathf.Max(0, hp - damage), foe.State.Resources.CurrentHP);
            Assert.Equal(stamina - ActionSystem.Instance.ComputeEffectiveCost(unit, attack), unit.State.Resources.CurrentStamina);
            Assert.Equal(PlayerTurnPhase.RootMenu, _phase);
        }

        [Fact]
        public void AreaAbility_LightsItsCellsOnHover()
        {
            var (unit, area, foe) = TurnWith(a => a.IsTileAoE);
            _s.Do(Category(unit, area), AbilityButton(unit, area));
            Tile aim = GridSystem.Instance.GetTile(foe.GridCoord);
            Hover(foe.GridCoord);

            // AoECells may list cells off the map, so only cells that have a tile are checked.
            var cells = ActionSystem.Instance.AoECells(aim, area.AreaRadius).Where(c => GridSystem.Instance.GetTile(c) != null).ToList();
            Assert.NotEmpty(cells);
            Assert.All(cells, c => Assert.Equal(TileHighlight.Selected, GridSystem.Instance.GetTile(c).Highlight));
            // One cell past the radius on x must stay unlit; if that cell is off the map, the cell
            // the same distance on the other side is used instead.
            Vector2Int outside = foe.GridCoord + new Vector2Int(area.AreaRadius + 1, 0);
            if (GridSystem.Instance.GetTile(outside) == null) outside = foe.GridCoord - new Vector2Int(area.AreaRadius + 1, 0);
            Assert.NotEqual(TileHighlight.Selected, GridSystem.Instance.GetTile(outside).Highlight);
        }

        [Fact]
        public void DownedAreaAbility_LightsItsCellsOnHover()
        {
            var rally = ScriptableObject.CreateInstance<AbilityData>(); // every downed unit around the aim
            rally.AbilityName = "Rally";
            rally.Targeting = TargetingMode.AoEDowned;
            rally.AreaRadius = 1;
            rally.Range = 2;
            // Every player unit learns and equips Rally before the turn, because this test does
            // not choose which unit comes up next.
            foreach (Unit u in TurnManager.Instance.Units.Where(u => u.Faction == Faction.Player))
            {
                u.State.Spellbook.Learn(rally);
                u.State.Loadout.EquipActive(rally.AbilityName);
            }
            Unit unit = NextPlayerTurn();
            _s.Do(Category(unit, rally), AbilityButton(unit, rally));
            // Two tiles up in y is inside Range 2.
            Vector2Int aim = unit.GridCoord + new Vector2Int(0, 2);
            Hover(aim);

            // Every map cell within radius 1 of the aim is expected to be lit, whoever stands on
            // it.
            var cells = ActionSystem.Instance.AoECells(GridSystem.Instance.GetTile(aim), 1).Where(c => GridSystem.Instance.GetTile(c) != null);
            Assert.All(cells, c => Assert.Equal(TileHighlight.Selected, GridSystem.Instance.GetTile(c).Highlight));
        }

        [Fact]
        public void ChargedAbility_AsksForALock_AndTheChargeFollowsTheLockedUnit()
        {
            var (unit, charged, foe) = TurnWith(a => a.ChargeTicks > 0);
            string aim = $"tile {foe.GridCoord.x} {foe.GridCoord.y}";
            _s.Do(Category(unit, charged), AbilityButton(unit, charged), aim);
            // Aiming a charged ability first opens the choice of what to lock onto.
            Assert.Equal(PlayerTurnPhase.TargetLockSelect, _phase);

            // Choosing Unit and confirming makes the charge follow the foe itself, and the turn
            // returns to RootMenu.
            _s.Do("click Unit", "click Confirm");

            Assert.Same(foe, ActionSystem.Instance.GetCharge(unit).LockUnit);
            Assert.Equal(PlayerTurnPhase.RootMenu, _phase);
        }

        [Fact]
        public void EndTurn_ThenFacing_HandsTheTurnOn()
        {
            Unit unit = NextPlayerTurn();
            // End Turn opens the facing choice; picking West sets the facing and passes the turn
            // to another unit.
            _s.Do("click End Turn");
            Assert.Equal(PlayerTurnPhase.FacingSelect, _phase);

            _s.Do("click West");

            Assert.Equal(Facing.West, unit.State.Position.Facing);
            Assert.NotSame(unit, TurnManager.Instance.ActiveUnit);
        }

        [Fact]
        public void EnemyStrike_OnAUnitThatCanReact_OffersTheReactions_AndThePickIsUsed()
        {
            var parry = ScriptableObject.CreateInstance<AbilityData>(); // a held reaction, known but not equipped
            parry.AbilityName = "Parry";
            parry.UsableAsReaction = true;
            // Parry is only learned and not equipped, yet the prompt must still offer it.
            foreach (Unit u in TurnManager.Instance.Units.Where(u => u.Faction == Faction.Player)) u.State.Spellbook.Learn(parry);
            // WaitFor ends player turns and acknowledges strikes until an enemy strike brings up
            // the reaction prompt.
            string screen = WaitFor("[No reaction]");
            Assert.Contains("[Parry (", screen);
            // Takes whichever of the three reactions the prompt offers; First throws if none is
            // offered.
            string pick = new[] { "Dodge", "Counter", "Block" }.First(r => screen.Contains($"[{r} ("));
            Unit defender = _preview.Defender;
            bool used = false;
            // The event is counted only for that defender using that reaction.
            EventBus.Subscribe<ReactionUsedEvent>(e => used |= e.Reactor == defender && e.ReactionName == pick);

            UnityEngine.Random.InitState(35); // the next rolls all come out low: the strike hits, the reaction succeeds
            _s.Do($"click {pick}");

            Assert.True(used);
            Assert.DoesNotContain("[No reaction]", _s.Show());
        }

        [Fact]
        public void EnemyStrike_WithNoReaction_WaitsForAKey()
        {
            // Out of stamina, the party can't afford a reaction: the first strike only asks for a key.
            foreach (Unit u in TurnManager.Instance.Units.Where(u => u.Faction == Faction.Player))
                u.State.Resources.ModifyStamina(-u.State.Resources.CurrentStamina);
            // This strike screen shows only the key prompt and no reaction choice.
            string screen = WaitFor("Press any key or click to continue");
            Assert.DoesNotContain("[No reaction]", screen);
            Unit attacker = _preview.Attacker;
            bool struck = false;
            EventBus.Subscribe<AbilityUsedEvent>(e => struck |= e.Caster == attacker);
            // Two seconds of running with no input do not let the strike go on.
            _s.Run(2f);
            Assert.False(struck);

            _s.Execute("key space");
            Assert.True(struck);
        }

        // ---------- phase rules ----------

        [Fact]
        public void Back_AndEsc_StepBackFromEveryPhase()
        {
            var (unit, attack, foe) = TurnWith(a => a.Id == "attack");
            string category = Category(unit, attack), ability = AbilityButton(unit, attack);
            string aim = $"tile {foe.GridCoord.x} {foe.GridCoord.y}";

            _s.Do("click Move", "click Back");
            Assert.Equal(PlayerTurnPhase.RootMenu, _phase);
            _s.Do("click Move", "key escape");
            Assert.Equal(PlayerTurnPhase.RootMenu, _phase);
            _s.Do(category, "click Back");
            Assert.Equal(PlayerTurnPhase.RootMenu, _phase);
            _s.Do(category, ability, "click Back");
            Assert.Equal(PlayerTurnPhase.AbilityMenu, _phase);
            // Cancel on the preview goes back to targeting and closes the dialog.
            _s.Do(ability, aim, "click Cancel");
            Assert.Equal(PlayerTurnPhase.TargetSelect, _phase);
            Assert.DoesNotContain("[Confirm]", _s.Show());
            // Three escapes step back from the preview to targeting, then to the ability menu,
            // then to the root menu.
            _s.Do(aim, "key escape", "key escape", "key escape");
            Assert.Equal(PlayerTurnPhase.RootMenu, _phase);
            // Escape from the facing choice returns to the root menu, and the same unit still has
            // the turn.
            _s.Do("click End Turn", "key escape");
            Assert.Equal(PlayerTurnPhase.RootMenu, _phase);
            Assert.Same(unit, TurnManager.Instance.ActiveUnit);
        }

        [Fact]
        public void Back_FromTheLockChoice_ReturnsToTargeting()
        {
            var (unit, charged, foe) = TurnWith(a => a.ChargeTicks > 0);
            // Escape from the lock choice returns to targeting, and no charge has started.
            _s.Do(Category(unit, charged), AbilityButton(unit, charged), $"tile {foe.GridCoord.x} {foe.GridCoord.y}", "key escape");
            Assert.Equal(PlayerTurnPhase.TargetSelect, _phase);
            Assert.False(ActionSystem.Instance.IsCharging(unit));
        }

        [Fact]
        public void AnUnaffordableAbility_IsDisabled()
        {
            Unit unit = NextPlayerTurn();
            AbilityData attack = unit.State.EquippedActives().First(a => a.Id == "attack");
            var res = unit.State.Resources;
            // Stamina is lowered to 5 by subtracting the current value minus 5; the test relies on
            // the attack costing more than that.
            res.ModifyStamina(-(res.CurrentStamina - 5));

            _s.Do(Category(unit, attack));
            // Execute is used instead of Do here, because Do fails on the "is disabled" text that
            // this test expects.
            Assert.Contains("is disabled", _s.Execute(AbilityButton(unit, attack)));
        }

        [Fact]
        public void TilesOutsideTheRangeOrTheReach_DoNothing()
        {
            var (unit, attack, _) = TurnWith(a => a.Id == "attack");
            // A living foe more than one tile away, which the test takes to be out of the attack's
            // range, so clicking it must not open the preview.
            Unit distant = TurnManager.Instance.Units.First(u => u.IsAlive && u.Faction != unit.Faction && unit.DistanceTo(u) > 1);
            Assert.DoesNotContain("[Confirm]", _s.Do(Category(unit, attack), AbilityButton(unit, attack),
                $"tile {distant.GridCoord.x} {distant.GridCoord.y}"));
            Assert.Equal(PlayerTurnPhase.TargetSelect, _phase);

            // Stamina for one step; a free tile three steps away is out of reach.
            var res = unit.State.Resources;
            // Stamina is cut to the cost of moving one tile.
            res.ModifyStamina(-(res.CurrentStamina - ActionSystem.Instance.MoveCostPerTile));
            int stamina = res.CurrentStamina;
            Vector2Int start = unit.GridCoord;
            // Scans every map cell for a free one exactly three tiles away; First throws if there
            // is none.
            Vector2Int far = Enumerable.Range(0, GridSystem.Instance.Width)
                .SelectMany(x => Enumerable.Range(0, GridSystem.Instance.Depth), (x, y) => new Vector2Int(x, y))
                .First(c => unit.DistanceTo(c) == 3 && !GridSystem.Instance.GetTile(c).IsOccupied);
            // Two escapes lead back to the root menu before Move. Clicking the far tile leaves the
            // phase at MoveSelect and the position and stamina unchanged.
            _s.Do("key escape", "key escape", "click Move", $"tile {far.x} {far.y}");
            Assert.Equal(PlayerTurnPhase.MoveSelect, _phase);
            Assert.Equal(start, unit.GridCoord);
            Assert.Equal(stamina, res.CurrentStamina);
        }

        // ---------- helpers ----------

        /// <summary>Plays on (dialogue lines and enemy strikes acknowledged with a key, reaction prompts
        /// answered "No reaction", player turns ended facing north) until the screen shows
        /// <paramref name="text"/>.</summary>
        private string WaitFor(string text, Func<bool> done = null)
        {
            // Takes at most 40 steps; each one answers a reaction prompt, ends a player turn
            // facing north or presses space.
            for (int i = 0; i < 40; i++)
            {
                string screen = _s.Show();
                // When done is given, it takes the place of the text check.
                if (done != null ? done() : screen.Contains(text)) return screen;
                if (screen.Contains("[No reaction]")) _s.Do("click No reaction");
                else if (_phase == PlayerTurnPhase.RootMenu) _s.Do("click End Turn", "click North");
                else _s.Execute("key space");
            }
            throw new Xunit.Sdk.XunitException($"never reached: {text}");
        }

        /// <summary>Moves the mouse onto the tile (as the start's tile command does, without the click).</summary>
        private void Hover(Vector2Int c)
        {
            // Projects the tile's stand position through the main camera and moves the mouse
            // there, then runs 0.1 seconds so the hover takes effect.
            Vector3 screen = Camera.main.WorldToScreenPoint(GridSystem.Instance.StandPosition(GridSystem.Instance.GetTile(c)));
            Mouse.current.MoveTo(new Vector2(screen.x, screen.y));
            _s.Run(0.1f);
        }

        private Unit NextPlayerTurn()
        {
            // The text only labels the failure; done checks the phase.
            WaitFor("a player turn", () => _phase == PlayerTurnPhase.RootMenu);
            return TurnManager.Instance.ActiveUnit;
        }

        /// <summary>The next player turn whose unit has an ability matching <paramref name="pick"/> and a
        /// foe in its range (turns that don't are ended facing north).</summary>
        private (Unit unit, AbilityData ability, Unit foe) TurnWith(Func<AbilityData, bool> pick)
        {
            var sys = ActionSystem.Instance;
            // Tries up to 12 player turns.
            for (int turn = 0; turn < 12; turn++)
            {
                Unit unit = NextPlayerTurn();
                AbilityData ability = unit.State.EquippedActives().FirstOrDefault(pick);
                // A foe qualifies when it is alive, on another faction, within EffectiveRange for
                // this pair of cells, and has a trajectory for the ability.
                Unit foe = ability == null ? null : TurnManager.Instance.Units.FirstOrDefault(u =>
                    u.IsAlive && u.Faction != unit.Faction
                    && unit.DistanceTo(u) <= sys.EffectiveRange(unit.GridCoord, u.GridCoord, ability)
                    && sys.HasTrajectory(unit.GridCoord, u.GridCoord, ability));
                if (foe != null) return (unit, ability, foe);
                _s.Do("click End Turn", "click North");
            }
            throw new Xunit.Sdk.XunitException("no player turn with such an ability and a foe in range");
        }

        /// <summary>The HUD's category button for the ability (its source: race, class or learned).</summary>
        private static string Category(Unit unit, AbilityData ability)
        {
            // The ability's source in the spellbook picks the button: the race name for Race, the
            // job name for Class, and "Learned" for anything else.
            AbilitySource source = unit.State.Spellbook.SourceOf(SpellbookLayer.KeyOf(ability));
            string name = source == AbilitySource.Race ? unit.State.Race.RaceName
                : source == AbilitySource.Class ? unit.State.Job.JobName : "Learned";
            return "click " + name;
        }

        /// <summary>The HUD's button for the ability: "Name  ST:cost" (+ "  [Nt]" for a charge).</summary>
        private static string AbilityButton(Unit unit, AbilityData ability)
        {
            int cost = ActionSystem.Instance.ComputeEffectiveCost(unit, ability);
            // For example, an ability named Fire that costs 6 and has 2 ticks gives "click Fire
            // ST:6  [2t]".
            return $"click {ability.AbilityName}  ST:{cost}" + (ability.ChargeTicks > 0 ? $"  [{ability.ChargeTicks}t]" : "");
        }
    }
}
