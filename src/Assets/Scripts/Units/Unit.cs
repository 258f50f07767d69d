using System.Collections;
using System.Collections.Generic;
using Phalanx.Core;
using UnityEngine;
using Phalanx.Combat;
using Phalanx.Grid;

namespace Phalanx.Units
{
    /// <summary>
    /// Grid unit. Identity and placement live here; resources, position and
    /// progression live on the composed CharacterState. Visual reactions are
    /// driven by EventBus events.
    /// </summary>
    public class Unit : MonoBehaviour, IUnit
    {
        private Renderer _renderer;
        private MaterialPropertyBlock _mpb;
        private static readonly int ColorId = Shader.PropertyToID("_BaseColor");
        private Color _factionColor;

        // procedural animation, fed by gameplay events: walk cycle on the move,
        // jump on a leap, turn clips on a facing change
        private UnitAnimator _anim;
        private Coroutine _moveCoroutine;
        private Coroutine _flashCoroutine;
        private Renderer[] _flashRenderers;
        private const float FlashIntensity = 3f;
        private const float FlashDuration = 0.12f;

        private static readonly Color[] FactionColors =
        {
            new Color(0.2f, 0.5f, 1f), // player
            new Color(1f, 0.2f, 0.2f), // enemy
            new Color(0.7f, 0.7f, 0.7f) // ally
        };
        private bool _useFactionColor; // true when no model was referenced — fall back to sphere+tint

        /// <summary>The ground decal under this unit, shown while it is the unit taking its turn.</summary>
        private GameObject _activeRing;

        /// <summary>
        /// The direct child of this unit that holds the rendered model — null for the
        /// sphere fallback and when the renderer sits on the root itself.
        /// </summary>
        private Transform _modelRoot;
        private float _baseModelY; // the model child's bind-pose altitude
        private float _bobPhase;   // randomized per unit, so a hover squad doesn't bob in lockstep
        private bool _airborne;    // current movement mode is airborne → held aloft

        /// <summary>Mode.Vertical == Aerial on a non-airborne mode — set per refresh.</summary>
        private bool _canFly;

        /// <summary>A flier currently gliding along a path with its wings spread.</summary>
        private bool _flyAloft;

        /// <summary>The current flight lift, eased each frame instead of snapping.</summary>
        private float _flyLift;

        /// <summary>An in-flight drop to the ground — kept off the airborne bob in LateUpdate.</summary>
        private Coroutine _fallCoroutine;

        /// <summary>The model a blink shrinks, and its full scale: a move, shove or placement that
        /// cuts the blink short sets it back.</summary>
        private Transform _blinkModel;
        private Vector3 _blinkScale;

        private const float HoverLift = 0.5f;

        private const float HoverBobAmp = 0.1f;
        private const float HoverBobSpeed = 2.5f; // rad/s — ~0.4 Hz

        private const float TakeoffTime = 0.35f; // liftoff eases over this
        private const float HoverFallDuration = 0.4f;

        public string UnitName { get; private set; }
        public Faction Faction { get; private set; }

        /// <summary>Portrait shown for this unit in the UI.</summary>
        public Sprite Portrait { get; internal set; }

        /// <summary>
        /// Composed state container — position, resources and the rest of the
        /// character's state. Built by Initialize.
        /// </summary>
        public CharacterState State { get; private set; }

        /// <summary>
        /// Optional sound ids for this unit's attack hits and guards.
        /// </summary>
        public string AttackSfxId { get; set; }

        public string GuardSfxId { get; set; }

        public Vector2Int GridCoord => State.Position.Coord;
        public int Speed => State.Resources.Speed;
        public bool IsAlive => State.Resources.IsAlive;
        public bool InPlay => State.Resources.InPlay;
        public bool IsDown => State.Resources.IsDown;
        public bool IsMoving => _moveCoroutine != null;
        public bool IsAirborne => _airborne;

        /// <summary>
        /// Cells this unit occupies — derived from FootprintSize, not stored.
        /// A 1x1 unit yields its single anchor cell.
        /// </summary>
        public int FootprintSize => State.Position.FootprintSize;

        public IEnumerable<Vector2Int> Cells => State.Position.OccupiedCells();

        /// <summary>
        /// Manhattan distance from the nearest cell of this unit's footprint to
        /// <paramref name="coord"/> — so range checks are against the whole body,
        /// not just the anchor corner.
        /// </summary>
        public int DistanceTo(Vector2Int coord)
        {
            // With no occupied cells the loop never runs and int.MaxValue comes back, which every
            // range check treats as out of reach.
            int best = int.MaxValue;
            foreach (Vector2Int c in Cells)
                best = Mathf.Min(best, Mathf.Abs(c.x - coord.x) + Mathf.Abs(c.y - coord.y));
            return best;
        }

        /// <summary>
        /// Minimum Manhattan distance across both units' full footprints — adjacency
        /// between multi-cell units counts if any cells touch.
        /// </summary>
        public int DistanceTo(Unit other)
        {
            // Example: a 2x2 unit anchored at (0,0) and a 1x1 unit at (2,1) give a distance of 1,
            // taken from cell (1,1), even though the anchors are 3 apart.
            int best = int.MaxValue;
            foreach (Vector2Int a in Cells)
            foreach (Vector2Int b in other.Cells)
                best = Mathf.Min(best, Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y));
            return best;
        }

        /// <summary>
        /// The UnitAnimator on this unit, looked up once and cached.
        /// </summary>
        private UnitAnimator Anim => _anim != null ? _anim : (_anim = GetComponent<UnitAnimator>());

        private void Awake()
        {
            _renderer = GetComponentInChildren<Renderer>();
            if (_renderer == null)
            {
                // No model: a grey sphere + faction tint stands in for the unit.
                var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sphere.transform.SetParent(transform, false);
                sphere.transform.localScale = Vector3.one * 0.8f;
                _renderer = sphere.GetComponent<Renderer>();
                _useFactionColor = true;
            }
            _mpb = new MaterialPropertyBlock();
            // Taken after the sphere fallback is created, so the flash also covers the sphere.
            // Inactive children are included too.
            _flashRenderers = GetComponentsInChildren<Renderer>(true);
            // Walks up from the found renderer to the root's direct child, which is the transform
            // the bob and blink move. A renderer on the root itself leaves _modelRoot null, and
            // then LateUpdate does nothing.
            if (_renderer != null && _renderer.transform != transform)
            {
                Transform model = _renderer.transform;
                while (model.parent != null && model.parent != transform)
                    model = model.parent;
                if (model.parent == transform)
                {
                    _modelRoot = model;
                    _baseModelY = model.localPosition.y;
                }
            }
            // Example: with HoverBobSpeed 2.5 rad/s, one bob lasts 2π/2.5 ≈ 2.5 s. The random
            // phase shifts each unit within that cycle.
            _bobPhase = Random.value * Mathf.PI * 2f;
            if (!TryGetComponent(out WeaponMount _))
                gameObject.AddComponent<WeaponMount>();
        }

        /// <summary>
        /// The bob lifts the model child altitude-relative — LateUpdate runs after
        /// UnitAnimator.Update, so the animated pose settles first and the bob rides
        /// on top instead of being overwritten.
        /// </summary>
        private void LateUpdate()
        {
            if (_modelRoot == null) return;
            // Airborne units are written every frame at a fixed lift with no easing. A fall
            // started by DropFromHover clears _airborne first, so this branch stops before the
            // fall coroutine writes.
            if (_airborne)
            {
                Vector3 lp = _modelRoot.localPosition;
                lp.y = _baseModelY + HoverLift + Mathf.Sin((Time.time + _bobPhase) * HoverBobSpeed) * HoverBobAmp;
                _modelRoot.localPosition = lp;
                return;
            }
            // a spread-winged flier bobs through its glide; otherwise it eases level
            bool glide = _flyAloft && IsAlive && !IsDown;
            float flyTarget = glide ? HoverLift : 0f;
            // A grounded non-flier returns here, so the model's local height is left to the
            // animation and never touched.
            if (_flyLift <= 0f && flyTarget <= 0f) return; // never lifted, nothing to write
            // Lift moves at HoverLift / TakeoffTime ≈ 1.43 units/s, so going from 0 to 0.5 or back
            // takes about 0.35 s.
            _flyLift = Mathf.MoveTowards(_flyLift, flyTarget, HoverLift / TakeoffTime * Time.deltaTime);
            Vector3 fp = _modelRoot.localPosition;
            fp.y = _baseModelY + _flyLift + (glide ? Mathf.Sin((Time.time + _bobPhase) * HoverBobSpeed) * HoverBobAmp : 0f);
            _modelRoot.localPosition = fp;
        }

        /// <summary>
        /// Reads the current movement mode and syncs the airborne and flight flags.
        /// </summary>
        public void RefreshHover()
        {
            var ctx = new MovementContext();
            State.Query(ctx);
            // A null mode counts as neither airborne nor flying, so the unit stands on the ground.
            _airborne = ctx.Mode != null && ctx.Mode.Airborne;
            _canFly = ctx.Mode != null && !ctx.Mode.Airborne && ctx.Mode.Vertical == VerticalMode.Aerial;
            if (!_airborne && _modelRoot != null)
            {
                Vector3 lp = _modelRoot.localPosition;
                lp.y = _baseModelY;
                _modelRoot.localPosition = lp;
            }
        }

        /// <summary>
        /// Drops an airborne unit to its standing elevation instead of leaving the
        /// model floating.
        /// </summary>
        private void DropFromHover()
        {
            if (!_airborne || _modelRoot == null) return;
            _airborne = false;
            if (_fallCoroutine != null) StopCoroutine(_fallCoroutine);
            _fallCoroutine = StartCoroutine(FallToGround());
        }

        private IEnumerator FallToGround()
        {
            float startY = _modelRoot.localPosition.y;
            float t = 0f;
            // If the unit goes airborne again mid-fall, the loop exits and the final snap below is
            // skipped, so the lift-off keeps control of the height.
            while (t < HoverFallDuration && !_airborne) // a fresh lift-off wins
            {
                t += Time.deltaTime;
                float s = Mathf.Clamp01(t / HoverFallDuration);
                Vector3 lp = _modelRoot.localPosition;
                // Example: at half the duration s is 0.5, so the model has covered only 25% of the
                // drop.
                lp.y = Mathf.Lerp(startY, _baseModelY, s * s); // ease-in: gravity, not a straight descent
                _modelRoot.localPosition = lp;
                yield return null;
            }
            if (!_airborne)
            {
                Vector3 lp = _modelRoot.localPosition;
                lp.y = _baseModelY;
                _modelRoot.localPosition = lp;
            }
            _fallCoroutine = null;
        }

        private void OnEnable()
        {
            EventBus.Subscribe<UnitDamagedEvent>(OnUnitDamaged);
            EventBus.Subscribe<UnitDiedEvent>(OnUnitDied);
            EventBus.Subscribe<UnitDownedEvent>(OnUnitDowned);
            EventBus.Subscribe<UnitRecoveredEvent>(OnUnitRecovered);
            EventBus.Subscribe<TurnStartedEvent>(OnTurnStarted);
            EventBus.Subscribe<TurnEndedEvent>(OnTurnEnded);
        }

        private void OnDisable()
        {
            EventBus.Unsubscribe<UnitDamagedEvent>(OnUnitDamaged);
            EventBus.Unsubscribe<UnitDiedEvent>(OnUnitDied);
            EventBus.Unsubscribe<UnitDownedEvent>(OnUnitDowned);
            EventBus.Unsubscribe<UnitRecoveredEvent>(OnUnitRecovered);
            EventBus.Unsubscribe<TurnStartedEvent>(OnTurnStarted);
            EventBus.Unsubscribe<TurnEndedEvent>(OnTurnEnded);
        }

        /// <param name="modelScale">
        /// Uniform scale applied to the unit's transform — defaults to 1; the grid
        /// cell itself stays 1:1 regardless.
        /// </param>
        public void Initialize(string unitName, Faction faction, Vector2Int startCoord,
                               int speed = 10, int hp = 100, int stamina = 100,
                               StatBlock stats = default, int footprintSize = 1,
                               float modelScale = 1f)
        {
            UnitName = unitName;
            Faction = faction;
            name = unitName;

            State = new CharacterState();
            // Faction must be assigned before CreateActiveRing, whose decal material depends on
            // it.
            State.Resources.Initialize(hp, stamina, speed, stats, 1);
            State.Position.SetFootprint(footprintSize);
            // Clamped to 0.01 so a zero or negative scale cannot collapse or flip the unit.
            // CreateActiveRing below divides by this scale, so it must be set first.
            transform.localScale = Vector3.one * Mathf.Max(0.01f, modelScale);

            ApplyFactionColor(faction);
            CreateActiveRing();
            gameObject.AddComponent<UnitStatusBadges>().Bind(this);
            // The unit is placed last, once State, footprint and ring exist, and it snaps there
            // without animating.
            PlaceOnGrid(startCoord, instant: true);
        }

        /// <summary>
        /// Sets this unit's placement directly (no validity re-check).
        /// Callers that need to respect terrain must check tile/occupant validity first.
        /// </summary>
        public void PlaceOnGrid(Vector2Int coord, bool instant = false)
        {
            var grid = GridSystem.Instance;
            if (grid == null) return;

            // ReleaseCells uses GridCoord, so State must exist; this method only works after
            // Initialize has built it.
            ReleaseCells(grid, GridCoord);
            State.Position.SetCoord(coord);
            // Claim runs after the release, so cells shared by the old and new footprints end up
            // owned by this unit again.
            ClaimCells(grid, coord);

            // The claim and coord change above still stand when the tile is missing; only the
            // visual move and the placed event are skipped.
            if (grid.GetTile(coord) == null) return;
            Vector3 target = CenterWorld(grid, coord);
            // a void cell has no platform under it — keep the current height
            if (grid.GetTile(coord).Type == TileType.Void)
                target.y = transform.position.y;

            if (instant)
                transform.position = target;
            else
            {
                if (_moveCoroutine != null) StopCoroutine(_moveCoroutine);
                // A blink cut short mid-shrink would leave the model tiny, so its saved full scale
                // is put back before the new move starts.
                if (_blinkModel != null) _blinkModel.localScale = _blinkScale;
                _moveCoroutine = StartCoroutine(AnimateMove(transform.position, target));
            }

            EventBus.Publish(new UnitPlacedEvent(this, coord));
        }

        private void ClaimCells(GridSystem grid, Vector2Int anchor)
        {
            foreach (Vector2Int cell in State.Position.OccupiedCells(anchor))
            {
                // Release runs before SetCoord because it walks the footprint at the old anchor.
                // It clears only tiles this unit still holds, so a cell another unit has since
                // claimed keeps its occupant.
                Tile t = grid.GetTile(cell);
                if (t != null) t.Occupant = this;
            }
        }

        private void ReleaseCells(GridSystem grid, Vector2Int anchor)
        {
            foreach (Vector2Int cell in State.Position.OccupiedCells(anchor))
            {
                Tile t = grid.GetTile(cell);
                if (t != null && t.Occupant == this) t.Occupant = null;
            }
        }

        /// <summary>
        /// World-space center of this unit's footprint anchored at
        /// <paramref name="anchor"/> — the mean of the min/max corner cells'
        /// world positions — at the anchor tile's stand height.
        /// 1x1 degenerates to the unit's own cell center.
        /// </summary>
        private Vector3 CenterWorld(GridSystem grid, Vector2Int anchor)
        {
            int n = FootprintSize;
            // Example: a 2x2 footprint anchored at (3,5) averages the world points of (3,5) and
            // (4,6), which lands on the shared corner between the four cells.
            Vector3 a = grid.GridToWorld(anchor, 0);
            Vector3 b = grid.GridToWorld(new Vector2Int(anchor.x + n - 1, anchor.y + n - 1), 0);
            Vector3 center = (a + b) * 0.5f;
            Tile t = grid.GetTile(anchor);
            // Height comes from the anchor tile only, so other cells of a larger footprint do not
            // change the standing height.
            center.y = t != null ? grid.StandPosition(t).y : center.y;
            return center;
        }

        private void OnUnitDamaged(UnitDamagedEvent evt)
        {
            if (evt.Target != this) return;
            if (_flashCoroutine != null) StopCoroutine(_flashCoroutine);
            _flashCoroutine = StartCoroutine(FlashHit());
        }

        private void OnUnitDied(UnitDiedEvent evt)
        {
            if (evt.Unit != this) return;
            DropFromHover();
            if (_flashCoroutine != null)
            {
                StopCoroutine(_flashCoroutine);
                _flashCoroutine = null;
            }
            // Runs after the flash is stopped; otherwise a pending flash could write its bright
            // tint back afterwards.
            RestoreColors(); // reset the hit-flash tint before the body is left on the field
            _activeRing?.SetActive(false);
            // vacate the tiles so range/adjacency queries stop counting a unit who
            // left play, but leave the body in place — the corpse lies where it fell
            var grid = GridSystem.Instance;
            if (grid != null)
            {
                foreach (Vector2Int cell in State.Position.OccupiedCells())
                {
                    Tile t = grid.GetTile(cell);
                    // Only cells still owned by this unit become a corpse; a cell someone else
                    // already holds is left alone.
                    if (t == null || t.Occupant != this) continue;
                    t.Occupant = null;
                    t.Corpse = this;
                }
            }
        }

        private void OnUnitDowned(UnitDownedEvent evt)
        {
            if (evt.Unit != this) return;
            DropFromHover();
        }

        private void OnUnitRecovered(UnitRecoveredEvent evt)
        {
            if (evt.Unit != this) return;
            RefreshHover();
        }

        /// <summary>
        /// Animated walk along <paramref name="path"/>. The grid claim and the
        /// placement event happen up front; only the animation is deferred.
        /// Leaps over more than one cell and steep drops take a slower arced step
        /// followed by a short pause.
        /// </summary>
        public void WalkPath(List<Vector2Int> path)
        {
            // A path of fewer than two cells is a no-op: there is no claim, no event and no
            // animation.
            if (path == null || path.Count < 2) return;
            var grid = GridSystem.Instance;
            Vector2Int dest = path[path.Count - 1];

            // As in PlaceOnGrid, the grid claim and event happen now, at the destination, before
            // any animation.
            ReleaseCells(grid, GridCoord);
            State.Position.SetCoord(dest);
            ClaimCells(grid, dest);
            EventBus.Publish(new UnitPlacedEvent(this, dest));

            // one world point per tile of the route; void cells have no platform, so
            // their height is interpolated between the nearest solid cells around them
            var cells = new List<Vector2Int>();
            foreach (Vector2Int c in path)
                if (grid.GetTile(c) != null) cells.Add(c);
            var worldPath = new List<Vector3>(cells.Count);
            foreach (Vector2Int c in cells)
                worldPath.Add(CenterWorld(grid, c));
            for (int i = 0; i < cells.Count; i++)
                if (grid.GetTile(cells[i]).Type == TileType.Void)
                {
                    int lo = i - 1;
                    while (lo >= 0 && grid.GetTile(cells[lo]).Type == TileType.Void) lo--;
                    int hi = i + 1;
                    while (hi < cells.Count && grid.GetTile(cells[hi]).Type == TileType.Void) hi++;
                    // Example: a solid cell at y 1, one void cell, then a solid cell at y 2 give
                    // the void point y 1.5. A void run with no solid cell before it uses the next
                    // solid height, and failing that the current height.
                    float fromY = lo >= 0 ? worldPath[lo].y
                        : hi < cells.Count ? worldPath[hi].y : transform.position.y;
                    float toY = hi < cells.Count ? worldPath[hi].y : fromY;
                    float s = hi > lo ? (float)(i - lo) / (hi - lo) : 0f;
                    Vector3 wp = worldPath[i];
                    wp.y = Mathf.Lerp(fromY, toY, s);
                    worldPath[i] = wp;
                }

            // per-edge cadence: a leap (more than one cell) lobs up over the gap; a
            // steep drop gets a downward cushion arc; both are slower than a plain
            // step and pause briefly on landing
            var ctx = new MovementContext();
            State.Query(ctx);
            // Example: MoveSpeed 4 gives a 0.25 s step and a 0.7 s glide. A missing mode or a
            // speed of 0.01 or less falls back to 0.25 s.
            float stepTime = ctx.Mode != null && ctx.Mode.MoveSpeed > 0.01f
                ? 1f / ctx.Mode.MoveSpeed : 0.25f;
            float glideTime = stepTime * 2.8f;
            const float glideArc = 1f;
            const float glidePause = 0.14f;
            // Each list starts with a 0 placeholder so index i lines up with worldPath[i], the
            // step that ends there.
            var stepDur = new List<float>(cells.Count) { 0f };
            var arcHeight = new List<float>(cells.Count) { 0f };
            var pauseAfter = new List<float>(cells.Count) { 0f };
            for (int i = 1; i < worldPath.Count; i++)
            {
                int dist = Mathf.Abs(cells[i].x - cells[i - 1].x) + Mathf.Abs(cells[i].y - cells[i - 1].y);
                float drop = worldPath[i - 1].y - worldPath[i].y;
                bool glides = dist > 1 || drop > 0.75f;
                stepDur.Add(glides ? glideTime : stepTime);
                // A leap arcs up by 1. A drop gets a negative arc of 0.4 × drop, capped at 0.6.
                // Example: a drop of 1 gives -0.4, and a drop of 2 gives -0.6.
                arcHeight.Add(glides ? (dist > 1 ? glideArc : -Mathf.Min(0.6f, drop * 0.4f)) : 0f);
                pauseAfter.Add(glides ? glidePause : 0f);
            }

            Anim?.SetState(UnitAnimationState.Moving);
            // _canFly comes from the last RefreshHover call, so it reflects the mode as of that
            // refresh.
            if (_canFly)
            {
                Anim?.SetFlying(true);
                _flyAloft = true;
            }
            if (_moveCoroutine != null) StopCoroutine(_moveCoroutine);
            if (_blinkModel != null) _blinkModel.localScale = _blinkScale;
            _moveCoroutine = StartCoroutine(AnimatePath(worldPath, stepDur, arcHeight, pauseAfter));
        }

        /// <summary>
        /// Instant-snap turn toward a world-space point.
        /// </summary>
        public void FaceToward(Vector3 worldPos)
        {
            Vector3 dir = worldPos - transform.position;
            dir.y = 0f;
            // A target at or almost at the unit's own position gives no usable direction, so the
            // facing is left as it was.
            if (dir.sqrMagnitude <= 0.001f) return;
            transform.rotation = Quaternion.LookRotation(dir);
            State.Position.SetFacing(WorldToFacing(dir));
        }

        /// <summary>
        /// Snaps the unit to the given cardinal facing.
        /// </summary>
        public void SetFacing(Facing facing)
        {
            State.Position.SetFacing(facing);
            transform.rotation = Quaternion.LookRotation(FacingToWorld(facing));
        }

        /// <summary>
        /// Sets the facing and plays a turn clip when it changed, unless the unit is moving.
        /// </summary>
        public void TurnTo(Facing facing)
        {
            Facing old = State.Position.Facing;
            SetFacing(facing);
            // The facing is still updated while moving; only the turn clip is skipped, so the walk
            // cycle is not replaced.
            if (Anim == null || Anim.Current == UnitAnimationState.Moving) return;
            // Adding 4 keeps the modulo non-negative. Example: facing 0 with an old facing of 1
            // gives (0 - 1 + 4) % 4 = 3, which is a left turn. A difference of 2 plays the
            // right-turn clip.
            int diff = ((int)facing - (int)old + 4) % 4;
            if (diff == 3) Anim.SetState(UnitAnimationState.LeftTurn);
            else if (diff != 0) Anim.SetState(UnitAnimationState.RightTurn);
        }

        private static Facing WorldToFacing(Vector3 dir)
        {
            // A diagonal with equal parts resolves to East or West.
            if (Mathf.Abs(dir.x) >= Mathf.Abs(dir.z))
                return dir.x > 0f ? Facing.East : Facing.West;
            return dir.z > 0f ? Facing.North : Facing.South;
        }

        private static Vector3 FacingToWorld(Facing f) => f switch
        {
            Facing.North => Vector3.forward,
            Facing.South => Vector3.back,
            Facing.East => Vector3.right,
            _ => Vector3.left, // West
        };

        private IEnumerator AnimatePath(List<Vector3> worldPath, List<float> stepDur, List<float> arcHeight, List<float> pauseAfter)
        {
            for (int i = 1; i < worldPath.Count; i++)
            {
                // Each step starts from the current position rather than the previous path point,
                // so an interrupted start still leads smoothly into the route.
                Vector3 from = transform.position;
                Vector3 to = worldPath[i];
                FaceToward(to);
                float dur = stepDur[i];
                float arc = arcHeight[i];
                bool jump = Mathf.Abs(arc) > 0.001f;
                bool drop = arc < 0f;
                if (jump && !_airborne && !_canFly) Anim?.PlayJump(); // hovering/flying units don't jump
                else if (!_airborne && !_canFly && Anim != null && Anim.Current != UnitAnimationState.Moving) Anim.SetState(UnitAnimationState.Moving);
                float t = 0f;
                while (t < dur)
                {
                    t += Time.deltaTime;
                    float linear = Mathf.Clamp01(t / dur);
                    // Arced steps move at an even pace so the sine arc peaks mid-gap. Plain steps
                    // ease in and out.
                    float s = jump ? linear : Mathf.SmoothStep(0f, 1f, linear);
                    Vector3 pos = Vector3.Lerp(from, to, s);
                    // The sine term is zero at both ends, and the quadratic height finishes
                    // exactly at to.y, so the snap below causes no visible jump.
                    if (drop)
                        // the floor falls away as the body crosses; only the cushion
                        // arc is offset, so the settle snaps to tile height at the
                        // final frame instead of sagging too far down
                        pos.y = Mathf.Lerp(from.y, to.y, linear * linear)
                              + -arc * Mathf.Sin(linear * Mathf.PI);
                    else if (jump)
                        pos.y += arc * Mathf.Sin(linear * Mathf.PI);
                    transform.position = pos;
                    yield return null;
                }
                transform.position = to; // snap to cell center on arrival
                if (pauseAfter[i] > 0f)
                    yield return new WaitForSeconds(pauseAfter[i]);
            }
            if (_canFly)
            {
                Anim?.SetFlying(false);
                _flyAloft = false;
            }
            // a unit that is charging an action returns to its cast stance
            bool charging = ActionSystem.Instance != null && ActionSystem.Instance.IsCharging(this);
            Anim?.SetState(charging ? UnitAnimationState.ChargingIdle : UnitAnimationState.Idle);
            _moveCoroutine = null;
        }

        private IEnumerator AnimateMove(Vector3 from, Vector3 to)
        {
            const float duration = 0.25f;
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                transform.position = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t / duration));
                yield return null;
            }
            transform.position = to;
            _moveCoroutine = null;
        }

        /// <summary>
        /// Blink: shrinks to almost nothing, jumps to the destination, then grows
        /// back out there. The grid claim moves immediately — only the visual is
        /// deferred, so the unit is targetable the whole time.
        /// </summary>
        public void Blink(Vector2Int coord)
        {
            var grid = GridSystem.Instance;
            if (grid == null) return;
            ReleaseCells(grid, GridCoord);
            State.Position.SetCoord(coord);
            ClaimCells(grid, coord);
            EventBus.Publish(new UnitPlacedEvent(this, coord));
            if (grid.GetTile(coord) == null) return;

            if (_moveCoroutine != null) StopCoroutine(_moveCoroutine);
            if (_blinkModel != null) _blinkModel.localScale = _blinkScale;
            _moveCoroutine = StartCoroutine(BlinkTo(CenterWorld(grid, coord)));
        }

        /// <summary>
        /// Shove: a quick slide to the destination cell — a repositioning move, not
        /// a damage event, so no flash. Grid claim first and instantly, like Blink;
        /// only the slide is deferred.
        /// </summary>
        public void Shove(Vector2Int coord)
        {
            var grid = GridSystem.Instance;
            if (grid == null) return;
            ReleaseCells(grid, GridCoord);
            State.Position.SetCoord(coord);
            ClaimCells(grid, coord);
            EventBus.Publish(new UnitPlacedEvent(this, coord));
            if (grid.GetTile(coord) == null) return;

            if (_moveCoroutine != null) StopCoroutine(_moveCoroutine);
            if (_blinkModel != null) _blinkModel.localScale = _blinkScale;
            _moveCoroutine = StartCoroutine(AnimateShove(CenterWorld(grid, coord)));
        }

        private IEnumerator AnimateShove(Vector3 to)
        {
            // Ease-out: at p = 0.5 the unit has already covered 75% of the distance.
            const float duration = 0.18f; // snappier than AnimateMove's 0.25s walk — this is a hit, not a step
            Vector3 from = transform.position;
            float t = 0f;
            // t is advanced after the yield, so the first frame draws the starting position.
            while (t < duration)
            {
                float p = t / duration;
                transform.position = Vector3.Lerp(from, to, 1f - (1f - p) * (1f - p)); // ease-out
                yield return null;
                t += Time.deltaTime;
            }
            transform.position = to;
            _moveCoroutine = null;
        }

        // reuses _moveCoroutine so the blink counts as movement like any other
        private IEnumerator BlinkTo(Vector3 targetPos)
        {
            // The model and its full scale are stored on fields so a move, shove or placement that
            // interrupts the blink can restore the scale.
            Transform model = _blinkModel = _modelRoot != null ? _modelRoot : transform;
            Vector3 baseScale = _blinkScale = model.localScale;

            const float shrinkTime = 0.12f;
            float t = 0f;
            while (t < shrinkTime)
            {
                // The model shrinks to 4% of full size, and the whole blink takes about 0.26 s.
                model.localScale = Vector3.Lerp(baseScale, baseScale * 0.04f, t / shrinkTime);
                yield return null;
                t += Time.deltaTime;
            }
            model.localScale = baseScale * 0.04f;
            // The position jumps only at the smallest scale, so the move is hidden.
            transform.position = targetPos;

            const float growTime = 0.14f;
            t = 0f;
            while (t < growTime)
            {
                model.localScale = Vector3.Lerp(baseScale * 0.04f, baseScale, t / growTime);
                yield return null;
                t += Time.deltaTime;
            }
            model.localScale = baseScale;
            _blinkModel = null;
            _moveCoroutine = null;
        }

        private IEnumerator FlashHit()
        {
            Color bright = new Color(FlashIntensity, FlashIntensity, FlashIntensity, 1f);
            // The intensity is above 1, so the tint brightens past the base colour instead of
            // darkening it.
            foreach (Renderer r in _flashRenderers) SetRendererColor(r, bright);
            yield return new WaitForSeconds(FlashDuration);
            RestoreColors();
            _flashCoroutine = null;
        }

        private void RestoreColors()
        {
            // The sphere fallback returns to its faction tint. Model renderers have their property
            // block cleared, which drops any per-renderer overrides.
            if (_useFactionColor)
                SetColor(_factionColor);
            else if (_flashRenderers != null)
                foreach (Renderer r in _flashRenderers) ClearRendererColor(r);
            // A unit still under the pointer gets its hover tint back after a flash ends.
            if (_hovered) ApplyHoverTint();
        }

        // pointer hover wash: written into the per-renderer _BaseColor (same route
        // as the damage flash above). RestoreColors re-applies this tint after a
        // flash for a unit still under the pointer.
        private bool _hovered;
        private const float HoverIntensity = 1.4f;

        public void SetHovered(bool on)
        {
            _hovered = on;
            if (on) ApplyHoverTint();
            else RestoreColors();
        }

        private void ApplyHoverTint()
        {
            if (_flashRenderers == null) return;
            Color bright = new Color(HoverIntensity, HoverIntensity, HoverIntensity, 1f);
            foreach (Renderer r in _flashRenderers) SetRendererColor(r, bright);
        }

        private void SetRendererColor(Renderer r, Color color)
        {
            if (r == null) return;
            // The existing block is read first so other per-renderer properties are kept while
            // only _BaseColor changes.
            r.GetPropertyBlock(_mpb);
            _mpb.SetColor(ColorId, color);
            r.SetPropertyBlock(_mpb);
        }

        private void ClearRendererColor(Renderer r)
        {
            if (r == null) return;
            _mpb.Clear();
            r.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// The unit's ground decal — a URP DecalProjector sized to the body and
        /// shown while this unit takes its turn.
        /// </summary>
        private void CreateActiveRing()
        {
            _activeRing = new GameObject(name + " ActiveDecal");
            _activeRing.transform.SetParent(transform, false);
            // projects straight down onto the ground
            _activeRing.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The decal is a child of the scaled unit, so its size is divided by the unit's scale.
            // Example: a 1x1 unit at scale 2 gets a local size of 0.7, which is 1.4 in the world.
            float scale = Mathf.Max(0.0001f, transform.localScale.x);
            float footprint = 1.4f * FootprintSize / scale; // ~1.4 per cell
            var decal = _activeRing.AddComponent<UnityEngine.Rendering.Universal.DecalProjector>();
            decal.size = new Vector3(footprint, footprint, 6f / scale);
            var grid = GridSystem.Instance;
            if (grid != null)
            {
                // material per faction: player, enemy, everyone else as ally
                decal.material = Faction switch
                {
                    Faction.Player => grid.ActiveDecalPlayer,
                    Faction.Enemy => grid.ActiveDecalEnemy,
                    _ => grid.ActiveDecalAlly,
                };
                // draws only on the grid's selection rendering layer
                decal.renderingLayerMask = grid.SelectionDecalMask;
            }
            // The decal starts hidden and is shown only by the turn-started event.
            _activeRing.SetActive(false);
        }

        private void OnTurnStarted(TurnStartedEvent evt)
        {
            if (evt.Unit != this) return;
            _activeRing?.SetActive(true);
        }

        private void OnTurnEnded(TurnEndedEvent evt)
        {
            if (evt.Unit != this) return;
            _activeRing?.SetActive(false);
        }

        private void ApplyFactionColor(Faction faction)
        {
            // The faction is used directly as an index into FactionColors, in the order player,
            // enemy, ally.
            _factionColor = FactionColors[(int)faction];
            if (_useFactionColor) SetColor(_factionColor);
        }

        private void SetColor(Color color)
        {
            _mpb.SetColor(ColorId, color);
            _renderer.SetPropertyBlock(_mpb);
        }
    }
}
