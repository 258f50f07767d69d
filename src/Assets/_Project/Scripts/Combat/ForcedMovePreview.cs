/*
 * Shows a looping preview of where a forced-move ability would push each target while a combat
 * preview is on screen. On the shown event it asks the action system for each target's forced
 * path. It records a start and end pose for every target that moves, and a marker point for every
 * predicted collision. Build then turns these specs into translucent clones and red spheres under
 * one hidden holder object. Update advances a shared clock that slides each ghost to its end
 * point, holds it there, hides it for a gap and repeats, while the spheres pulse. Hide, confirm,
 * announce and disable all call Clear, which destroys the holder and empties every list.
 */
using System.Collections.Generic;
using System.Linq;
using Phalanx.Core;
using Phalanx.Grid;
using Phalanx.Units;
using Phalanx.UI;
using UnityEngine;

namespace Phalanx.Combat
{
    public class ForcedMovePreview : MonoBehaviour
    {
        [SerializeField] Color _ghostTint = new Color(0.55f, 0.82f, 1f, 0.5f);
        /// <summary>
        /// Together with _downHold and _gap this sets the loop length: with the defaults one cycle
        /// is 0.5 + 0.75 + 0.4 = 1.65 seconds.
        /// </summary>
        [SerializeField] float _travelTime = 0.5f;
        [SerializeField] float _downHold = 0.75f;
        [SerializeField] float _gap = 0.4f;
        /// <summary>
        /// Vertical lift added to the end point and the impact positions, so impact markers float
        /// above the ground instead of sitting at stand height.
        /// </summary>
        [SerializeField] float _height = 0.45f;
        [SerializeField] Color _impactTint = new Color(1f, 0.22f, 0.12f);
        [SerializeField] float _impactScale = 0.6f;

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        static readonly int IsDownId = Animator.StringToHash("IsDown");

        /// <summary>
        /// Pose data gathered in OnShown before any object exists; Build turns each spec into a
        /// Ghost.
        /// </summary>
        struct GhostSpec
        {
            public Unit Unit;
            public Vector3 A, B;
            public Quaternion Face;
        }
        readonly List<GhostSpec> _ghostSpecs = new List<GhostSpec>();

        /// <summary>
        /// A live clone plus the start point, end point and facing that PlaceGhosts reapplies every
        /// frame. HasDown is cached so SetBool is only called on animators that declare the
        /// parameter.
        /// </summary>
        class Ghost
        {
            public Transform Root;
            public Animator Anim;
            public bool HasDown;
            public Vector3 A, B;
            public Quaternion Face;
        }
        readonly List<Ghost> _ghosts = new List<Ghost>();

        /// <summary>
        /// _impactPts holds the positions computed in OnShown, and _impacts holds the spheres Build
        /// makes from them, in the same order.
        /// </summary>
        readonly List<Vector3> _impactPts = new List<Vector3>();
        readonly List<Transform> _impacts = new List<Transform>();

        GameObject _holder;
        Material _ghostMat;
        /// <summary>
        /// Seconds since Build; it is reset there and sets the loop phase shared by all ghosts.
        /// </summary>
        float _clock;

        void OnEnable()
        {
            EventBus.Subscribe<CombatPreviewShownEvent>(OnShown);
            EventBus.Subscribe<CombatPreviewHiddenEvent>(OnHidden);
            EventBus.Subscribe<AbilityAnnouncingEvent>(OnFired);
            EventBus.Subscribe<PlayerConfirmAttackEvent>(OnConfirmed);
        }

        void OnDisable()
        {
            EventBus.Unsubscribe<CombatPreviewShownEvent>(OnShown);
            EventBus.Unsubscribe<CombatPreviewHiddenEvent>(OnHidden);
            EventBus.Unsubscribe<AbilityAnnouncingEvent>(OnFired);
            EventBus.Unsubscribe<PlayerConfirmAttackEvent>(OnConfirmed);
            Clear();
        }

        void OnDestroy()
        {
            if (_ghostMat != null) Destroy(_ghostMat);
        }

        void OnConfirmed(PlayerConfirmAttackEvent _) { Clear(); }
        void OnFired(AbilityAnnouncingEvent _) { Clear(); }
        void OnHidden(CombatPreviewHiddenEvent _) { Clear(); }

        void OnShown(CombatPreviewShownEvent e)
        {
            // Clearing first makes a new preview replace the previous one instead of stacking
            // ghosts on top of it.
            Clear();
            var sys = ActionSystem.Instance;
            var grid = GridSystem.Instance;
            if (sys == null || grid == null || e.Ability == null || e.Attacker == null) return;

            // Only the first ForcedMoveEffect at the attacker's current mastery tier is previewed,
            // and an ability without one shows nothing.
            int tier = AbilityMastery.TierFor(e.Attacker, e.Ability);
            var forced = e.Ability.EffectsAt(tier).OfType<ForcedMoveEffect>().FirstOrDefault();
            if (forced == null) return;

            // The aim point is only passed for area abilities, and a zero aim point is treated as
            // no aim at all.
            Vector2Int? aim = (e.Ability.IsAreaEffect && e.AimPoint != Vector3.zero)
                ? grid.WorldToGrid(e.AimPoint)
                : (Vector2Int?)null;

            // When the event carries no target list, the single defender is used; null entries are
            // skipped.
            var targets = (e.Targets != null && e.Targets.Length > 0) ? e.Targets : new[] { e.Defender };
            foreach (var target in targets)
            {
                if (target == null) continue;
                var path = sys.PreviewForcedPath(e.Attacker, target, forced,
                    aim, out bool slammed, out Unit blocker, out Vector2Int impactCoord);
                if (path == null || path.Count == 0) continue;

                var from = grid.GetTile(path[0]);
                var end = grid.GetTile(path[path.Count - 1]);
                if (from == null || end == null) continue;

                // Keeping the unit's offset from its tile's stand position makes the ghost land at
                // the same relative spot on the end tile. For example, a unit standing 0.1 to the
                // right of its tile centre ends 0.1 to the right of the end tile's centre.
                Vector3 offset = target.transform.position - grid.StandPosition(from);
                Vector3 b = grid.StandPosition(end) + offset;
                Vector3 endPoint = b + Vector3.up * _height;

                // A one-tile path means the target does not move, so it gets no ghost, but it can
                // still get a collision marker below.
                if (path.Count >= 2)
                {
                    // The facing is the horizontal push direction. When start and end coincide
                    // horizontally the direction is near zero, so the unit's current rotation is
                    // kept instead.
                    Vector3 dir = grid.StandPosition(end) - grid.StandPosition(from);
                    dir.y = 0f;
                    _ghostSpecs.Add(new GhostSpec
                    {
                        Unit = target,
                        A = target.transform.position,
                        B = b,
                        Face = dir.sqrMagnitude > 0.0001f
                            ? Quaternion.LookRotation(dir)
                            : target.transform.rotation
                    });
                }

                // A marker appears only when the push is stopped and the collision deals damage.
                // The contact point is the blocker's position if there is one, else the impact
                // tile, else the end point. The marker goes halfway between the end point and that
                // contact point: an end point of (0, 0.45, 0) and a blocker at (1, 0, 0) give a
                // contact of (1, 0.45, 0) and a marker at (0.5, 0.45, 0).
                if (slammed && forced.CollisionDamage > 0)
                {
                    Vector3 impact = blocker != null
                        ? blocker.transform.position + Vector3.up * _height
                        : (grid.GetTile(impactCoord) is Tile impactTile
                            ? grid.StandPosition(impactTile) + Vector3.up * _height
                            : endPoint);
                    _impactPts.Add(Vector3.Lerp(endPoint, impact, 0.5f));
                }
            }

            // Build runs only when there is something to show, so no empty holder is created.
            if (_ghostSpecs.Count > 0 || _impactPts.Count > 0) Build();
        }

        void Build()
        {
            // The HideAndDontSave holder keeps the preview objects out of the hierarchy and out of
            // saved scenes. Destroying it in Clear removes every ghost and sphere at once.
            _holder = new GameObject("~ForcedMovePreview") { hideFlags = HideFlags.HideAndDontSave };

            // GHOSTS
            foreach (var spec in _ghostSpecs)
            {
                var ghostGo = MakeGhost(spec.Unit);
                if (ghostGo == null) continue;
                var anim = ghostGo.GetComponentInChildren<Animator>();
                // Root motion is turned off so the animator cannot move the clone away from the
                // positions PlaceGhosts sets.
                if (anim != null) anim.applyRootMotion = false;
                _ghosts.Add(new Ghost
                {
                    Root = ghostGo.transform,
                    Anim = anim,
                    HasDown = anim != null && HasParam(anim, IsDownId),
                    A = spec.A, B = spec.B,
                    Face = spec.Face
                });
            }

            // IMPACTS
            foreach (var point in _impactPts)
            {
                var impact = MakeImpact();
                impact.position = point;
                _impacts.Add(impact);
            }

            // Resetting the clock and placing the ghosts at once shows them at their start points
            // on the first frame, not at the clone's copied position.
            _clock = 0f;
            PlaceGhosts();
        }

        void Update()
        {
            if (_holder == null) return;
            _clock += Time.deltaTime;

            PlaceGhosts();

            if (_impacts.Count > 0)
            {
                // The pulse ranges from 0.44 to 1.0 times _impactScale, which is 0.264 to 0.6 with
                // the default. Sin(9t) repeats about every 0.7 seconds.
                float pulse = _impactScale * (0.72f + 0.28f * Mathf.Sin(Time.time * 9f));
                foreach (var impact in _impacts)
                    if (impact != null) impact.localScale = Vector3.one * pulse;
            }
        }

        void PlaceGhosts()
        {
            if (_ghosts.Count == 0) return;
            // With the defaults, t in [0, 0.5) is travel, [0.5, 1.25) is held at B, and [1.25,
            // 1.65) is hidden.
            float cycle = _travelTime + _downHold + _gap;
            float t = Mathf.Repeat(_clock, cycle);
            bool visible = t < _travelTime + _downHold;

            foreach (var ghost in _ghosts)
            {
                if (ghost.Root == null) continue;
                // Comparing with activeSelf first avoids calling SetActive on every frame.
                if (ghost.Root.gameObject.activeSelf != visible) ghost.Root.gameObject.SetActive(visible);
                if (!visible) continue;

                if (t < _travelTime)
                {
                    // The Max guard prevents division by zero when _travelTime is 0. SmoothStep
                    // eases the slide in and out.
                    float s = Mathf.SmoothStep(0f, 1f, t / Mathf.Max(0.001f, _travelTime));
                    ghost.Root.position = Vector3.Lerp(ghost.A, ghost.B, s);
                    // IsDown is false while travelling and true while held, so a ghost whose
                    // animator has the parameter plays its down pose only after it arrives.
                    if (ghost.Anim != null && ghost.HasDown) ghost.Anim.SetBool(IsDownId, false);
                }
                else
                {
                    ghost.Root.position = ghost.B;
                    if (ghost.Anim != null && ghost.HasDown) ghost.Anim.SetBool(IsDownId, true);
                }
                ghost.Root.rotation = ghost.Face;
            }
        }

        /// <summary>
        /// Clones only the object holding the unit's animator, or its first renderer if there is no
        /// animator, rather than the whole unit. It returns null when neither exists.
        /// </summary>
        GameObject MakeGhost(Unit unit)
        {
            if (unit == null) return null;
            GameObject visual = null;
            var anim = unit.GetComponentInChildren<Animator>();
            if (anim != null) visual = anim.gameObject;
            else
            {
                var renderer = unit.GetComponentInChildren<Renderer>();
                if (renderer != null) visual = renderer.gameObject;
            }
            if (visual == null) return null;

            var clone = Object.Instantiate(visual);
            clone.name = "~ghost";
            // The holder sits at the origin with unit scale, so setting localScale to the source's
            // lossyScale makes the clone match the original's on-screen size.
            clone.transform.SetParent(_holder.transform, false);
            clone.transform.localScale = visual.transform.lossyScale;

            // Removing scripts, colliders and rigidbodies keeps the clone from running unit logic
            // or taking part in physics.
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true)) Destroy(behaviour);
            foreach (var col in clone.GetComponentsInChildren<Collider>(true)) Destroy(col);
            foreach (var rb in clone.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);

            ApplyGhostMaterial(clone);
            return clone;
        }

        void ApplyGhostMaterial(GameObject clone)
        {
            EnsureGhostMat();
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Every material slot is replaced with the shared ghost material, with at least
                // one slot even for a renderer that has none. Shadows are turned off so the ghost
                // does not darken the scene.
                var mats = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                for (int i = 0; i < mats.Length; i++) mats[i] = _ghostMat;
                r.sharedMaterials = mats;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
        }

        /// <summary>
        /// Creates the shared material lazily, once; it outlives individual previews and is
        /// destroyed in OnDestroy. The tint is read only at creation.
        /// </summary>
        void EnsureGhostMat()
        {
            if (_ghostMat != null) return;
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            _ghostMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };

            // Surface=Transparent
            _ghostMat.SetFloat("_Surface", 1f);
            _ghostMat.SetFloat("_Blend", 0f); // Alpha
            _ghostMat.SetOverrideTag("RenderType", "Transparent");
            _ghostMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _ghostMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _ghostMat.SetFloat("_ZWrite", 0f);
            _ghostMat.DisableKeyword("_SURFACE_TYPE_OPAQUE");
            _ghostMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _ghostMat.renderQueue = 3000;

            _ghostMat.SetColor(BaseColorId, _ghostTint);
            _ghostMat.EnableKeyword("_EMISSION");
            _ghostMat.SetColor(EmissionColorId, new Color(_ghostTint.r, _ghostTint.g, _ghostTint.b, 1f) * 0.35f);
        }

        Transform MakeImpact()
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.transform.SetParent(_holder.transform);
            // The collider is removed so the marker sphere does not take part in physics.
            foreach (var col in go.GetComponentsInChildren<Collider>()) Destroy(col);

            // A property block colours the sphere without creating a separate material for each
            // marker.
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor(BaseColorId, _impactTint);
            mpb.SetColor(EmissionColorId, _impactTint);
            foreach (var r in go.GetComponentsInChildren<Renderer>()) r.SetPropertyBlock(mpb);

            return go.transform;
        }

        static bool HasParam(Animator animator, int hash)
        {
            foreach (var p in animator.parameters) if (p.nameHash == hash) return true;
            return false;
        }

        /// <summary>
        /// Empties the lists and destroys the holder along with every clone and sphere under it.
        /// The shared ghost material is kept for the next preview.
        /// </summary>
        void Clear()
        {
            _ghostSpecs.Clear();
            _ghosts.Clear();
            _impactPts.Clear();
            _impacts.Clear();
            if (_holder != null) Destroy(_holder);
            _holder = null;
        }
    }
}
