/*
 * Rolls a random enemy roster from a weighted encounter table and picks spawn tiles for it away
 * from the allied deployment zone. Roll draws an enemy count between the table's bounds, then
 * makes one weighted pick per slot. PlacementTiles ranks free walkable tiles by distance from the
 * deployment centre and shuffles the farthest part. Both take an optional System.Random, so a
 * seeded one repeats results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Phalanx.Data;
using Phalanx.Grid;
using UnityEngine;

namespace Phalanx.Combat
{
    public static class EncounterRoller
    {
        public static List<UnitTemplateSO> Roll(EncounterTableSO table, System.Random rng = null)
        {
            var selected = new List<UnitTemplateSO>();
            if (table?.Roster == null) return selected;

            var entries = table.Roster
                .Where(e => e.Enemy != null && e.Weight > 0)
                .ToList();
            if (entries.Count == 0) return selected;

            rng ??= new System.Random();
            int totalWeight = entries.Sum(e => e.Weight);
            // The bounds are ordered first, and the exclusive upper bound is raised by one, so min
            // 2 and max 4 give Next(2, 5), which yields 2 to 4.
            int count = rng.Next(
                Mathf.Min(table.MinEnemies, table.MaxEnemies),
                Mathf.Max(table.MinEnemies, table.MaxEnemies) + 1);

            for (int index = 0; index < count; index++)
            {
                // Walks the running weight total: with weights 3 and 1, a roll of 0–2 picks the
                // first entry and 3 picks the second. Since roll is below totalWeight, every slot
                // gets an enemy.
                int roll = rng.Next(totalWeight);
                int cumulative = 0;
                foreach (var entry in entries)
                {
                    cumulative += entry.Weight;
                    if (roll < cumulative)
                    {
                        selected.Add(entry.Enemy);
                        break;
                    }
                }
            }
            return selected;
        }

        /// <summary>
        /// Chooses free walkable enemy tiles outside the allied deployment zone, picked at
        /// random from the tiles farthest from the deployment zone's centre.
        /// </summary>
        public static List<Vector2Int> PlacementTiles(LevelDataSO level, GridSystem grid, int count, System.Random rng = null)
        {
            var result = new List<Vector2Int>();
            if (level == null || grid == null || count <= 0) return result;
            rng ??= new System.Random();

            var occupiedByPlayers = new HashSet<Vector2Int>(level.DeploymentTiles());
            // With no deployment tiles, distances are measured from the grid origin.
            Vector2 playerAnchor = occupiedByPlayers.Count > 0
                ? new Vector2(
                    (float)occupiedByPlayers.Average(c => c.x),
                    (float)occupiedByPlayers.Average(c => c.y))
                : new Vector2(0f, 0f);

            var walkable = new List<Vector2Int>();
            for (int y = 0; y < level.GridDepth; y++)
                for (int x = 0; x < level.GridWidth; x++)
                {
                    var pos = new Vector2Int(x, y);
                    if (occupiedByPlayers.Contains(pos)) continue;
                    var tile = grid.GetTile(pos);
                    if (tile != null && tile.IsWalkable && !tile.IsOccupied)
                        walkable.Add(pos);
                }

            if (walkable.Count == 0) return result;

            // Comparing b to a sorts in descending order, so the farthest tiles come first.
            walkable.Sort((a, b) =>
                Vector2.Distance(new Vector2(b.x, b.y), playerAnchor)
                    .CompareTo(Vector2.Distance(new Vector2(a.x, a.y), playerAnchor)));

            // The pool is a third of the walkable tiles, but at least count: 30 tiles and count 4
            // give 10. If count exceeds the tiles, Take returns them all and fewer than count come
            // back.
            int pool = Mathf.Clamp(walkable.Count / 3, count, walkable.Count);
            var shuffledPool = walkable.Take(pool).OrderBy(_ => rng.Next()).ToList();

            for (int i = 0; i < count && i < shuffledPool.Count; i++)
                result.Add(shuffledPool[i]);

            return result;
        }
    }
}
