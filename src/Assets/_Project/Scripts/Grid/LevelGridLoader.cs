/*
 * Sets up the scene's grid from a level asset and then builds it. With no level, the default grid
 * is built. Painted per-tile data is copied into parallel arrays. Otherwise a terrain prefab is
 * spawned, layered and given colliders, then the grid is either auto-fitted to it or placed by
 * hand before terrain sampling is set. Every path except a missing grid ends in Build.
 */
using Phalanx.Data;
using UnityEngine;

namespace Phalanx.Grid
{
    /// <summary>
    /// Applies a LevelDataSO onto the scene's GridSystem before it builds.
    /// </summary>
    public static class LevelGridLoader
    {
        public static void Load(LevelDataSO level)
        {
            var grid = GridSystem.Instance;
            if (grid == null)
            {
                Debug.LogWarning("[LevelGridLoader] No GridSystem in scene.");
                return;
            }
            if (level == null)
            {
                grid.Build();   // empty level — render the default Inspector grid
                return;
            }

            // Size is set first so the grid expects width × depth tiles; Tiles must hold at least
            // that many entries, or the copy below throws.
            grid.SetSize(level.GridWidth, level.GridDepth);

            if (level.HasSculptedTiles)
            {
                int count = level.GridWidth * level.GridDepth;
                var heights = new int[count];
                var blocked = new bool[count];
                var content = new Phalanx.Units.TileContentSO[count];
                var ground  = new GroundType[count];
                // Splits each tile record into four parallel arrays that share index i; a 4×3
                // level gives 12 entries per array.
                for (int i = 0; i < count; i++)
                {
                    heights[i] = level.Tiles[i].Height;
                    blocked[i] = level.Tiles[i].Blocked;
                    content[i] = level.Tiles[i].Content;
                    ground[i]  = level.Tiles[i].Ground;
                }
                grid.SetSculptedTiles(heights, blocked, content, ground);
            }
            else if (level.Terrain != null)
            {
                // The instance takes the prefab's own name so it doesn't carry Unity's "(Clone)"
                // suffix.
                var terrain = Object.Instantiate(level.Terrain);
                terrain.name = level.Terrain.name;
                terrain.transform.SetPositionAndRotation(
                    level.TerrainPosition, Quaternion.Euler(level.TerrainEuler));
                // Clamping to a tiny positive value stops a zero or negative scale from collapsing
                // or mirroring the terrain.
                terrain.transform.localScale =
                    Vector3.one * Mathf.Max(0.0001f, level.TerrainScale);

                int layer = LayerMask.NameToLayer(level.TerrainLayer);
                LayerMask mask;
                if (layer >= 0)
                {
                    SetLayerRecursive(terrain, layer);
                    // Builds a single-bit mask for this layer; layer 8, for example, gives 256.
                    mask = 1 << layer;
                }
                else
                {
                    Debug.LogWarning($"[LevelGridLoader] Terrain layer '{level.TerrainLayer}' doesn't exist — sampling all layers.");
                    mask = ~0;   // LayerMask.NameToLayer returned -1 (no layer); sample everything
                }

                EnsureColliders(terrain);
                // Hide the source mesh from the hero's silhouette pass.
                foreach (var r in terrain.GetComponentsInChildren<Renderer>())
                    r.renderingLayerMask |= 2;

                // Pushes the new transforms to physics right away, so sampling raycasts hit the
                // moved and rescaled colliders before the next physics step.
                Physics.SyncTransforms();
                // Auto-fit replaces the grid's size and cell size. The manual branch keeps the
                // size set above and only places the grid.
                if (level.AutoFitGrid)
                    AutoFitGrid(grid, terrain, level.TileWorldSize);
                else
                {
                    grid.transform.SetPositionAndRotation(
                        level.GridPosition, Quaternion.Euler(level.GridEuler));
                    grid.transform.localScale =
                        Vector3.one * Mathf.Max(0.0001f, level.GridScale);
                }
                grid.SetTerrainSampling(level.OverlayMode, level.ConformToTerrain, mask);
            }

            grid.Build();
        }

        /// <summary>Sizes the grid to cover the terrain's footprint, with the
        /// origin at its front-left corner — something to snap in grid-by-grid,
        /// repeatable across levels with no numbers to transcribe.</summary>
        static void AutoFitGrid(GridSystem grid, GameObject terrain, float tileWorldSize)
        {
            // Flooring at 0.1 keeps a zero tile size from dividing by zero below.
            float s = Mathf.Max(0.1f, tileWorldSize);
            var b = CombinedBounds(terrain);
            // Tile counts round up to cover the whole footprint, with a minimum of 2: a terrain
            // 9.5 wide with 2-unit tiles gives ceil(4.75) = 5 columns.
            int w = Mathf.Max(2, Mathf.CeilToInt(b.size.x / s));
            int d = Mathf.Max(2, Mathf.CeilToInt(b.size.z / s));

            // Puts the origin half a cell inside the min x/z corner, at the bounds' lowest y. For
            // example, min x 10 with s 2 gives x 11.
            grid.transform.SetPositionAndRotation(
                new Vector3(b.min.x + s * 0.5f, b.min.y, b.min.z + s * 0.5f),
                Quaternion.identity);
            grid.transform.localScale = Vector3.one;
            grid.SetCellSize(s);
            grid.SetSize(w, d);
        }

        static Bounds CombinedBounds(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>();
            // With no renderers, a 1-unit box at the root's position is used so the fit still has
            // a footprint.
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.one);
            // Starts from the first renderer's bounds, because a default Bounds would pull the
            // world origin into the union.
            var b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b;
        }

        static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform) SetLayerRecursive(child.gameObject, layer);
        }

        /// <summary>Gives the imported prefab world-space colliders for
        /// raycasting — its authored colliders, or MeshColliders on every mesh
        /// it lacks them.</summary>
        static void EnsureColliders(GameObject root)
        {
            // Any authored collider anywhere in the hierarchy skips the whole mesh-collider pass.
            if (root.GetComponentInChildren<Collider>() != null) return;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>())
                if (mf.sharedMesh != null && mf.GetComponent<Collider>() == null)
                    mf.gameObject.AddComponent<MeshCollider>();
        }
    }
}
