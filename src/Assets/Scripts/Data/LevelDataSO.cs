using System.Collections.Generic;
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Data
{
    /// <summary>
    /// One combat level. Sculpted terrain (each tile's height + travel type, digging, raised paths,
    /// water) CAN be built IN engine via the Level Editor (Tools ▸ Phalanx ▸ Level Editor) — that tool
    /// writes the per-tile map below. For hand-authored / scanned levels, attach a Terrain prefab and
    /// the flat GridWidth×GridDepth grid is overlaid onto it (OverlayMode). Plus the enemy roster +
    /// objective. CombatSetup builds it on the live battlefield.
    /// </summary>
    [System.Serializable]
    public class LevelObjective
    {
        public ObjectiveKind Kind;
        // KillTarget
        public string UnitName;
        // Survive
        [Min(1)] public int TurnCount = 5;
        // ReachTile
        public Vector2Int[] ReachTiles;
        public string Description;
    }

    [CreateAssetMenu(menuName = "Phalanx/LevelData")]
    public class LevelDataSO : ScriptableObject
    {
        [Header("Identity")]
        public string LevelName;

        [Header("Environment")]
        [Tooltip("Optional per-battle skydome material (Phalanx/Skydome shader) — applied to the combat scene's CombatSkydome when the level loads. Leave null to keep the skydome's authored look.")]
        public Material SkydomeMaterial;

        // ───────────────────── Geometry (overlay mode) ─────────────────────
        [Header("Terrain (finished-level maps; leave Terrain null for a flat test grid)")]
        public GameObject Terrain;
        public Vector3 TerrainPosition;
        public Vector3 TerrainEuler;
        public Vector3 GridPosition;
        public Vector3 GridEuler;

        [Header("Sculpted terrain (cube floor — authored by the Level Editor)")]
        public LevelTile[] Tiles;

        [Header("Units")]
        public UnitSpawn[] Units;

        [Header("Objectives")]
        public LevelObjective[] Objectives;

        [Header("Random encounters")]
        public EncounterTableSO RandomEncounters;

        [Header("Dialogue")]
        public Phalanx.Dialogue.DialogueSetSO Dialogue;

        [Header("Loot")]
        public LootTableSO LootTable;

        /// <summary>True when the editor has sculpted every tile (per-tile path built).</summary>
        public bool HasSculptedTiles => Tiles != null && Tiles.Length == GridWidth * GridDepth;

        /// <summary>
        /// Tiles are stored row by row along z, so the index is x + z * GridWidth; on a 10-wide
        /// grid, (3, 2) is index 23. No bounds check is made, so callers should first confirm
        /// HasSculptedTiles.
        /// </summary>
        public LevelTile GetTile(int x, int z) => Tiles[x + z * GridWidth];
        public void SetTile(int x, int z, LevelTile t) => Tiles[x + z * GridWidth] = t;

        /// <summary>Editor use: ensure the Tiles array matches GridWidth×GridDepth (resizing + copying when dims change).</summary>
        public void EnsureTiles()
        {
            int n = GridWidth * GridDepth;
            // Returning early when the length already matches leaves existing tiles untouched, so
            // this can be called on every editor refresh.
            if (Tiles != null && Tiles.Length == n) return;
            var fresh = new LevelTile[n];
            if (Tiles != null)
            {
                // The old width is inferred from the old length divided by the current depth. For
                // example, 80 tiles at depth 10 gives an old width of 8. That means only a width
                // change is recovered exactly.
                int oldW = Tiles.Length / Mathf.Max(1, GridDepth); // best-effort recover of the old width
                for (int x = 0; x < GridWidth; x++)
                    for (int z = 0; z < GridDepth; z++)
                    {
                        int oldIndex = x + z * oldW;
                        // Columns past the old width, and indexes past the old array, keep their
                        // default tile instead of reading out of range. Growing 8×10 to 12×10
                        // copies columns 0–7 and leaves 8–11 default.
                        if (oldW > 0 && x < oldW && oldIndex < Tiles.Length) fresh[x + z * GridWidth] = Tiles[oldIndex];
                    }
            }
            Tiles = fresh;
        }

        /// <summary>Enumerates the deployment-zone tiles (Content.IsDeploymentZone) for the pre-battle roster. Empty when the level hasn't been sculpted, or has no deployment-zone tiles.</summary>
        public System.Collections.Generic.IEnumerable<Vector2Int> DeploymentTiles()
        {
            // An unsculpted level yields nothing instead of indexing an array that is too short.
            if (!HasSculptedTiles) yield break;
            for (int z = 0; z < GridDepth; z++)
                for (int x = 0; x < GridWidth; x++)
                {
                    var c = Tiles[x + z * GridWidth].Content;
                    // Plain tiles may have no Content, so null is checked before the deployment
                    // flag.
                    if (c != null && c.IsDeploymentZone) yield return new Vector2Int(x, z);
                }
        }

        [Header("Grid")]
        [Min(2)] public int GridWidth = 10;
        /// <summary>
        /// Changing the width or depth changes the expected Tiles length, so EnsureTiles must run
        /// before GetTile, SetTile or DeploymentTiles are used.
        /// </summary>
        [Min(2)] public int GridDepth = 10;
        [Header("Auto-fit (sizes + positions the grid to the terrain bounds)")]
        public bool AutoFitGrid = true;
        [Min(0.1f)] public float TileWorldSize = 1f;
        public string TerrainLayer = "Terrain";

        [Min(0.0001f)] public float TerrainScale = 1f;
        public bool OverlayMode = true;
        public bool ConformToTerrain = true;
        [Min(0.0001f)] public float GridScale = 1f;
    }
}
