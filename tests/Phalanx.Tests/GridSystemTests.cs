/*
 * Checks the grid's pathing, reach, standing, line-of-sight and footprint rules on small maps
 * drawn as text rows. Build calls Engine.Reset and EventBus.Clear before it makes each GridSystem,
 * so a test that builds a second map does so after a fresh reset. FindPath results are checked for
 * their ends, their length and whether they are contiguous, and ComputeReachable results for step
 * counts, MaxDrop and Standable flags. Units and obstacles are placed after Build so that they
 * stand on the map just built.
 */
using System.Collections.Generic;
using Phalanx.Core;
using Phalanx.Grid;
using Phalanx.Units;
using UnityEngine;
using Xunit;

namespace Phalanx.Tests
{
    /// <summary>
    /// The grid rules the move, reach, AI and targeting jobs rest on, through a GridSystem built as
    /// the game builds it (a GameObject with the component, SetSize / SetSculptedTiles, Build).
    /// </summary>
    [Collection("Game")]
    public class GridSystemTests
    {
        /// <summary>
        /// Builds a sculpted grid from rows drawn north (top, highest y) to south: a digit is the
        /// height tier, '#' a blocked (Impassable) cell of height 2, '~' ground-blocking water, '^' spikes.
        /// </summary>
        private static GridSystem Build(params string[] rows)
        {
            Engine.Reset();
            EventBus.Clear();
            // Width comes from the first row, so every row must be at least that long; a shorter
            // row makes row[x] throw.
            int width = rows[0].Length;
            int depth = rows.Length;
            // The four arrays are flat and indexed by x + z * width, and they go to
            // SetSculptedTiles together, so they must share that layout.
            var heights = new int[width * depth];
            var blocked = new bool[width * depth];
            var content = new TileContentSO[width * depth];
            var ground = new GroundType[width * depth];
            // One water asset is made per Build and shared by every '~' cell; its BlocksGround
            // flag is set, and the water test checks that ground movers can't stand there.
            TileContentSO water = ScriptableObject.CreateInstance<TileContentSO>();
            water.BlocksGround = true;
            for (int z = 0; z < depth; z++)
            {
                // Rows are drawn north first, so z counts from the last string: with three rows, z
                // = 0 reads rows[2] and z = 2 reads rows[0].
                string row = rows[depth - 1 - z];
                for (int x = 0; x < width; x++)
                {
                    int i = x + z * width;
                    char c = row[x];
                    if (c == '#')
                    {
                        blocked[i] = true;
                        heights[i] = 2;
                    }
                    else if (c == '^')
                    {
                        // Spikes come from a Resources asset, and the cell's height stays at the
                        // array default of 0.
                        content[i] = Resources.Load<TileContentSO>("Content/Tiles/Spikes");
                    }
                    else if (c == '~')
                    {
                        content[i] = water;
                        // Water cells also keep height 0 and get GroundType.Water as well as the
                        // blocking content.
                        ground[i] = GroundType.Water;
                    }
                    else
                    {
                        // The character's code minus '0' gives the height, so '3' gives tier 3.
                        heights[i] = c - '0';
                    }
                }
            }
            // The component goes onto a new GameObject and is sized, given the sculpted arrays and
            // built, in that order, before any query runs.
            var grid = new GameObject("Grid").AddComponent<GridSystem>();
            grid.SetSize(width, depth);
            grid.SetSculptedTiles(heights, blocked, content, ground);
            grid.Build();
            return grid;
        }

        private static Vector2Int C(int x, int y) => new Vector2Int(x, y);

        /// <summary>
        /// Each consecutive pair must differ by exactly one step on one axis, so a diagonal, a jump
        /// or a repeated cell fails; an empty or one-cell path passes.
        /// </summary>
        private static void AssertContiguous(List<Vector2Int> path)
        {
            for (int i = 1; i < path.Count; i++)
            {
                Vector2Int d = path[i] - path[i - 1];
                Assert.Equal(1, Mathf.Abs(d.x) + Mathf.Abs(d.y));
            }
        }

        /// <summary>
        /// The ally and foe tests rely on a unit spawned here counting as the occupant of coord on
        /// the grid built just before.
        /// </summary>
        private static Unit Spawn(string name, Faction faction, Vector2Int coord)
        {
            Unit unit = new GameObject(name).AddComponent<Unit>();
            unit.Initialize(name, faction, coord);
            return unit;
        }

        /// <summary>Something standing on a tile that is not a unit of anyone's side: it blocks every mover.</summary>
        private sealed class Obstacle : IUnit
        {
            public Vector2Int GridCoord { get; set; }
        }

        [Fact]
        public void WalkerPathsAroundABlockedTile_FlierCrossesIt_NoRouteGivesNull()
        {
            GridSystem grid = Build(
                "000",
                "0#0",
                "000");

            // The walker must go round the centre wall through a corner, for example
            // (0,1)→(0,0)→(1,0)→(2,0)→(2,1), which is five cells counting both ends.
            List<Vector2Int> walk = grid.FindPath(C(0, 1), C(2, 1), 1, null, MovementProfile.Walking(1));
            Assert.NotNull(walk);
            Assert.Equal(C(0, 1), walk[0]);
            Assert.Equal(C(2, 1), walk[walk.Count - 1]);
            Assert.Equal(5, walk.Count);
            Assert.DoesNotContain(C(1, 1), walk);
            AssertContiguous(walk);

            // Flying ignores the blocked cell, so the path is the straight three-cell line.
            List<Vector2Int> fly = grid.FindPath(C(0, 1), C(2, 1), 1, null, MovementProfile.Flying);
            Assert.Equal(new[] { C(0, 1), C(1, 1), C(2, 1) }, fly);

            Assert.Null(grid.FindPath(C(0, 1), C(1, 1), 1, null, MovementProfile.Flying)); // nobody stands on a blocked cell

            GridSystem walled = Build(
                "0#0",
                "0#0");
            // The '#' column splits this two-row map in two, so no walking route exists and
            // FindPath returns null rather than an empty list.
            Assert.Null(walled.FindPath(C(0, 0), C(2, 0), 1, null, MovementProfile.Walking(1)));
        }

        [Fact]
        public void ClimbLimitStopsARiseButNotADrop()
        {
            // The heights are 0, 1 and 3, so the step from (1,0) to (2,0) rises two tiers.
            GridSystem grid = Build("013");

            // Walking(1) fails on the two-tier rise and Walking(2) climbs it. Going the other way,
            // Walking(1) passes because a drop is not held to the climb value.
            Assert.Null(grid.FindPath(C(0, 0), C(2, 0), 1, null, MovementProfile.Walking(1)));
            Assert.Equal(3, grid.FindPath(C(0, 0), C(2, 0), 1, null, MovementProfile.Walking(2)).Count);
            Assert.Equal(3, grid.FindPath(C(2, 0), C(0, 0), 1, null, MovementProfile.Walking(1)).Count);
            Assert.Equal(3, grid.FindPath(C(0, 0), C(2, 0), 1, null, MovementProfile.Flying).Count);

            // Even the one-tier rise to (1,0) is too much for Walking(0).
            Dictionary<Vector2Int, ReachCell> noJump = grid.ComputeReachable(C(0, 0), 5, MovementProfile.Walking(0), 1, null);
            Assert.Single(noJump); // a mover that cannot climb stays on its tile
        }

        [Fact]
        public void ReachCountsStepsAndKeepsTheGentlestDrop()
        {
            // The heights are 3,0,0,0,0 and the reach is 2, so the start and the next two cells
            // come back, and (3,0) would be a third step.
            GridSystem strip = Build("30000");
            Dictionary<Vector2Int, ReachCell> reach = strip.ComputeReachable(C(0, 0), 2, MovementProfile.Walking(1), 1, null);
            Assert.Equal(3, reach.Count);
            Assert.Equal(0, reach[C(0, 0)].Steps);
            Assert.Equal(1, reach[C(1, 0)].Steps);
            Assert.Equal(2, reach[C(2, 0)].Steps);
            // MaxDrop at (2,0) is 3, the drop from height 3 to 0 on the first step, carried along
            // the route to the later cell.
            Assert.Equal(3, reach[C(2, 0)].MaxDrop);
            Assert.False(reach.ContainsKey(C(3, 0)));

            // Two routes of two steps from the height-2 corner to (1, 1): via (0, 1) drops 2 at once,
            // via (1, 0) drops 1 twice. The reach and the path both take the gentler one.
            GridSystem corner = Build(
                "00",
                "21");
            // The bottom row '21' gives (0,0) height 2 and (1,0) height 1, and the top row is
            // height 0.
            Dictionary<Vector2Int, ReachCell> reach2 = corner.ComputeReachable(C(0, 0), 2, MovementProfile.Walking(1), 1, null);
            Assert.Equal(2, reach2[C(0, 1)].MaxDrop);
            Assert.Equal(2, reach2[C(1, 1)].Steps);
            Assert.Equal(1, reach2[C(1, 1)].MaxDrop);
            // The path goes through (1,0), the route with two one-tier drops, and matches the
            // reach's MaxDrop of 1.
            Assert.Equal(new[] { C(0, 0), C(1, 0), C(1, 1) }, corner.FindPath(C(0, 0), C(1, 1), 1, null, MovementProfile.Walking(1)));
        }

        [Fact]
        public void WaterStopsWalkersWhoLeapIt_FliersCrossItHoverersStandOnIt()
        {
            GridSystem grid = Build("0~0");

            // Walking(1) gets a two-cell path that jumps the water, and reach counts that jump as
            // a single step.
            List<Vector2Int> leap = grid.FindPath(C(0, 0), C(2, 0), 1, null, MovementProfile.Walking(1));
            Assert.Equal(new[] { C(0, 0), C(2, 0) }, leap);
            Assert.Equal(1, grid.ComputeReachable(C(0, 0), 1, MovementProfile.Walking(1), 1, null)[C(2, 0)].Steps);

            Dictionary<Vector2Int, ReachCell> fly = grid.ComputeReachable(C(0, 0), 2, MovementProfile.Flying, 1, null);
            Assert.True(fly[C(1, 0)].Standable); // Flying hovers (Airborne)
            // This profile clears obstacles but is not airborne: it reaches the water cell, yet
            // Standable there is false.
            var glider = new MovementProfile(true, 0, clearsObstacles: true, airborne: false);
            Assert.False(grid.ComputeReachable(C(0, 0), 2, glider, 1, null)[C(1, 0)].Standable);
            // CanStandOn gives the walker the same answer without a reach query.
            Assert.False(grid.CanStandOn(C(1, 0), MovementProfile.Walking(1)));
        }

        [Fact]
        public void AWalkerDownedByItsFall_StaysDown_ThoughItsPathCrossesSpikes()
        {
            GridSystem grid = Build("5^0");
            var actions = new GameObject("Actions").AddComponent<Phalanx.Combat.ActionSystem>();
            Unit walker = Spawn("Walker", Faction.Player, C(0, 0));
            walker.State.Resources.ModifyHP(30 - walker.State.Resources.CurrentHP); // the five-tier drop deals 30

            // TryMove returns true and the fall leaves the unit down; crossing the spikes cell on
            // the way does not change that.
            Assert.True(actions.TryMove(walker, C(2, 0)));
            Assert.True(walker.IsDown);
        }

        [Fact]
        public void AlliesCanBePassedButNotStoppedOn_EnemiesBlock()
        {
            GridSystem grid = Build("000");
            Unit mover = Spawn("Mover", Faction.Player, C(0, 0));
            Spawn("Ally", Faction.Player, C(1, 0));
            // The mover may pass through the ally at (1,0) on its way to (2,0), which takes three
            // cells, but a path that ends on the ally gives null, and reach lists that cell as not
            // Standable.
            Assert.Equal(3, grid.FindPath(C(0, 0), C(2, 0), 1, mover, MovementProfile.Walking(1)).Count);
            Assert.Null(grid.FindPath(C(0, 0), C(1, 0), 1, mover, MovementProfile.Walking(1)));
            Dictionary<Vector2Int, ReachCell> reach = grid.ComputeReachable(C(0, 0), 2, MovementProfile.Walking(1), 1, mover);
            Assert.False(reach[C(1, 0)].Standable);
            Assert.True(reach[C(2, 0)].Standable);

            // A fresh map for the enemy case: the foe at (1,0) blocks the only route, so reach
            // holds just the start.
            GridSystem grid2 = Build("000");
            Unit mover2 = Spawn("Mover", Faction.Player, C(0, 0));
            Spawn("Foe", Faction.Enemy, C(1, 0));
            Assert.Null(grid2.FindPath(C(0, 0), C(2, 0), 1, mover2, MovementProfile.Walking(1)));
            Assert.Single(grid2.ComputeReachable(C(0, 0), 2, MovementProfile.Walking(1), 1, mover2));
        }

        [Fact]
        public void LineOfSightIsCutByAWallUnlessTheShotArcsOrLooksDownOverIt()
        {
            // Heights in tiers of 0.5: the wall's top is 2.0 world units high.
            GridSystem grid = Build("00400");
            // With a third argument of 0, the line from (0,0) to (4,0) is cut by the wall top at
            // 2.0. With 1.5 the line clears it, and an adjacent target has nothing in between.
            Assert.False(grid.HasLineOfSight(C(0, 0), C(4, 0), 0f));
            Assert.True(grid.HasLineOfSight(C(0, 0), C(4, 0), 1.5f));
            Assert.True(grid.HasLineOfSight(C(0, 0), C(1, 0), 0f));

            GridSystem bump = Build("00100");
            Assert.True(bump.HasLineOfSight(C(0, 0), C(4, 0), 0f)); // a knee-high step hides nothing

            // From a height-8 perch, which is 4.0 units, the line looks down over the same 2.0
            // wall.
            GridSystem perch = Build("80400");
            Assert.True(perch.HasLineOfSight(C(0, 0), C(4, 0), 0f));
        }

        [Fact]
        public void LargeFootprintFitsOnlyOnFreeGroundAndNeedsAWideEnoughGap()
        {
            GridSystem grid = Build(
                "00000",
                "00000",
                "##0##",
                "00000",
                "00000");

            // A size-2 body anchored at (0,0) covers (0,0) to (1,1), the anchor being its low-x,
            // low-y corner, and every one of those cells is open.
            Assert.True(grid.CanFit(C(0, 0), 2, null));
            Assert.False(grid.CanFit(C(1, 1), 2, null)); // would cover the wall at (1, 2)
            Assert.False(grid.CanFit(C(4, 0), 2, null)); // hangs off the east edge
            // An Obstacle inside that square at (1,0) makes the same fit fail.
            grid.GetTile(C(1, 0)).Occupant = new Obstacle();
            Assert.False(grid.CanFit(C(0, 0), 2, null));

            Assert.NotNull(grid.FindPath(C(2, 0), C(2, 4), 1, null, MovementProfile.Walking(1)));
            // The one-cell gap at x = 2 lets a size-1 body through but not a size-2 body, even to
            // stop at (2,3) just past the wall.
            Assert.Null(grid.FindPath(C(2, 0), C(2, 3), 2, null, MovementProfile.Walking(1)));

            GridSystem wide = Build(
                "00000",
                "00000",
                "##00#",
                "00000",
                "00000");
            // Row "##00#" opens x = 2 and 3, so a size-2 body anchored at (2,2) covers (2,2) and
            // (3,2), and both are open.
            List<Vector2Int> path = wide.FindPath(C(0, 0), C(0, 3), 2, null, MovementProfile.Walking(1));
            Assert.NotNull(path);
            Assert.Contains(C(2, 2), path); // the body's anchor threads the two-wide gap
            AssertContiguous(path);
        }
    }
}
