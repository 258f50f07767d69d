using System.Collections.Generic;
using Phalanx.Core;
using Phalanx.Grid.Events;
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Grid
{
    /// <summary>
    /// The scene's battlefield: builds one <see cref="Tile"/> per cell (flat, sculpted per tile by a
    /// LevelDataSO, or overlaid on an instantiated terrain), converts between grid cells and world
    /// points, and answers the movement queries for a <see cref="MovementProfile"/>.
    /// Cell (x, y) has its centre at (x × cell size, 0, y × cell size) in this object's local space;
    /// a tile's top is its height tier × <see cref="HeightStep"/> above that.
    ///
    /// Movement rules (one step = one orthogonal move of the whole footprint):
    /// <list type="bullet">
    /// <item><b>Entering</b> a cell: Normal ground anyone; Void (no platform) and ground-blocking
    /// content (<see cref="TileContentSO.BlocksGround"/>: deep water, a gap) only a mover that
    /// <see cref="MovementProfile.ClearsObstacles"/> or is <see cref="MovementProfile.Airborne"/>;
    /// Impassable (a blocked, raised cell) only a mover that clears obstacles.</item>
    /// <item><b>Standing</b> on a cell (<see cref="CanStandOn"/>): walkable ground
    /// (<see cref="Tile.IsWalkable"/>) for everyone; Void and ground-blocking cells only for an
    /// Airborne (hovering) mover; Impassable cells for no one. A cell that can be entered but not
    /// stood on is fly-through only (<see cref="ReachCell.Standable"/> false).</item>
    /// <item><b>Units</b>: the mover may pass through cells held by units of its own faction but not
    /// stop there; units of another faction block. Corpses block nothing.</item>
    /// <item><b>Height</b> (ignored when <see cref="MovementProfile.IgnoresHeight"/>): a step may rise
    /// at most <see cref="MovementProfile.MaxClimb"/> tiers (checked under every cell of the
    /// footprint); a drop of any depth is allowed and is recorded as a drop (measured at the anchor,
    /// as ActionSystem scores fall damage), the caller grading it as fall damage.</item>
    /// <item><b>Leap</b>: when the cell ahead cannot be entered only for want of footing (Void or
    /// ground-blocking content, no wall and no blocking unit), the mover may leap straight over it
    /// onto the cell beyond in one step, rising at most <see cref="MovementProfile.MaxJumpGap"/>
    /// tiers. Such a path has two cells between consecutive entries (Unit.WalkPath lobs it).</item>
    /// </list>
    /// Publishes <see cref="GridBuiltEvent"/> when <see cref="Build"/> is done.
    /// </summary>
    public class GridSystem : MonoBehaviour
    {
        public static GridSystem Instance { get; private set; }

        /// <summary>Thickness of a tile column below the grid plane, so a height-0 tile is still a slab.</summary>
        private const float BaseDepth = 0.2f;

        /// <summary>Thickness of an overlay plate laid on a terrain.</summary>
        private const float OverlayThickness = 0.05f;

        /// <summary>Local height the downward terrain-sampling rays start from.</summary>
        private const float SampleHeight = 500f;

        /// <summary>World height of the line of sight above a stand position (eyes / aim point).</summary>
        private const float SightHeight = 0.75f;

        /// <summary>How many points per cell of distance the line of sight tests.</summary>
        private const float SightSamplesPerCell = 4f;

        private static readonly Vector2Int[] Directions =
        {
            new Vector2Int(0, 1), new Vector2Int(1, 0), new Vector2Int(0, -1), new Vector2Int(-1, 0),
        };

        [Header("Grid")]
        [SerializeField, Min(1)] private int _width = 10;
        [SerializeField, Min(1)] private int _depth = 10;
        [SerializeField, Min(0.01f)] private float _cellSize = 1f;
        [Tooltip("World height of one height tier.")]
        [SerializeField, Min(0.01f)] private float _heightStep = 0.5f;

        [Header("Look")]
        [Tooltip("Shared material of the tile cubes; each tile tints it through a property block.")]
        [SerializeField] private Material _tileMaterial;

        [Header("Active-turn decals (the ring under the unit taking its turn)")]
        [SerializeField] private Material _activeDecalPlayer;
        [SerializeField] private Material _activeDecalEnemy;
        [SerializeField] private Material _activeDecalAlly;
        [Tooltip("Rendering layers the selection decals draw on; the tiles are put on them.")]
        [SerializeField] private uint _selectionDecalMask = 1u << 2;

        private int[] _sculptHeights;
        private bool[] _sculptBlocked;
        private TileContentSO[] _sculptContent;
        private GroundType[] _sculptGround;

        private bool _overlay;
        private bool _conform;
        private LayerMask _terrainMask;

        private Tile[] _tiles = new Tile[0];
        private int _builtWidth;
        private int _builtDepth;

        /// <summary>Cells across (x).</summary>
        public int Width => _width;

        /// <summary>Cells deep (the grid's z, a coordinate's y).</summary>
        public int Depth => _depth;

        /// <summary>World height of one height tier.</summary>
        public float HeightStep => _heightStep;

        /// <summary>Decal material under the active unit of the player's side.</summary>
        public Material ActiveDecalPlayer => _activeDecalPlayer;

        /// <summary>Decal material under the active enemy unit.</summary>
        public Material ActiveDecalEnemy => _activeDecalEnemy;

        /// <summary>Decal material under any other active unit.</summary>
        public Material ActiveDecalAlly => _activeDecalAlly;

        /// <summary>Rendering layers the selection decals draw on (the tiles' layers include them).</summary>
        public uint SelectionDecalMask => _selectionDecalMask;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ---------------------------------------------------------------- setup

        /// <summary>Sets the number of cells for the next <see cref="Build"/>.</summary>
        public void SetSize(int width, int depth)
        {
            _width = Mathf.Max(1, width);
            _depth = Mathf.Max(1, depth);
        }

        /// <summary>Sets the cell edge length (local units) for the next <see cref="Build"/>.</summary>
        public void SetCellSize(float size)
        {
            _cellSize = Mathf.Max(0.01f, size);
        }

        /// <summary>
        /// Per-tile data for the next <see cref="Build"/>, indexed x + z × width (LevelDataSO's order).
        /// Used only while <paramref name="heights"/> has width × depth entries; a blocked cell becomes
        /// Impassable. Sculpted tiles take precedence over terrain sampling.
        /// </summary>
        public void SetSculptedTiles(int[] heights, bool[] blocked, TileContentSO[] content, GroundType[] ground)
        {
            _sculptHeights = heights;
            _sculptBlocked = blocked;
            _sculptContent = content;
            _sculptGround = ground;
        }

        /// <summary>
        /// Lays the next <see cref="Build"/> over a terrain. With <paramref name="overlayMode"/> each
        /// tile's height is sampled by a ray cast straight down onto <paramref name="mask"/> (a cell
        /// the ray misses stays a height-0 Normal tile) and the tiles are thin plates on the terrain;
        /// with <paramref name="conformToTerrain"/> as well, plates and stand positions sit exactly on
        /// the sampled surface instead of on the height tier.
        /// </summary>
        public void SetTerrainSampling(bool overlayMode, bool conformToTerrain, LayerMask mask)
        {
            _overlay = overlayMode;
            _conform = conformToTerrain;
            _terrainMask = mask;
        }

        /// <summary>
        /// Replaces the tiles: one cube per cell as a child of this object, sized to the cell, its top
        /// at the tile's height and its BoxCollider pickable by the cursor, then publishes
        /// <see cref="GridBuiltEvent"/>.
        /// </summary>
        public void Build()
        {
            ClearTiles();
            int w = Mathf.Max(1, _width);
            int d = Mathf.Max(1, _depth);
            int count = w * d;
            bool sculpted = _sculptHeights != null && _sculptHeights.Length == count;
            // sample before any new tile collider exists, so the rays only meet the terrain
            float?[] samples = _overlay && !sculpted ? SampleTerrain(w, d) : null;

            var tiles = new Tile[count];
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = x + z * w;
                    int height = sculpted ? _sculptHeights[i] : 0;
                    bool blocked = sculpted && At(_sculptBlocked, i);
                    TileContentSO content = sculpted ? At(_sculptContent, i) : null;
                    GroundType ground = sculpted ? At(_sculptGround, i) : GroundType.None;
                    float top = height * _heightStep;
                    if (samples != null && samples[i].HasValue)
                    {
                        height = Mathf.RoundToInt(samples[i].Value / _heightStep);
                        top = _conform ? samples[i].Value : height * _heightStep;
                    }
                    TileType type = blocked ? TileType.Impassable : TileType.Normal;
                    tiles[i] = CreateTile(new Vector2Int(x, z), height, type, content, ground, top, samples != null);
                }
            }
            _tiles = tiles;
            _builtWidth = w;
            _builtDepth = d;
            EventBus.Publish(new GridBuiltEvent(Width, Depth));
        }

        private void ClearTiles()
        {
            foreach (Tile tile in _tiles)
            {
                if (tile == null)
                {
                    continue;
                }
                tile.gameObject.SetActive(false); // out of ray casts at once; Destroy lands at the frame's end
                Destroy(tile.gameObject);
            }
            _tiles = new Tile[0];
            _builtWidth = 0;
            _builtDepth = 0;
        }

        private Tile CreateTile(Vector2Int coord, int height, TileType type, TileContentSO content, GroundType ground, float top, bool plate)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = $"Tile {coord.x},{coord.y}";
            go.transform.SetParent(transform, false);
            float bottom = plate ? top - OverlayThickness : Mathf.Min(top, 0f) - BaseDepth;
            go.transform.localPosition = new Vector3(coord.x * _cellSize, (top + bottom) * 0.5f, coord.y * _cellSize);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = new Vector3(_cellSize, top - bottom, _cellSize);

            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer != null)
            {
                if (_tileMaterial != null)
                {
                    renderer.sharedMaterial = _tileMaterial;
                }
                renderer.renderingLayerMask |= _selectionDecalMask;
            }

            Tile tile = go.AddComponent<Tile>();
            tile.Init(coord, height, type, content, ground, top, renderer);
            return tile;
        }

        private float?[] SampleTerrain(int w, int d)
        {
            var result = new float?[w * d];
            Physics.SyncTransforms();
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    Vector3 origin = transform.TransformPoint(new Vector3(x * _cellSize, SampleHeight, z * _cellSize));
                    if (Physics.Raycast(new Ray(origin, Vector3.down), out RaycastHit hit, float.PositiveInfinity, _terrainMask))
                    {
                        result[x + z * w] = transform.InverseTransformPoint(hit.point).y;
                    }
                }
            }
            return result;
        }

        private static T At<T>(T[] values, int i) => values != null && i < values.Length ? values[i] : default;

        // ---------------------------------------------------------------- cells and world

        /// <summary>The tile at <paramref name="cell"/>, or null off the grid (or before the first build).</summary>
        public Tile GetTile(Vector2Int cell)
        {
            if (cell.x < 0 || cell.y < 0 || cell.x >= _builtWidth || cell.y >= _builtDepth)
            {
                return null;
            }
            return _tiles[cell.x + cell.y * _builtWidth];
        }

        /// <summary>World point of the centre of <paramref name="cell"/> at height tier <paramref name="height"/>.</summary>
        public Vector3 GridToWorld(Vector2Int cell, int height)
        {
            return transform.TransformPoint(new Vector3(cell.x * _cellSize, height * _heightStep, cell.y * _cellSize));
        }

        /// <summary>The cell whose column contains <paramref name="world"/> (may be off the grid).</summary>
        public Vector2Int WorldToGrid(Vector3 world)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            return new Vector2Int(Mathf.RoundToInt(local.x / _cellSize), Mathf.RoundToInt(local.z / _cellSize));
        }

        /// <summary>Where a unit stands on <paramref name="tile"/>: the centre of its top face.</summary>
        public Vector3 StandPosition(Tile tile)
        {
            if (tile == null)
            {
                return transform.position;
            }
            return transform.TransformPoint(new Vector3(tile.Coord.x * _cellSize, tile.LocalTop, tile.Coord.y * _cellSize));
        }

        /// <summary>The cells of a size × size footprint whose lowest corner is <paramref name="anchor"/> (Unit.Cells' order).</summary>
        public static IEnumerable<Vector2Int> FootprintCells(Vector2Int anchor, int size)
        {
            int n = Mathf.Max(1, size);
            for (int dx = 0; dx < n; dx++)
            {
                for (int dz = 0; dz < n; dz++)
                {
                    yield return new Vector2Int(anchor.x + dx, anchor.y + dz);
                }
            }
        }

        // ---------------------------------------------------------------- movement queries

        /// <summary>
        /// Whether a mover with <paramref name="profile"/> may end its move on <paramref name="cell"/>:
        /// walkable ground for everyone, Void or ground-blocking content for an Airborne mover only,
        /// Impassable never. Units on the cell are not considered (see <see cref="Tile.IsOccupied"/>).
        /// </summary>
        public bool CanStandOn(Vector2Int cell, MovementProfile profile) => CanStandOn(GetTile(cell), profile);

        /// <summary>
        /// Whether a size × size body anchored at <paramref name="anchor"/> fits: every cell on the
        /// grid, walkable ground (<see cref="Tile.IsWalkable"/>) and not occupied by a unit other than
        /// <paramref name="self"/>.
        /// </summary>
        public bool CanFit(Vector2Int anchor, int size, Unit self)
        {
            foreach (Vector2Int cell in FootprintCells(anchor, size))
            {
                Tile tile = GetTile(cell);
                if (tile == null || !tile.IsWalkable)
                {
                    return false;
                }
                if (tile.IsOccupied && !ReferenceEquals(tile.Occupant, self))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The route with the fewest steps from <paramref name="from"/> to <paramref name="to"/> (among
        /// those, the one whose worst drop is smallest), following the class's movement rules; it starts
        /// with <paramref name="from"/>. Null when <paramref name="to"/> is not a cell the mover may stop
        /// on (off the grid, not standable, held by another unit) or cannot be reached. Blinking is not
        /// a walk: a teleporter's move is ActionSystem.TryTeleport's.
        /// </summary>
        public List<Vector2Int> FindPath(Vector2Int from, Vector2Int to, int size, Unit mover, MovementProfile profile)
        {
            if (GetTile(from) == null || GetTile(to) == null)
            {
                return null;
            }
            if (from == to)
            {
                return new List<Vector2Int> { from };
            }
            if (!TryFootprint(to, size, mover, profile, out bool standable) || !standable)
            {
                return null;
            }
            Dictionary<Vector2Int, SearchNode> nodes = Explore(from, size, mover, profile, int.MaxValue, to);
            if (!nodes.ContainsKey(to))
            {
                return null;
            }
            var path = new List<Vector2Int>();
            for (Vector2Int cell = to; cell != from; cell = nodes[cell].Parent)
            {
                path.Add(cell);
            }
            path.Add(from);
            path.Reverse();
            return path;
        }

        /// <summary>
        /// Every anchor reachable from <paramref name="from"/> in at most <paramref name="range"/> steps
        /// (a flood fill by steps, under the class's movement rules), with its step count, the deepest
        /// single drop on the route <see cref="FindPath"/> takes there (what a move there is charged in
        /// fall damage) and whether the mover may stop there (false: a cell it can only pass through —
        /// held by an ally, or a gap or wall it flies over). The start is always included (0 steps).
        /// A teleporter instead reaches every cell within <paramref name="range"/> (Manhattan) that it
        /// may stand on, free and in sight, with no drop.
        /// </summary>
        public Dictionary<Vector2Int, ReachCell> ComputeReachable(Vector2Int from, int range, MovementProfile profile, int size, Unit mover)
        {
            var result = new Dictionary<Vector2Int, ReachCell> { [from] = new ReachCell(0, 0, true) };
            if (GetTile(from) == null || range <= 0)
            {
                return result;
            }
            if (profile.Teleports)
            {
                for (int dx = -range; dx <= range; dx++)
                {
                    for (int dy = -range; dy <= range; dy++)
                    {
                        int steps = Mathf.Abs(dx) + Mathf.Abs(dy);
                        if (steps == 0 || steps > range)
                        {
                            continue;
                        }
                        var cell = new Vector2Int(from.x + dx, from.y + dy);
                        if (TryFootprint(cell, size, mover, profile, out bool standable) && standable
                            && HasLineOfSight(from, cell, 0f))
                        {
                            result[cell] = new ReachCell(steps, 0, true);
                        }
                    }
                }
                return result;
            }
            foreach (KeyValuePair<Vector2Int, SearchNode> kv in Explore(from, size, mover, profile, range, null))
            {
                if (kv.Key != from)
                {
                    result[kv.Key] = new ReachCell(kv.Value.Steps, kv.Value.MaxDrop, kv.Value.Standable);
                }
            }
            return result;
        }

        /// <summary>
        /// Whether a shot from <paramref name="a"/> to <paramref name="b"/> is unobstructed: the straight
        /// line between the two stand positions (raised to eye height) passes over the top of every tile
        /// in between, allowing a tile to rise up to <paramref name="clearanceWorld"/> world units above
        /// the line (0 for a straight shot; a ballistic arc clears walls that high). Void cells have
        /// nothing to block; units do not block. False when either cell is off the grid.
        /// </summary>
        public bool HasLineOfSight(Vector2Int a, Vector2Int b, float clearanceWorld)
        {
            Tile from = GetTile(a);
            Tile to = GetTile(b);
            if (from == null || to == null)
            {
                return false;
            }
            if (a == b)
            {
                return true;
            }
            float fromY = StandPosition(from).y + SightHeight;
            float toY = StandPosition(to).y + SightHeight;
            int dx = b.x - a.x;
            int dy = b.y - a.y;
            int samples = Mathf.CeilToInt(Mathf.Sqrt(dx * dx + dy * dy) * SightSamplesPerCell);
            for (int s = 1; s < samples; s++)
            {
                float t = (float)s / samples;
                var cell = new Vector2Int(Mathf.RoundToInt(a.x + dx * t), Mathf.RoundToInt(a.y + dy * t));
                if (cell == a || cell == b)
                {
                    continue;
                }
                Tile tile = GetTile(cell);
                if (tile == null || tile.Type == TileType.Void)
                {
                    continue;
                }
                float lineY = fromY + (toY - fromY) * t;
                if (StandPosition(tile).y > lineY + clearanceWorld)
                {
                    return false;
                }
            }
            return true;
        }

        // ---------------------------------------------------------------- movement rules

        private enum Passage { Free, PassThrough, Blocked }

        /// <summary>One anchor of a search: fewest steps there, the smallest worst drop among those routes, the previous anchor.</summary>
        private struct SearchNode
        {
            public int Steps;
            public int MaxDrop;
            public bool Standable;
            public Vector2Int Parent;
        }

        private static bool CanStandOn(Tile tile, MovementProfile profile)
        {
            if (tile == null || tile.Type == TileType.Impassable)
            {
                return false;
            }
            return tile.IsWalkable || profile.Airborne;
        }

        private static bool CanEnter(Tile tile, MovementProfile profile)
        {
            if (tile == null)
            {
                return false;
            }
            if (tile.Type == TileType.Impassable)
            {
                return profile.ClearsObstacles;
            }
            if (!tile.IsWalkable)
            {
                return profile.ClearsObstacles || profile.Airborne;
            }
            return true;
        }

        /// <summary>Own cells and empty cells are free; a unit of the mover's faction may be passed; any other unit blocks.</summary>
        private static Passage PassageThrough(Tile tile, Unit mover)
        {
            if (!tile.IsOccupied || ReferenceEquals(tile.Occupant, mover))
            {
                return Passage.Free;
            }
            if (mover != null && tile.Occupant is Unit other && other.Faction == mover.Faction)
            {
                return Passage.PassThrough;
            }
            return Passage.Blocked;
        }

        /// <summary>Whether the footprint at <paramref name="anchor"/> can be entered, and whether the mover could also stop there.</summary>
        private bool TryFootprint(Vector2Int anchor, int size, Unit mover, MovementProfile profile, out bool standable)
        {
            standable = true;
            foreach (Vector2Int cell in FootprintCells(anchor, size))
            {
                Tile tile = GetTile(cell);
                if (!CanEnter(tile, profile))
                {
                    standable = false;
                    return false;
                }
                Passage passage = PassageThrough(tile, mover);
                if (passage == Passage.Blocked)
                {
                    standable = false;
                    return false;
                }
                if (passage == Passage.PassThrough || !CanStandOn(tile, profile))
                {
                    standable = false;
                }
            }
            return true;
        }

        /// <summary>A leap needs the cells jumped over to be a gap: on the grid, no wall, no blocking unit.</summary>
        private bool IsGap(Vector2Int anchor, int size, Unit mover)
        {
            foreach (Vector2Int cell in FootprintCells(anchor, size))
            {
                Tile tile = GetTile(cell);
                if (tile == null || tile.Type == TileType.Impassable || PassageThrough(tile, mover) == Passage.Blocked)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Whether every cell of the footprint at <paramref name="anchor"/> rises at most <paramref name="limit"/> tiers above the cell <paramref name="offset"/> behind it.</summary>
        private bool RiseWithin(Vector2Int anchor, Vector2Int offset, int size, int limit)
        {
            foreach (Vector2Int cell in FootprintCells(anchor, size))
            {
                Tile to = GetTile(cell);
                Tile from = GetTile(cell - offset);
                if (to != null && from != null && to.Height - from.Height > limit)
                {
                    return false;
                }
            }
            return true;
        }

        private int DropBetween(Vector2Int from, Vector2Int to, MovementProfile profile)
        {
            if (profile.IgnoresHeight)
            {
                return 0;
            }
            Tile a = GetTile(from);
            Tile b = GetTile(to);
            return a != null && b != null ? Mathf.Max(0, a.Height - b.Height) : 0;
        }

        /// <summary>
        /// Breadth-first by steps from <paramref name="from"/>, up to <paramref name="maxSteps"/>; within a
        /// step count the route with the smaller worst drop wins. Stops early once
        /// <paramref name="stopAt"/> is settled.
        /// </summary>
        private Dictionary<Vector2Int, SearchNode> Explore(Vector2Int from, int size, Unit mover, MovementProfile profile, int maxSteps, Vector2Int? stopAt)
        {
            var nodes = new Dictionary<Vector2Int, SearchNode>
            {
                [from] = new SearchNode { Steps = 0, MaxDrop = 0, Standable = true, Parent = from },
            };
            var frontier = new List<Vector2Int> { from };
            for (int steps = 1; steps <= maxSteps && frontier.Count > 0; steps++)
            {
                var next = new List<Vector2Int>();
                foreach (Vector2Int current in frontier)
                {
                    int dropSoFar = nodes[current].MaxDrop;
                    foreach (Vector2Int dir in Directions)
                    {
                        if (!TryMove(current, dir, size, mover, profile, out Vector2Int dest, out bool standable))
                        {
                            continue;
                        }
                        int drop = Mathf.Max(dropSoFar, DropBetween(current, dest, profile));
                        if (nodes.TryGetValue(dest, out SearchNode known))
                        {
                            if (known.Steps == steps && drop < known.MaxDrop)
                            {
                                known.MaxDrop = drop;
                                known.Parent = current;
                                nodes[dest] = known;
                            }
                            continue;
                        }
                        nodes[dest] = new SearchNode { Steps = steps, MaxDrop = drop, Standable = standable, Parent = current };
                        next.Add(dest);
                    }
                }
                frontier = next;
                if (stopAt.HasValue && nodes.ContainsKey(stopAt.Value))
                {
                    break;
                }
            }
            return nodes;
        }

        /// <summary>One step from <paramref name="from"/> toward <paramref name="dir"/>: a stride onto the next cell, or a leap over a gap.</summary>
        private bool TryMove(Vector2Int from, Vector2Int dir, int size, Unit mover, MovementProfile profile, out Vector2Int dest, out bool standable)
        {
            Vector2Int ahead = from + dir;
            if (TryFootprint(ahead, size, mover, profile, out standable))
            {
                dest = ahead;
                return profile.IgnoresHeight || RiseWithin(ahead, dir, size, profile.MaxClimb);
            }
            Vector2Int leap = ahead + dir;
            dest = leap;
            if (!IsGap(ahead, size, mover) || !TryFootprint(leap, size, mover, profile, out standable))
            {
                return false;
            }
            return profile.IgnoresHeight || RiseWithin(leap, dir + dir, size, profile.MaxJumpGap);
        }
    }
}
