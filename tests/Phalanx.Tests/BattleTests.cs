/*
 * Battle tests that drive the game through the session `_s` by clicking labels and keys, then
 * check state held by singletons such as TurnManager, ActionSystem, PartyState and MapProgress,
 * and events seen through EventBus subscriptions. EnterBattle boots a new game and clicks into a
 * map node's battle with a fixed random seed. Answer reads the shown screen and gives one reply,
 * Fight plays a party turn, and PlayToTheEnd repeats Answer until the battle ends. A few tests
 * skip the session: they call Engine.Reset and build units, objectives, animators or effects
 * directly. The xUnit collection "Game" keeps these tests from running in parallel with others in
 * that collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Phalanx.Combat;
using Phalanx.Core;
using Phalanx.Data;
using Phalanx.Party;
using Phalanx.Player;
using Phalanx.UI;
using Phalanx.Units;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Phalanx.Tests
{
    /// <summary>Battles from the map to their end, the turn loop and what the battle earns.</summary>
    [Collection("Game")]
    public class BattleTests
    {
        /// <summary>
        /// Set by EnterBattle or by a test's own Boot; Answer, Fight and PlayToTheEnd read it, so
        /// they may only run after one of those.
        /// </summary>
        private Session _s;

        [Fact]
        public void AWonBattle_ShowsItsRewards_ClearsTheNode_AndAutosaves()
        {
            EnterBattle("Green Field");
            var xp = new List<ClassXpGainedEvent>();
            EventBus.Subscribe<ClassXpGainedEvent>(xp.Add);
            // The item total before the fight; after a victory it must grow by exactly the number
            // of spoils LootRoller recorded.
            int items = PartyState.Instance.Inventory.Values.Sum();

            string results = PlayToTheEnd();

            Assert.Contains("VICTORY", results);
            Assert.NotEmpty(xp);
            Assert.Equal(items + LootRoller.LastSpoils.Count, PartyState.Instance.Inventory.Values.Sum());
            _s.Do("click Return to World Map");
            Assert.Equal("WorldMap", Engine.ActiveScene);
            Assert.IsType<Phalanx.Core.States.ExplorationState>(GameStateManager.Instance.Current);
            Assert.True(MapProgress.IsCleared("Green Field"));
            // Single requires exactly one save slot, the autosave, so the boot must start with
            // none.
            var saved = SaveSystem.ListSlots().Single();
            // NewGame resets the party, so the progression checked next can only come from the
            // loaded slot.
            PartyState.Instance.NewGame();
            Assert.True(SaveSystem.Load(PartyState.Instance, saved.Id));
            Assert.Contains(PartyState.Instance.Members, m => m.Progression.Classes.Values.Any(c => c.Xp > 0 || c.Level > 1));
        }

        [Fact]
        public void ALostBattle_OffersRetry()
        {
            EnterBattle("Green Field");
            // Every party member is killed before any turn is played, so the answers that follow
            // lead to the defeat screen.
            foreach (Unit u in Party()) u.State.Resources.Permadie();

            string results = PlayToTheEnd();

            Assert.Contains("DEFEAT", results);
            _s.Do("click Retry");
            // Retry must restart the battle in the Combat scene, not return to the map.
            Assert.Equal("Combat", Engine.ActiveScene);
            Assert.True(TurnManager.Instance.BattleActive);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // a wounded enemy set to mend the wounded, with no heal, fights on
        public void AnEnemyTurn_MovesTowardTheParty_AndStrikes(bool woundedMender)
        {
            EnterBattle("Green Field");
            // With seed 11 set in EnterBattle, the first active unit is expected to be an enemy.
            Unit enemy = TurnManager.Instance.ActiveUnit;
            Assert.Equal(Faction.Enemy, enemy.Faction);
            if (woundedMender)
            {
                enemy.GetComponent<UnitBehavior>().HealThreshold = 0.9f;
                // Takes away half of MaxHP by integer division: MaxHP 25 loses 12.
                enemy.State.Resources.ModifyHP(-enemy.State.Resources.MaxHP / 2);
            }
            Vector2Int from = enemy.GridCoord;
            // The distance to the closest party member before the turn; the enemy must end
            // strictly closer.
            int near = Party().Min(p => p.DistanceTo(enemy));
            bool struck = false;
            // Set by any ability the enemy casts during its turn.
            EventBus.Subscribe<AbilityUsedEvent>(e => struck |= e.Caster == enemy);

            // Enemy turns need only keys or refused reactions, so at most ten answers while it
            // stays active.
            for (int i = 0; i < 10 && TurnManager.Instance.ActiveUnit == enemy; i++) Answer();

            Assert.NotEqual(from, enemy.GridCoord);
            Assert.True(Party().Min(p => p.DistanceTo(enemy)) < near);
            Assert.True(struck);
        }

        [Fact]
        public void TurnOrder_FollowsTheForecast_FastestFirst()
        {
            EnterBattle("Green Field");
            // The first six units the forecast expects, including the one already active.
            var forecast = TurnManager.Instance.PredictTimeline(6).Select(e => e.Unit).ToList();
            // The active unit's TurnStartedEvent came before this subscription, so it is added by
            // hand.
            var actual = new List<Unit> { TurnManager.Instance.ActiveUnit };
            EventBus.Subscribe<TurnStartedEvent>(e => actual.Add(e.Unit));

            // Party turns are passed without acting so only turn order matters; 40 answers caps
            // the loop.
            for (int i = 0; i < 40 && actual.Count < 6; i++) Answer(passPartyTurns: true);

            Assert.Equal(forecast, actual.Take(6));
            Assert.Equal(TurnManager.Instance.Units.Max(u => u.Speed), forecast[0].Speed);
        }

        [Fact]
        public void TheTimeline_ShowsItsChipsAgain_AfterItsRootIsRebuilt()
        {
            EnterBattle("Green Field");
            var sidebar = UnityEngine.Object.FindAnyObjectByType<TurnOrderTimeline>();
            var root = sidebar.GetComponent<UIDocument>().rootVisualElement;
            // Counts elements named turn-chip in the root; each call runs the query again.
            int Chips() => root.Query<VisualElement>("turn-chip").ToList().Count;
            int chips = Chips();

            // Unity hands a re-enabled document a fresh root; here the old one is emptied.
            sidebar.gameObject.SetActive(false);
            // Emptied while the document is inactive; unless the timeline rebuilds on
            // reactivation, Chips returns zero.
            root.Clear();
            sidebar.gameObject.SetActive(true);
            // Half a second of frames lets the timeline rebuild its chips.
            _s.Run(0.5f);

            // Guards against a trivial pass where there were no chips to begin with.
            Assert.NotEqual(0, chips);
            Assert.Equal(chips, Chips());
        }

        [Fact]
        public void AStatus_TicksOnItsHoldersTurns_ThenExpires()
        {
            EnterBattle("Green Field");
            Unit foe = Foes().First();
            var poison = Resources.Load<StatusEffectSO>("Content/Statuses/Poison");
            // The foe is given poison with 2 as its third argument, matched by the two ticks
            // checked below.
            foe.State.StatusEffects.AddEffect(new DataStatusEffect(poison, null, 2));
            int ticks = 0;
            bool expired = false;
            // A tick is counted as damage the foe both takes and deals itself.
            EventBus.Subscribe<UnitDamagedEvent>(e => ticks += e.Target == foe && e.Source == foe ? 1 : 0);
            EventBus.Subscribe<UnitStatusExpiredEvent>(e => expired |= e.Unit == foe && e.StatusId == poison.Id);

            for (int i = 0; i < 60 && !expired; i++) Answer(passPartyTurns: true);

            Assert.True(expired);
            Assert.Equal(2, ticks);
            Assert.False(foe.State.StatusEffects.HasEffect(poison.Id));
        }

        [Fact]
        public void ADownedUnit_RollsItsRecoverySave_OnItsTurn()
        {
            EnterBattle("Green Field");
            Unit bren = Party().Single(u => u.UnitName == "Bren");
            var res = bren.State.Resources;
            // Changes HP by 1 minus current, leaving exactly 1: at 30 HP the change is -29.
            res.ModifyHP(1 - res.CurrentHP);
            bren.State.StatusEffects.AddEffect(new DataStatusEffect(Resources.Load<StatusEffectSO>("Content/Statuses/Poison"), null, 2));
            bool downed = false, recovered = false;
            // Counts only if the down status is already on Bren when the event arrives.
            EventBus.Subscribe<UnitDownedEvent>(e => downed |= e.Unit == bren && bren.State.StatusEffects.HasEffect("down"));
            EventBus.Subscribe<UnitRecoveredEvent>(e => recovered |= e.Unit == bren);

            // Seeds the recovery roll; the loop stops at the first recovery or the first failed
            // save.
            UnityEngine.Random.InitState(1);
            for (int i = 0; i < 60 && !recovered && res.RecoveryFails == 0; i++) Answer(passPartyTurns: true);

            Assert.True(downed);
            // The seeded roll misses: one fail, still down.
            Assert.False(recovered);
            Assert.Equal(1, res.RecoveryFails);
            Assert.True(res.IsDown);
        }

        [Fact]
        public void AChargedAbility_FiresWhenItsTicksRunOut()
        {
            EnterBattle("Green Field");
            // Both charging foes and both party units are picked from the ends of their lists.
            Unit caster = Foes().First(), poisoned = Foes().Last();
            Unit target = Party().First(), downed = Party().Last();
            var smite = GameContent.Instance.Ability("smite");
            foreach (Unit u in new[] { caster, poisoned, downed })
                ActionSystem.Instance.TryUseAbility(u, smite, new[] { target }, null, target);
            Assert.True(ActionSystem.Instance.IsCharging(caster));

            // Downed by a status, a caster loses its charge; downed by other means, its charge is not forecast.
            poisoned.State.Resources.ModifyHP(1 - poisoned.State.Resources.CurrentHP);
            // Poison lasting one tick on a unit at 1 HP; ApplyStatusTick runs that tick now
            // instead of on a turn.
            poisoned.State.StatusEffects.AddEffect(new DataStatusEffect(Resources.Load<StatusEffectSO>("Content/Statuses/Poison"), null, 1));
            ActionSystem.Instance.ApplyStatusTick(poisoned);
            Assert.False(ActionSystem.Instance.IsCharging(poisoned));
            // Downed without a status tick: the charge may stay but the forecast must not show it.
            downed.State.Resources.GoDown();
            // Twelve entries cover the remaining charge ticks with margin.
            Assert.DoesNotContain(TurnManager.Instance.PredictTimeline(12), e => e.IsCast && e.Unit == downed);
            bool fired = false;
            EventBus.Subscribe<ChargeFiredEvent>(e => fired |= e.Caster == caster);

            for (int i = 0; i < 60 && !fired; i++) Answer(passPartyTurns: true);

            Assert.True(fired);
            Assert.False(ActionSystem.Instance.IsCharging(caster));
        }

        [Fact]
        public void TwoChargesFiringInOneTick_TheSecondCancelledBeforeItRuns_IsDropped()
        {
            EnterBattle("Green Field");
            Unit first = Foes().First(), second = Foes().Last(), target = Party().First();
            var smite = GameContent.Instance.Ability("smite");
            foreach (Unit u in new[] { first, second })
                ActionSystem.Instance.TryUseAbility(u, smite, new[] { target }, null, target);
            bool threw = false;
            // Flags any exception logged while the charges resolve, rather than thrown.
            Application.LogCallback onLog = (_, _, type) => threw |= type == LogType.Exception;
            Application.logMessageReceived += onLog;

            // Ticks both charges together until the first fires, at most twenty times.
            for (int i = 0; i < 20 && ActionSystem.Instance.IsCharging(first); i++)
                ActionSystem.Instance.TickCharges(new[] { first, second });
            ActionSystem.Instance.CancelCharge(second); // as the first's strike downing or cleansing it would
            // Five seconds of frames let both charges resolve; neither a logged exception nor an
            // animation still running may remain.
            _s.Run(5f);
            Application.logMessageReceived -= onLog;

            Assert.False(threw);
            Assert.False(ActionSystem.Instance.IsAnimating);
        }

        [Fact]
        public void ARevisitOfAClearedLevel_RollsARandomEncounter()
        {
            _s = TestGame.Boot();
            _s.Do("click New Game");
            // Marked cleared before entering, so the battle takes its foes from the node's
            // encounter table.
            MapProgress.MarkCleared("Green Field");
            // The confirm label holds two spaces on each side of the arrow and must be matched
            // exactly.
            _s.Do("click Green Field", "click Enter", "click Confirm  →  To Battle");

            var table = Resources.Load<EncounterTableSO>("Content/Encounters/GreenField");
            var foes = Foes().ToList();
            // The foe count must lie within the table's bounds and every foe's name must appear in
            // its roster.
            Assert.InRange(foes.Count, table.MinEnemies, table.MaxEnemies);
            Assert.All(foes, f => Assert.Contains(table.Roster, r => r.Enemy.UnitName == f.UnitName));
        }

        [Fact]
        public void Objectives_ShowAndDecide_AFallenVipLosesTheBattle()
        {
            _s = TestGame.Boot();
            _s.Do("click New Game", "click Rocky Pass", "click Enter", "click Confirm  →  To Battle");
            // Shown screen lines of UI text start with "(gui)".
            Assert.Contains("(gui) •  Aldric must not fall", _s.Show());

            Party().Single(u => u.UnitName == "Aldric").State.Resources.Permadie();

            Assert.Contains("DEFEAT", PlayToTheEnd());
        }

        [Fact]
        public void Objectives_SurviveAndReach_Win_NoCombatantLeftLoses()
        {
            Engine.Reset();
            Unit Spawn(string name, Faction faction, int x)
            {
                var unit = new GameObject(name).AddComponent<Unit>();
                unit.Initialize(name, faction, new Vector2Int(x, 0));
                return unit;
            }
            // Hero and Vip stand on tiles (0, 0) and (1, 0), Foe on (5, 0).
            Unit hero = Spawn("Hero", Faction.Player, 0), vip = Spawn("Vip", Faction.Player, 1), foe = Spawn("Foe", Faction.Enemy, 5);
            var units = new List<Unit> { hero, vip, foe };
            var survive = new LevelObjectives(new[] { new LevelObjective { Kind = ObjectiveKind.WinSurviveTurns, TurnCount = 4 } });
            var reach = new LevelObjectives(new[] { new LevelObjective { Kind = ObjectiveKind.WinReachZone, ReachTiles = new[] { new Vector2Int(0, 0) } } });

            // Survive four turns: turn 3 is still ongoing, turn 4 wins.
            Assert.Equal(BattleResult.Ongoing, survive.Evaluate(units, 3));
            Assert.Equal(BattleResult.Victory, survive.Evaluate(units, 4));
            // Hero already stands on the only reach tile, so the first turn wins.
            Assert.Equal(BattleResult.Victory, reach.Evaluate(units, 1));
            // With no objectives and both sides alive, the battle goes on even at turn 9.
            Assert.Equal(BattleResult.Ongoing, new LevelObjectives(null).Evaluate(units, 9));
            vip.State.Resources.Permadie();
            hero.State.Resources.Permadie();
            // With both player units dead, the result is defeat even past the survive count.
            Assert.Equal(BattleResult.Defeat, survive.Evaluate(units, 9));
        }

        [Fact]
        public void Animators_SettleAfterHitsAndDowns_AndPlayAnActionOnce()
        {
            Engine.Reset();
            // Clears earlier subscriptions so only the animators built here react to the events
            // below.
            EventBus.Clear();
            // Steps in 0.05 s frames until the given time has passed.
            void Run(float seconds) { for (float t = 0f; t < seconds; t += 0.05f) Engine.Step(0.05f); }
            var go = new GameObject("Hero");
            // A Model child with an Animator under the hero's object.
            new GameObject("Model").AddComponent<Animator>().transform.SetParent(go.transform, false);
            Unit hero = go.AddComponent<Unit>(), foe = new GameObject("Foe").AddComponent<Unit>();
            hero.Initialize("Hero", Faction.Player, Vector2Int.zero);
            foe.Initialize("Foe", Faction.Enemy, new Vector2Int(1, 1));
            var anim = go.AddComponent<UnitAnimator>();
            var beast = foe.gameObject.AddComponent<CreatureAnimator>();
            // Five damage, credited to the other unit.
            void Hit(Unit u) => EventBus.Publish(new UnitDamagedEvent(u, u == hero ? foe : hero, 5, new DamageReceiveContext()));
            var attack = ScriptableObject.CreateInstance<AbilityData>();
            attack.Animation = AbilityAnim.Attack;

            // A second hit within the first's recovery still settles.
            Hit(hero); Run(0.1f); Hit(hero); Run(0.5f);
            Assert.True(anim.IsSettled);
            // A hit mid-attack doesn't replay the attack: it ends on its first time (1.2 s).
            EventBus.Publish(new AbilityAnnouncingEvent(hero, attack, foe.transform.position));
            // Announced at 0 s; at 1.0 s the attack still plays, and at 1.4 s it must be over,
            // past its 1.2 s.
            Run(0.5f); Hit(hero); Run(0.5f);
            Assert.True(anim.IsActing);
            Run(0.4f);
            Assert.False(anim.IsActing);
            // After it resolves, an announcement with no ability plays as an attack.
            EventBus.Publish(new AbilityResolvedEvent(hero, attack));
            EventBus.Publish(new AbilityAnnouncingEvent(hero, null, foe.transform.position));
            // Checked right after the announcement, with no frame stepped.
            Assert.Equal(UnitAnimationState.Attacking, anim.Current);

            // A lethal hit: the recoil doesn't hold the settle once the body has toppled.
            Hit(foe); EventBus.Publish(new UnitDiedEvent(foe)); Run(1.5f);
            Assert.True(beast.IsSettled);
            // Downed mid-lunge: the lunge ends.
            EventBus.Publish(new UnitRecoveredEvent(foe, true));
            EventBus.Publish(new AbilityAnnouncingEvent(foe, attack, hero.transform.position));
            Run(0.1f); EventBus.Publish(new UnitDownedEvent(foe)); Run(1.5f);
            Assert.False(beast.IsActing);
        }

        [Fact]
        public void ABlinkCutShortByAShove_LeavesTheModelFullSize()
        {
            EnterBattle("Green Field");
            Unit unit = Party().First();
            // The first two reachable tiles that are standable and free.
            var free = ActionSystem.Instance.ComputeReachable(unit)
                .Where(kv => kv.Value.Standable && !Phalanx.Grid.GridSystem.Instance.GetTile(kv.Key).IsOccupied)
                .Select(kv => kv.Key).Take(2).ToList();
            // Every transform's scale before the blink, to compare after the shove.
            var scales = unit.GetComponentsInChildren<Transform>().Select(t => t.localScale).ToList();

            unit.Blink(free[0]);
            _s.Run(0.05f);
            // Shoved 0.05 s into the blink, so the blink cannot finish on its own.
            unit.Shove(free[1]);
            _s.Run(1f);

            Assert.Equal(scales, unit.GetComponentsInChildren<Transform>().Select(t => t.localScale));
            // The shove, the later move, decides where the unit ends.
            Assert.Equal(free[1], unit.GridCoord);
        }

        [Fact]
        public void AnImpactBurst_EmitsItsCountAtOnce()
        {
            Engine.Reset();
            VfxBurst.Burst(Vector3.zero, Color.white, 2f, 44, 0.6f);

            var emission = UnityEngine.Object.FindAnyObjectByType<ParticleSystem>().emission;
            Assert.Equal(1, emission.burstCount);
            // One burst at time zero with 44 particles: the whole count emitted at once.
            Assert.Equal((0f, (short)44), (emission.GetBurst(0).time, emission.GetBurst(0).minCount));
        }

        // ---------- playing ----------

        private void EnterBattle(string node)
        {
            _s = TestGame.Boot();
            // Seeded after the boot and before New Game so the battle's rolls are the same on
            // every run.
            UnityEngine.Random.InitState(11);
            _s.Do("click New Game", "click " + node, "click Enter", "click Confirm  →  To Battle");
            Assert.Equal("Combat", Engine.ActiveScene);
        }

        private static IEnumerable<Unit> Party() => TurnManager.Instance.Units.Where(u => u.Faction == Faction.Player);
        private static IEnumerable<Unit> Foes() => TurnManager.Instance.Units.Where(u => u.Faction == Faction.Enemy);

        /// <summary>Plays the party as a simple player until the results show; returns the screen.</summary>
        private string PlayToTheEnd()
        {
            // At most 300 answers; the assert then fails a battle that did not end.
            for (int i = 0; i < 300 && TurnManager.Instance.BattleActive; i++) Answer();
            Assert.False(TurnManager.Instance.BattleActive);
            return _s.Show();
        }

        /// <summary>One answer to what the game waits for: a dialogue line or an enemy strike (a key),
        /// a reaction prompt ("No reaction"), or a party turn (played, or passed).</summary>
        private void Answer(bool passPartyTurns = false)
        {
            string screen = _s.Show();
            // A reaction prompt is checked first because it is refused by clicking, not by key.
            if (screen.Contains("[No reaction]")) _s.Do("click No reaction");
            else if (!screen.Contains("[End Turn]")) _s.Execute("key space");
            else
            {
                // Fight may end the battle or the turn, so End Turn is looked for again before
                // clicking.
                if (!passPartyTurns) Fight(TurnManager.Instance.ActiveUnit);
                // After End Turn, North is clicked as the next choice.
                if (_s.Show().Contains("[End Turn]")) _s.Do("click End Turn", "click North");
            }
        }

        /// <summary>Steps toward the nearest foe still in play, then strikes it while stamina lasts.</summary>
        private void Fight(Unit unit)
        {
            var sys = ActionSystem.Instance;
            AbilityData attack = unit.State.EquippedActives().First(a => a.Id == "attack");
            // Distance to the closest foe still in play, or 99 when none is.
            int Nearest(Vector2Int c) => Foes().Where(f => f.InPlay).Select(f => f.DistanceTo(c)).DefaultIfEmpty(99).Min();
            // The free reachable tile closest to a foe, or the unit's own tile if none is
            // reachable.
            Vector2Int best = sys.ComputeReachable(unit)
                .Where(kv => kv.Value.Standable && !Phalanx.Grid.GridSystem.Instance.GetTile(kv.Key).IsOccupied)
                .Select(kv => kv.Key).OrderBy(Nearest).DefaultIfEmpty(unit.GridCoord).First();
            // Moves only when strictly closer than where the unit stands.
            if (Nearest(best) < Nearest(unit.GridCoord)) _s.Do("click Move", $"tile {best.x} {best.y}");

            // At most three strikes, stopping as soon as the turn passes to another unit.
            for (int i = 0; i < 3 && TurnManager.Instance.ActiveUnit == unit; i++)
            {
                // The first foe in play within the attack's effective range from here.
                Unit foe = Foes().FirstOrDefault(f => f.InPlay && unit.DistanceTo(f) <= sys.EffectiveRange(unit.GridCoord, f.GridCoord, attack));
                int cost = sys.ComputeEffectiveCost(unit, attack);
                if (foe == null || unit.State.Resources.CurrentStamina < cost) return;
                var source = unit.State.Spellbook.SourceOf(SpellbookLayer.KeyOf(attack));
                // The menu the attack sits under: the race's name, the job's name or Learned.
                string category = source == AbilitySource.Race ? unit.State.Race.RaceName : source == AbilitySource.Class ? unit.State.Job.JobName : "Learned";
                string aim = _s.Do("click " + category, $"click Attack  ST:{cost}", $"tile {foe.GridCoord.x} {foe.GridCoord.y}");
                // Without a Confirm button the aim failed; two escapes back out of the target and
                // menu.
                if (!aim.Contains("[Confirm]")) { _s.Do("key escape", "key escape"); return; }
                _s.Do("click Confirm");
                // The last strike may have ended the battle, leaving nothing to click.
                if (!TurnManager.Instance.BattleActive) return;
            }
        }
    }
}
