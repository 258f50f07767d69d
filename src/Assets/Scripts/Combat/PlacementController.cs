/*
 * Runs a pre-combat placement screen. Start asks the grid loader to load the pending level, and
 * the GridBuiltEvent handler then gathers the party and the deployment tiles, auto-places the
 * members, paints highlights, builds the bottom UI bar and frames the camera. Tile-selection
 * events move the selected member within the zone, swapping with any occupant, and the buttons
 * select a member, rotate its facing or confirm. Per-member dictionaries hold coordinate, facing
 * and spawned model, and RefreshModels, Redraw and BuildUI re-read them after every change.
 * Confirm hands the placements to PendingDeployment and asks SceneLoader to load combat.
 */
using System.Collections.Generic;
using System.Linq;
using Phalanx.Core;
using Phalanx.Cameras;
using Phalanx.Data;
using Phalanx.Grid;
using Phalanx.Grid.Events;
using Phalanx.Party;
using Phalanx.Units;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.Combat
{
    /// <summary>
    /// Prep phase — the selected party is auto-placed around the deployment
    /// zone (green, PrecombatZone tiles); tap a member then a zone tile to move
    /// them, Rotate to set facing. Confirm loads Combat with the placement
    /// pushed to PendingDeployment. Same low-poly models, no behaviours.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class PlacementController : MonoBehaviour
    {
        private UIDocument _doc;
        private List<PartyMember> _members = new List<PartyMember>();
        private LevelDataSO _level;
        private readonly List<Vector2Int> _zone = new List<Vector2Int>();
        /// <summary>
        /// Each member's chosen coordinate; Confirm publishes exactly these entries.
        /// </summary>
        private readonly Dictionary<PartyMember, Vector2Int> _placed = new Dictionary<PartyMember, Vector2Int>();
        private readonly Dictionary<PartyMember, Facing> _facing = new Dictionary<PartyMember, Facing>();
        private readonly Dictionary<PartyMember, GameObject> _models = new Dictionary<PartyMember, GameObject>();
        /// <summary>
        /// Grid centre by integer division, e.g. width 9 and depth 6 give (4,3); used as the facing
        /// target and as the fallback tile.
        /// </summary>
        private Vector2Int _center;
        /// <summary>
        /// Inactive parent under which prefab clones are created, so they start inactive while
        /// their gameplay components are stripped.
        /// </summary>
        private GameObject _holder;
        private PartyMember _selected;

        private void Awake() { _doc = GetComponent<UIDocument>(); }

        private void Start()
        {
            // Passes null when no SceneLoader exists.
            Grid.LevelGridLoader.Load(SceneLoader.Instance != null ? SceneLoader.Instance.PendingLevel : null);
        }

        private void OnEnable()
        {
            // Paired with the unsubscribes in OnDisable so the handlers do not outlive this
            // component.
            EventBus.Subscribe<GridBuiltEvent>(OnGridBuilt);
            EventBus.Subscribe<TileSelectedEvent>(OnTileSelected);
        }

        private void OnDisable()
        {
            EventBus.Unsubscribe<GridBuiltEvent>(OnGridBuilt);
            EventBus.Unsubscribe<TileSelectedEvent>(OnTileSelected);
        }

        private void OnGridBuilt(GridBuiltEvent e)
        {
            _center = new Vector2Int(e.Width / 2, e.Depth / 2);
            _level = SceneLoader.Instance != null ? SceneLoader.Instance.PendingLevel : null;
            // ToList takes a separate list, so later changes to PartyState's collection do not
            // reach this screen.
            _members = PartyState.Instance != null ? PartyState.Instance.Members.ToList() : new List<PartyMember>();
            _zone.Clear();
            if (_level != null) _zone.AddRange(_level.DeploymentTiles());
            if (_zone.Count == 0) Debug.LogWarning("[Placement] No deployment zone on the level — paint PrecombatZone tiles.");
            // Order matters: AutoPlace fills _placed and _selected before Redraw and BuildUI read
            // them.
            AutoPlace();
            Redraw();
            BuildUI();
            FrameZone();
        }

        private void FrameZone()
        {
            if (CameraRig.Instance == null || GridSystem.Instance == null) return;
            // Middle entry in list order, e.g. 5 zone tiles gives index 2, which need not be the
            // geometric middle of the zone.
            Vector2Int c = _zone.Count > 0 ? _zone[_zone.Count / 2] : _center;
            Tile t = GridSystem.Instance.GetTile(c);
            // Falls back to the world position of the grid centre at height 0 when that tile is
            // missing.
            Vector3 focus = t != null ? GridSystem.Instance.StandPosition(t) : GridSystem.Instance.GridToWorld(_center, 0);
            CameraRig.Instance.FocusOn(focus);
        }

        private void AutoPlace()
        {
            _placed.Clear(); _facing.Clear();
            int i = 0;
            foreach (var m in _members)
            {
                // Members beyond the zone size stack on the first zone tile, or on the centre if
                // there is no zone; e.g. 4 members and 3 tiles put the fourth on _zone[0].
                Vector2Int c = i < _zone.Count ? _zone[i] : (_zone.Count > 0 ? _zone[0] : _center);
                _placed[m] = c;
                _facing[m] = FaceToward(c, _center);
                i++;
            }
            // Null for an empty party, which makes tile clicks and Rotate do nothing.
            _selected = _members.FirstOrDefault();
            RefreshModels();
        }

        private void OnTileSelected(TileSelectedEvent e)
        {
            if (_selected == null || e.Tile == null) return;
            Vector2Int c = e.Tile.Coord;
            if (!_zone.Contains(c)) return;                                   // only inside the green zone
            // When no other member stands on c, the default pair's Key is null.
            PartyMember occupant = _placed.FirstOrDefault(kv => kv.Value == c && kv.Key != _selected).Key;
            // The occupant takes the selected member's former tile, so the two trade places.
            if (occupant != null && _placed.TryGetValue(_selected, out Vector2Int from)) _placed[occupant] = from; // swap
            _placed[_selected] = c;
            // Moving resets facing toward the centre, discarding any earlier rotation.
            _facing[_selected] = FaceToward(c, _center);
            RefreshModels();
            Redraw();
            BuildUI();
        }

        private void Redraw()
        {
            // The zone is painted first and placed tiles are painted over it, so a vacated tile
            // reverts to the zone colour and the selected member's tile shows Attack.
            foreach (var c in _zone) SetHl(c, TileHighlight.Movement);
            foreach (var kv in _placed) SetHl(kv.Value, kv.Key == _selected ? TileHighlight.Attack : TileHighlight.Selected);
        }

        private static void SetHl(Vector2Int c, TileHighlight h)
        {
            Tile t = GridSystem.Instance != null ? GridSystem.Instance.GetTile(c) : null;
            if (t != null) t.SetHighlight(h);
        }

        // ---- models --------------------------------------------------------

        private void RefreshModels()
        {
            if (GridSystem.Instance == null) return;
            foreach (var m in _members)
            {
                if (!_placed.TryGetValue(m, out Vector2Int c)) continue;
                // Spawns lazily, and respawns if the cached object was destroyed.
                if (!_models.TryGetValue(m, out GameObject go) || go == null) _models[m] = go = SpawnModel(m);
                Tile t = GridSystem.Instance.GetTile(c);
                if (t != null) go.transform.position = GridSystem.Instance.StandPosition(t);
                // A member with no facing entry uses the enum's default value.
                go.transform.rotation = Quaternion.LookRotation(FacingToWorld(_facing.GetValueOrDefault(m)));
            }
        }

        /// <summary>Visual-only clone: no Unit/animator/behaviour/weapon
        /// components. Falls back to a coloured sphere.</summary>
        private GameObject SpawnModel(PartyMember m)
        {
            GameObject prefab = m != null && m.Template != null ? m.Template.Prefab : null;
            GameObject go;
            if (prefab != null)
            {
                // Because the parent is inactive, the clone's components are not awakened before
                // they are removed below.
                if (_holder == null) { _holder = new GameObject("_PlacementHolder"); _holder.SetActive(false); }
                go = Instantiate(prefab, _holder.transform);
                foreach (var u in go.GetComponentsInChildren<Unit>(true)) DestroyImmediate(u);
                foreach (var a in go.GetComponentsInChildren<UnitAnimator>(true)) DestroyImmediate(a);
                foreach (var b in go.GetComponentsInChildren<UnitBehavior>(true)) DestroyImmediate(b);
                foreach (var w in go.GetComponentsInChildren<WeaponMount>(true)) DestroyImmediate(w);
                // Detaches from the holder, keeping the local transform values as world values,
                // then activates the stripped clone.
                go.transform.SetParent(null, false);
                go.SetActive(true);
            }
            else
            {
                go = new GameObject();
                var cap = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                cap.transform.SetParent(go.transform, false);
                // Raised half a unit so the unit sphere rests on the stand position.
                cap.transform.localPosition = new Vector3(0f, 0.5f, 0f);
                var r = cap.GetComponent<Renderer>();
                if (r != null) r.material.color = new Color(0.3f, 0.55f, 0.95f);
            }
            go.name = "Placement_" + (m != null ? m.Name : "?");
            return go;
        }

        private static Vector3 FacingToWorld(Facing f)
        {
            // The default branch covers West and any other value.
            switch (f) { case Facing.North: return Vector3.forward; case Facing.South: return Vector3.back; case Facing.East: return Vector3.right; default: return Vector3.left; }
        }

        // ---- UI ------------------------------------------------------------

        private void Confirm()
        {
            // Every placed member is published, with South as the facing when no entry exists.
            PendingDeployment.Set(_placed.Select(kv => new PendingDeployment.Placement
            {
                Member = kv.Key, Coord = kv.Value,
                Facing = _facing.TryGetValue(kv.Key, out Facing f) ? f : Facing.South,
            }).ToList());
            if (_level != null && SceneLoader.Instance != null) SceneLoader.Instance.LoadCombat(_level);
            else Debug.LogError("[Placement] No level / SceneLoader to load Combat.");
        }

        private void RotateSelected()
        {
            if (_selected == null) return;
            // Steps to the next of four facings by integer value, wrapping 3 back to 0.
            _facing[_selected] = (Facing)(((int)_facing.GetValueOrDefault(_selected) + 1) % 4);
            RefreshModels();
            BuildUI();
        }

        private void BuildUI()
        {
            VisualElement root = _doc.rootVisualElement;
            // The whole bar is rebuilt from scratch after each change, so old buttons and closures
            // are dropped.
            root.Clear();
            UITheme.Apply(root);
            root.style.flexGrow = 1;
            var bar = new VisualElement();
            bar.style.position = Position.Absolute; bar.style.left = 0; bar.style.right = 0; bar.style.bottom = 0;
            bar.style.paddingTop = 12; bar.style.paddingBottom = 12; bar.style.paddingLeft = 18; bar.style.paddingRight = 18;
            UI.PanelBg.Feather(bar);

            var title = new Label(_members.Count == 0 ? "No party to deploy — Confirm to start." : "Deploy your party — click a member, then a green tile. Rotate to set facing.");
            title.AddToClassList("label-bold");
            bar.Add(title);

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row; row.style.flexWrap = Wrap.Wrap;
            row.style.alignItems = Align.Center; row.style.marginTop = 8;
            foreach (var m in _members)
            {
                string sub = _placed.TryGetValue(m, out Vector2Int c) ? $"{c.x},{c.y}" : "—";
                // Each foreach iteration has its own m, so each button selects its own member
                // before repainting and rebuilding.
                var b = new Button(() => { _selected = m; Redraw(); BuildUI(); }) { text = $"{m.Name}  ({sub}) {FacingArrow(_facing.GetValueOrDefault(m))}" };
                if (m == _selected)
                {
                    b.style.backgroundColor = new Color(0.16f, 0.2f, 0.27f, 0.95f);
                    b.style.borderBottomWidth = 2; b.style.borderBottomColor = new Color(0.64f, 0.49f, 0.29f);
                }
                b.style.marginRight = 6;
                row.Add(b);
            }
            bar.Add(row);

            var actions = new VisualElement();
            actions.style.flexDirection = FlexDirection.Row; actions.style.marginTop = 10;
            // Rotate is offered only when there are members, while Confirm is always shown so an
            // empty party can still proceed.
            if (_members.Count > 0) actions.Add(new Button(RotateSelected) { text = "Rotate" });
            var go = new Button(Confirm) { text = "Confirm  →  To Battle" };
            go.style.marginLeft = 12;
            actions.Add(go);
            bar.Add(actions);

            root.Add(bar);
        }

        private static Facing FaceToward(Vector2Int from, Vector2Int to)
        {
            int dx = to.x - from.x, dy = to.y - from.y;
            // Ties go horizontal, e.g. from (2,5) toward (4,3): dx=2, dy=-2, equal magnitudes, so
            // East; a member on the centre itself also gets East.
            if (Mathf.Abs(dx) >= Mathf.Abs(dy)) return dx < 0 ? Facing.West : Facing.East;
            return dy < 0 ? Facing.South : Facing.North;
        }

        private static string FacingArrow(Facing f)
        {
            // The default branch covers West and any other value.
            switch (f) { case Facing.North: return "↑"; case Facing.East: return "→"; case Facing.South: return "↓"; default: return "←"; }
        }
    }
}
