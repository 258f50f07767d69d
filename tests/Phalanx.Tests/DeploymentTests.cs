/*
 * Plays one deployment from the title screen: the player enters Green Field, moves Mira on the
 * pre-battle grid and turns her, and the battle is then checked to start with her on that tile and
 * facing that way. Each button label carries the member's name, tile and a facing arrow.
 */
using System.Linq;
using Phalanx.Combat;
using Phalanx.Grid;
using Phalanx.Units;
using UnityEngine;
using Xunit;

namespace Phalanx.Tests
{
    /// <summary>Pre-battle deployment, played from the map into the battle.</summary>
    [Collection("Game")]
    public class DeploymentTests
    {
        [Fact]
        public void PlacedAndTurnedMembers_StandThereInBattle()
        {
            var s = TestGame.Boot();
            s.Do("click New Game", "click Green Field", "click Enter");
            Assert.Equal("PreCombat", Engine.ActiveScene);
            // Tile (5,1) carries the Movement highlight before anything is picked, which marks it
            // as a legal placement.
            Assert.Equal(TileHighlight.Movement, GridSystem.Instance.GetTile(new Vector2Int(5, 1)).Highlight);

            // Clicking Mira's label selects her so that the following tile command moves her.
            s.Do("click Mira  (3,0) ↑");
            Assert.Contains("Mira  (5,1) ↑", s.Do("tile 5 1"));
            // A tile outside the placement area leaves the layout untouched.
            Assert.Equal("(no change)", s.Do("tile 8 8"));
            Assert.Contains("Mira  (5,1) →", s.Do("click Rotate"));
            s.Do("click Confirm  →  To Battle");

            Assert.Equal("Combat", Engine.ActiveScene);
            Unit mira = TurnManager.Instance.Units.Single(u => u.UnitName == "Mira");
            Assert.Equal(new Vector2Int(5, 1), mira.GridCoord);
            // A facing of → in deployment must become world +x in combat, so rotating forward must
            // land within 0.01 of Vector3.right.
            Assert.True((Vector3.right - mira.transform.rotation * Vector3.forward).magnitude < 0.01f);
        }
    }
}
