/*
 * Checks three core systems through their static entry points rather than through the screens. The
 * save test fills a party, saves it, wipes it with NewGame and loads it back. The lock test
 * records every lock-change event while it acquires and releases the combat-input lock. The map
 * test generates two levels from the same seed and compares them. The "Game" collection keeps
 * these tests from running alongside other classes in that collection, since they share
 * PartyState, RunState and the EventBus.
 */
using System.Linq;
using Phalanx.Core;
using Phalanx.Core.Events;
using Phalanx.Data;
using Phalanx.Party;
using Phalanx.Units;
using UnityEngine;
using Xunit;

namespace Phalanx.Tests
{
    /// <summary>The save file, the combat-input lock and the map generator.</summary>
    [Collection("Game")]
    public class CoreTests
    {
        [Fact]
        public void Save_WrittenAndReadBack_KeepsProgressInventoryAndRun()
        {
            TestGame.Boot().Do("click New Game");
            var party = PartyState.Instance;
            // Index 1 is Mira in the starting order Aldric, Mira, Bren.
            var mira = party.Members[1];
            mira.Progression.GainClassXp("Mystic", 150);
            mira.Progression.RaiseAffinity(ElementFlags.Fire, 30);
            party.AddSiphon(40);
            party.AddItem("iron_sword", 2);
            RunState.MarkCleared("Green Field");
            string slot = SaveSystem.NewSlotId();
            SaveSystem.Save(party, slot);

            // Wiping the party before the load means the assertions below can pass only if Load
            // restored each value, not if it simply stayed in memory.
            party.NewGame();
            Assert.True(SaveSystem.Load(party, slot));

            var loaded = party.Members[1].Progression;
            Assert.Equal(2, loaded.LevelOf("Mystic"));
            Assert.Equal(30, loaded.AffinityPoints(ElementFlags.Fire));
            Assert.Equal(40, party.Siphon);
            Assert.Equal(2, party.ItemCount("iron_sword"));
            Assert.True(RunState.IsCleared("Green Field"));
            // Single also fails if more than one slot is listed, and a party size of 3 matches the
            // three starting members.
            Assert.Equal(3, SaveSystem.ListSlots().Single().Meta.PartySize);
        }

        [Fact]
        public void CombatInput_LockHoldsUntilTheLastRelease()
        {
            // Starting from a reset lock keeps an acquire left over from an earlier test from
            // skewing the count.
            CombatInput.Reset();
            var changes = new System.Collections.Generic.List<bool>();
            System.Action<CombatInputLockChangedEvent> onChange = e => changes.Add(e.Locked);
            EventBus.Subscribe(onChange);
            // Unsubscribing in finally keeps this handler off the shared bus even when an
            // assertion throws.
            try
            {
                // Two acquires raise the hold count to 2, and the first release brings it to 1, so
                // the lock is still held.
                CombatInput.Acquire();
                CombatInput.Acquire();
                CombatInput.Release();
                Assert.True(CombatInput.IsLocked);
                CombatInput.Release();
                // This extra release finds nothing held, and it must neither raise another event
                // nor leave the lock in a wrong state.
                CombatInput.Release();
                Assert.False(CombatInput.IsLocked);
                // Events fire only when the lock state flips, so two acquires and three releases
                // give exactly one true followed by one false.
                Assert.Equal(new[] { true, false }, changes);
            }
            finally { EventBus.Unsubscribe(onChange); }
        }

        [Fact]
        public void MapGenerator_SculptsASeededLevelWithADeploymentBand()
        {
            // The tile content marked as a deployment zone is handed to the generator, which
            // places the zone with it.
            var deploy = ScriptableObject.CreateInstance<TileContentSO>();
            deploy.IsDeploymentZone = true;
            // Each call builds a fresh 8 by 6 level, so the two results share no state except the
            // seed.
            LevelDataSO Make(int seed)
            {
                var level = ScriptableObject.CreateInstance<LevelDataSO>();
                level.GridWidth = 8; level.GridDepth = 6;
                MapGenerator.Generate(level, MapGenerator.Biome.Hollow, seed, deploy: deploy);
                return level;
            }
            LevelDataSO a = Make(7), b = Make(7);

            Assert.True(a.HasSculptedTiles);
            // Equal height sequences from seed 7 show that generation is deterministic for a given
            // seed.
            Assert.Equal(a.Tiles.Select(t => t.Height), b.Tiles.Select(t => t.Height));
            var zone = a.DeploymentTiles().ToList();
            Assert.NotEmpty(zone);
            // The zone must lie within rows 0 and 1 of the six-row grid.
            Assert.All(zone, c => Assert.True(c.y < 2));
        }
    }
}
