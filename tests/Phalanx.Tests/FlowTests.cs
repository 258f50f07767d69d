/*
 * Plays the game's screens from the title screen through text commands that Session.Do carries out
 * ("click" a label, "key", "hover", "wheel", "drag"). Most commands return the screen text, which
 * the tests search for labels and readouts. Results are checked against Engine.ActiveScene, the
 * GameStateManager's current state, PartyState and the save slots. Several tests depend on the
 * starting party order Aldric, Mira, Bren, with index 0 being Aldric.
 */
using System.Linq;
using Phalanx.Combat;
using Phalanx.Core;
using Phalanx.Core.States;
using Phalanx.Party;
using Phalanx.Player;
using Phalanx.Units;
using UnityEngine;
using Xunit;

namespace Phalanx.Tests
{
    /// <summary>The game's flow outside battle, played through the screens from the start.</summary>
    [Collection("Game")]
    public class FlowTests
    {
        [Fact]
        public void NewGame_OpensTheMapWithTheStartingParty()
        {
            var s = TestGame.Boot();
            string map = s.Do("click New Game");

            Assert.Equal("WorldMap", Engine.ActiveScene);
            Assert.Contains("Green Field", map);
            Assert.Equal(new[] { "Aldric", "Mira", "Bren" }, PartyState.Instance.Members.Select(m => m.Name));
            // A new game leaves the state machine in exploration, not in a menu state.
            Assert.IsType<ExplorationState>(GameStateManager.Instance.Current);
        }

        [Fact]
        public void Options_HardAndFullscreen_ApplyToTheBattleAndTheScreen()
        {
            // Plays from a booted session into the first battle and returns the max HP of the
            // first enemy on the turn list.
            int FirstFoeMaxHp(Session s)
            {
                s.Do("click New Game", "click Green Field", "click Enter", "click Confirm  →  To Battle");
                return TurnManager.Instance.Units.First(u => u.Faction == Faction.Enemy).State.Resources.MaxHP;
            }
            try
            {
                // The baseline comes from a separate boot at the default tier.
                int normal = FirstFoeMaxHp(TestGame.Boot());
                var s = TestGame.Boot();
                s.Do("click Options", "click Hard", "click Fullscreen");
                // Fullscreen does not change while the Options screen is open; it must be true
                // only after Back.
                Assert.False(Screen.fullScreen);
                s.Do("click Fullscreen", "click Back");
                Assert.True(Screen.fullScreen);
                // Hard scales enemy max HP by 1.5 and rounds, so a foe with 20 HP on Normal must
                // have 30.
                Assert.Equal(Mathf.RoundToInt(normal * 1.5f), FirstFoeMaxHp(s));
            }
            finally { GameSettings.Tier = GameSettings.DifficultyTier.Normal; }
        }

        [Fact]
        public void Town_ShowsItsCountersAndLeavesToTheMap()
        {
            var s = TestGame.Boot();
            s.Do("click New Game", "click Oakvale", "click Enter");
            Assert.Equal("Town", Engine.ActiveScene);

            // The shop has no stock at the start, so Buy shows the empty-shelf text.
            Assert.Contains("The shelves are bare", s.Do("click Buy"));
            s.Do("click Back", "click Leave");
            Assert.Equal("WorldMap", Engine.ActiveScene);
        }

        [Fact]
        public void PauseMenu_QuitsToTitleAfterConfirming()
        {
            var s = TestGame.Boot();
            s.Do("click New Game", "key escape");
            Assert.Contains("[Resume]", s.Show());
            // The first Quit to Title only asks for confirmation, so the scene must still be the
            // map.
            s.Do("click Quit to Title");
            Assert.Equal("WorldMap", Engine.ActiveScene);
            s.Do("click Quit");
            Assert.Equal("Title", Engine.ActiveScene);
            Assert.IsType<MainMenuState>(GameStateManager.Instance.Current);
        }

        [Fact]
        public void Camp_RefusesAnAbilityOverTheMemoryBudget()
        {
            var s = TestGame.Boot();
            // Opens the first member's (Aldric's) loadout on the Camp sheet.
            s.Do("click New Game", "key escape", "click Camp", "click Open Sheet  →", "click Loadout");
            var loadout = PartyState.Instance.Members[0].Loadout;

            // Dodge does not fit while Counter is equipped; clicking Counter removes it and frees
            // enough Memory for Dodge.
            Assert.Contains("Not enough Memory.", s.Do("click Dodge"));
            s.Do("click Counter", "click Dodge");
            Assert.Contains("dodge", loadout.Actives);
            Assert.DoesNotContain("counter", loadout.Actives);

            s.Do("click Next ›", "click Equipment", "click ✕", "click Loadout"); // Mira takes off her Sage's Charm
            Assert.Contains("(6/6 Memory)", s.Show());
        }

        [Fact]
        public void Camp_SwitchesClassAndLearnsWithSiphon()
        {
            var s = TestGame.Boot();
            s.Do("click New Game", "key escape", "click Camp", "click Open Sheet  →");
            var aldric = PartyState.Instance.Members[0];

            s.Do("click Class");
            Assert.Contains("Current: Squire   (Lv.1)", s.Show());
            // Switch moves Aldric from Squire to Mystic, and the header must then show the new
            // class.
            s.Do("click Switch");
            Assert.Equal("Mystic", aldric.Progression.CurrentClassId);
            Assert.Contains("Human  •  Mystic", s.Show());

            // The +100 and dev buttons give Siphon and reveal every ability, so Learn has
            // something to buy and funds to pay for it.
            s.Do("click +100", "click Reveal all (dev)", "click Ability Library");
            int before = aldric.Progression.LearnedSpells.Count;
            s.Do("click Learn");
            Assert.Equal(before + 1, aldric.Progression.LearnedSpells.Count);
            // Learning spends ProgressionTuning.LearnCost from the 100 Siphon given above.
            Assert.Equal(100 - ProgressionTuning.LearnCost, PartyState.Instance.Siphon);
        }

        [Fact]
        public void Camp_EquipsGearFromTheInventory()
        {
            var s = TestGame.Boot();
            s.Do("click New Game");
            // The helm is put straight into the inventory, so Equip finds it without going through
            // the shop.
            PartyState.Instance.AddItem("iron_helm");
            s.Do("key escape", "click Camp", "click Open Sheet  →", "click Equipment", "click Equip");

            var aldric = PartyState.Instance.Members[0];
            Assert.Contains("iron_helm", aldric.Loadout.Equipment);
            // EffectiveEquipment must also report the helm, which shows that the worn item reaches
            // what the unit is built with.
            Assert.Contains(UnitBuilder.EffectiveEquipment(aldric), item => item.Id == "iron_helm");
        }

        [Fact]
        public void Camp_PicksAMovementModeAndAPassive()
        {
            var s = TestGame.Boot();
            s.Do("click New Game", "key escape", "click Camp", "click Open Sheet  →", "click Loadout",
                 "click + Learn movement & passives (dev)", "click Shield Bash", "click Counter", "click Siphon", "click Fly", "click Regeneration");

            var loadout = PartyState.Instance.Members[0].Loadout;
            // Picking Fly sets the movement mode to "flying", and Regeneration adds "regen" to the
            // passives.
            Assert.Equal("flying", loadout.Movement);
            Assert.Contains("regen", loadout.Passives);
        }

        [Fact]
        public void SaveFromCamp_ThenContinueLoadsTheSameParty()
        {
            var s = TestGame.Boot();
            s.Do("click New Game", "key escape", "click Camp", "click Open Sheet  →", "click Loadout",
                 "click Counter", "click Dodge", "click Save", "click ＋   New Save File", "click Confirm");
            Assert.Single(SaveSystem.ListSlots());

            s.Do("click ✕", "click Class", "click Switch", "click Roster", "click World Map", "key escape", "click Save Game",
                 "click Quit to Title", "click Quit");
            // The party is changed after that first save, so the loaded class and loadout show
            // what the map's save wrote.
            Assert.Single(SaveSystem.ListSlots()); // the map's Save Game wrote the active slot
            // Wiping the party means Continue must restore everything from the slot.
            PartyState.Instance.NewGame();
            s.Do("click Continue", "click Load");

            Assert.Equal("WorldMap", Engine.ActiveScene);
            var loadout = PartyState.Instance.Members[0].Loadout;
            Assert.Contains("dodge", loadout.Actives);
            Assert.DoesNotContain("counter", loadout.Actives);
            Assert.Equal("Mystic", PartyState.Instance.Members[0].Progression.CurrentClassId);
        }

        [Fact]
        public void Camp_SaveMenuOpensAgain_AfterCyclingUnits()
        {
            var s = TestGame.Boot();
            // The Save menu is closed and then reopened after Next › moves to another unit, and a
            // save made from it must still succeed.
            s.Do("click New Game", "key escape", "click Camp", "click Open Sheet  →", "click Save", "click ✕",
                 "click Next ›", "click Save", "click ＋   New Save File", "click Confirm");
            Assert.Single(SaveSystem.ListSlots());
        }

        [Fact]
        public void Continue_DeletesASlotOnlyAfterConfirming()
        {
            var s = TestGame.Boot();
            s.Do("click New Game");
            // The slot is written directly so that Continue has one save to offer.
            SaveSystem.Save(PartyState.Instance, SaveSystem.NewSlotId());
            s.Do("key escape", "click Quit to Title", "click Quit", "click Continue", "click Delete");
            // Delete alone must keep the slot until Confirm is clicked.
            Assert.Single(SaveSystem.ListSlots());
            s.Do("click Confirm");
            Assert.Empty(SaveSystem.ListSlots());
        }

        [Fact]
        public void Map_WheelZoomsIn_AndDragPans()
        {
            var s = TestGame.Boot();
            s.Do("click New Game", "hover Oakvale");
            // Returns the one screen line beginning "x ", which the hover readout writes.
            string Readout() => s.Show().Split(System.Environment.NewLine).Single(l => l.StartsWith("x "));
            string before = Readout();
            // After one wheel step over Green Field, the readout for the same hover point must
            // differ, which shows the zoom changed.
            s.Do("wheel Green Field -1", "hover Oakvale");
            Assert.NotEqual(before, Readout());

            s.Do("hover 960 540");
            before = Readout();
            // A drag that starts on Oakvale must leave the readout for 960,540 as it was, while a
            // drag from 960,540 itself must move it.
            s.Do("drag Oakvale -150 -100", "hover 960 540");
            Assert.Equal(before, Readout());
            s.Do("drag 960 540 150 100", "hover 960 540");
            Assert.NotEqual(before, Readout());
        }

        [Fact]
        public void PlayTimeAccruesWhileExploring()
        {
            var s = TestGame.Boot();
            s.Do("click New Game");
            long before = RunState.SecondsPlayed;
            s.Run(3f);
            // Three game seconds must add at least 2, which allows for whole-second counting.
            Assert.True(RunState.SecondsPlayed >= before + 2);
        }
    }
}
