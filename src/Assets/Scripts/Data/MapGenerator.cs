using Phalanx.Grid;
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Data
{
    /// <summary>
    /// A FEW stiff, hand-tuned biomes rather than a high-variety generator.
    /// Each biome is a distinct pure function assembled from the shared
    /// LevelTile vocabulary (ground material + travel content + height), so a
    /// battle's terrain IS its chosen ground type — visual and mechanical at
    /// once. Seeded (deterministic) so the same seed rebuilds identically.
    /// </summary>
    public static class MapGenerator
    {
        public enum Biome { Grassland, CoastRoad, Hollow, Ford, Urban }

        /// <param name="level">Level whose grid to sculpt (tiles resized to match).</param>
        /// <param name="biome">Which stiff function to run.</param>
        /// <param name="seed">Deterministic randomness seed.</param>
        /// <param name="water">Deep-water content (null = no water variant tile).</param>
        /// <param name="hazard">Hazard content (null = no hazard variant tile).</param>
        /// <param name="deploy">Deployment-zone content stamped along the first rows (null = no band).</param>
        public static void Generate(LevelDataSO level, Biome biome, int seed, TileContentSO water = null, TileContentSO hazard = null, TileContentSO deploy = null)
        {
            if (level == null) return;
            int w = Mathf.Max(2, level.GridWidth), d = Mathf.Max(2, level.GridDepth);
            // The array must be sized before the loop, because SetTile writes straight into Tiles.
            level.EnsureTiles();
            // All randomness comes from this one generator, drawn in a fixed order: the two noise
            // offsets, then per-tile draws with x outer and z inner. Reordering the loops or
            // adding a draw changes what a given seed builds.
            var rng = new System.Random(seed);

            // Value noise for natural gentle variation (height only, never impassable).
            float ox = (float)rng.NextDouble() * 100f, oz = (float)rng.NextDouble() * 100f;
            // Perlin output lies roughly between 0 and 1, so after scaling and rounding, heights
            // run from 0 to amp. With amp 2 that is 0, 1 or 2.
            int Roll(int x, int z, float scale, int amp) => Mathf.RoundToInt(Mathf.PerlinNoise(ox + x * scale, oz + z * scale) * amp);

            for (int x = 0; x < w; x++)
                for (int z = 0; z < d; z++)
                {
                    // Every tile starts as flat, open grass with no content, so each biome only
                    // sets what differs.
                    var t = new LevelTile { Height = 0, Blocked = false, Content = null, Ground = GroundType.Grass };

                    switch (biome)
                    {
                        case Biome.Grassland:
                            // Rolling meadow: even ground, gentle swells. QA: no hills, no holes — always walkable, never a gap.
                            t.Ground = GroundType.Grass;
                            t.Height = Roll(x, z, 0.28f, 2);
                            break;

                        case Biome.CoastRoad:
                            // Grassland-family sideways: water hugs the BOTTOM edge, sand its step, a central dirt road across the middle. (No tunnels/ruins.)
                            t.Ground = GroundType.Grass;
                            t.Height = Roll(x, z, 0.3f, 1);
                            // Rows are counted from the far edge, z = d - 1. With d = 10, z 8–9
                            // are water and z 7 is sand, away from the deployment band at z 0–1.
                            int fromBottom = (d - 1) - z;
                            if (fromBottom <= 1) { t.Ground = GroundType.Water; t.Height = 0; if (water != null) t.Content = water; }
                            else if (fromBottom == 2) { t.Ground = GroundType.Sand; t.Height = 0; }
                            // This runs after the shore, so the road overrides water or sand where
                            // they overlap. With d = 10 it covers z 4–6.
                            if (Mathf.Abs(z - d / 2) <= 1) { t.Ground = GroundType.Dirt; t.Height = 0; }
                            break;

                        case Biome.Hollow:
                            // A sunken bowl of bog: high edges, a low residue-pooled floor,
                            // scattered blight and a few broken stones for cover.
                            t.Ground = GroundType.Bog;
                            // These give each tile's offset from the grid centre, scaled to about
                            // -1..1 on each axis.
                            float nx = (x - w / 2f) / (w / 2f), nz = (z - d / 2f) / (d / 2f);
                            // Edge midpoints and corners reach a squared distance of 1 or more, so
                            // rim clamps to 0 there.
                            float rim = Mathf.Clamp01(1f - (nx * nx + nz * nz)); // 1 at centre, 0 at corners
                            // Height runs from 0 at the centre up to 2 where rim is 0.
                            t.Height = Mathf.RoundToInt((1f - rim) * 2f);        // rim high, floor low
                            if (rim > 0.72f)
                            {
                                t.Ground = GroundType.Residue;
                                if (water != null && rng.NextDouble() < 0.6) t.Content = water;
                            }
                            else if (rim > 0.5f && rng.NextDouble() < 0.3) t.Ground = GroundType.Blight;
                            // Cover stones appear only in the outer part of the bowl and stand one
                            // step above the ground there.
                            if (rim < 0.5f && rng.NextDouble() < 0.06) { t.Blocked = true; t.Height += 1; }
                            break;

                        case Biome.Ford:
                            // A shallow crossing: a central current of water, a stone
                            // bridge dead-centre through it, scattered flagstone (the odd
                            // stone blocked) elsewhere.
                            t.Ground = GroundType.Grass;
                            t.Height = Roll(x, z, 0.3f, 1);
                            // The current is three columns wide around the centre; with w = 10
                            // that is x 4–6. The bridge is three rows of it, z 4–6.
                            bool inCurrent = Mathf.Abs(x - w / 2) <= 1;
                            bool onBridge = inCurrent && Mathf.Abs(z - d / 2) <= 1;
                            if (inCurrent && !onBridge) { t.Ground = GroundType.Water; t.Height = 0; if (water != null) t.Content = water; }
                            else if (onBridge) { t.Ground = GroundType.Stone; t.Height = 0; }
                            else if (rng.NextDouble() < 0.16)
                            {
                                t.Ground = GroundType.Flagstone;
                                if (rng.NextDouble() < 0.15) { t.Blocked = true; t.Height += 1; }
                            }
                            break;

                        case Biome.Urban:
                            // A plundered quarter: cobbled streets on a 3×3 block grid,
                            // fallen masonry (tall blocked tiles) filling alternate blocks,
                            // the odd hazard tile.
                            t.Ground = GroundType.Cobble;
                            // Only blocks whose block index is even on both axes are filled, and
                            // their first row and column stay open. With 3-wide blocks, x 1–2 and
                            // 7–8 fill, while x 0, 3–6 and 9 stay streets.
                            bool blockFilled = ((x / 3) % 2 == 0 && (z / 3) % 2 == 0 && (x % 3 != 0 && z % 3 != 0));
                            if (blockFilled) { t.Blocked = true; t.Height = 2; t.Ground = GroundType.Stone; }
                            else if (hazard != null && rng.NextDouble() < 0.05) t.Content = hazard;
                            break;
                    }

                    level.SetTile(x, z, t);
                }

            // This runs last so it sees the finished biome tiles and can skip water, blocked tiles
            // and tiles that already have content.
            PaintDeploymentBand(level, deploy);
        }

        /// <summary>
        /// Stamp the deployment band — rows 0..rows-1 — onto passable,
        /// content-free, non-water tiles (keeps each biome's own variant tiles
        /// intact). No-op when no deployment content is given or the level
        /// isn't sculpted.
        /// </summary>
        public static void PaintDeploymentBand(LevelDataSO level, TileContentSO deploy, int rows = 2)
        {
            if (level == null || deploy == null || !level.HasSculptedTiles) return;
            int w = level.GridWidth, d = level.GridDepth;
            // This keeps the band between one row and the full depth, so GetTile never reads past
            // the last row.
            rows = Mathf.Clamp(rows, 1, d);
            for (int i = 0; i < rows; i++)
            {
                for (int x = 0; x < w; x++)
                {
                    var t = level.GetTile(x, i);
                    // Tiles that are blocked, water or already hold content keep their biome
                    // variant rather than being overwritten.
                    if (t.Blocked || t.Content != null || t.Ground == GroundType.Water) continue;
                    t.Content = deploy;
                    level.SetTile(x, i, t);
                }
            }
        }
    }
}
