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
        [SerializeField] float _travelTime = 0.5f;
        [SerializeField] float _downHold = 0.75f;
        [SerializeField] float _gap = 0.4f;
        [SerializeField] float _height = 0.45f;
        [SerializeField] Color _impactTint = new Color(1f, 0.22f, 0.12f);
        [SerializeField] float _impactScale = 0.6f;

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        static readonly int IsDownId = Animator.StringToHash("IsDown");

        struct GhostSpec
        {
            public Unit Unit;
            public Vector3 A, B;
            public Quaternion Face;
        }
        readonly List<GhostSpec> _ghostSpecs = new List<GhostSpec>();

        class Ghost
        {
            public Transform Root;
            public Animator Anim;
            public bool HasDown;
            public Vector3 A, B;
            public Quaternion Face;
        }
        readonly List<Ghost> _ghosts = new List<Ghost>();

        readonly List<Vector3> _impactPts = new List<Vector3>();
        readonly List<Transform> _impacts = new List<Transform>();

        GameObject _holder;
        Material _ghostMat;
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
            Clear();
            var ACTION = ActionSystem.Instance;
            var GRID = GridSystem.Instance;
            if (ACTION == null || GRID == null || e.Ability == null || e.Attacker == null) return;

            int LEVEL = AbilityMastery.TierFor(e.Attacker, e.Ability);
            var FORCED = e.Ability.EffectsAt(LEVEL).OfType<ForcedMoveEffect>().FirstOrDefault();
            if (FORCED == null) return;

            Vector2Int? AIM = (e.Ability.IsAreaEffect && e.AimPoint != Vector3.zero)
                ? GRID.WorldToGrid(e.AimPoint)
                : (Vector2Int?)null;

            var TARGETS = (e.Targets != null && e.Targets.Length > 0) ? e.Targets : new[] { e.Defender };
            foreach (var D in TARGETS)
            {
                if (D == null) continue;
                var PATH = ACTION.PreviewForcedPath(e.Attacker, D, FORCED,
                    AIM, out bool HIT_BLOCKER, out Unit BLOCKER, out Vector2Int WALLOP_TILE);
                if (PATH == null || PATH.Count == 0) continue;

                var FROM = GRID.GetTile(PATH[0]);
                var END = GRID.GetTile(PATH[PATH.Count - 1]);
                if (FROM == null || END == null) continue;

                Vector3 OFFSET = D.transform.position - GRID.StandPosition(FROM);
                Vector3 B = GRID.StandPosition(END) + OFFSET;
                Vector3 ENDPOINT = B + Vector3.up * _height;

                if (PATH.Count >= 2)
                {
                    Vector3 DIR = GRID.StandPosition(END) - GRID.StandPosition(FROM);
                    DIR.y = 0f;
                    _ghostSpecs.Add(new GhostSpec
                    {
                        Unit = D,
                        A = D.transform.position,
                        B = B,
                        Face = DIR.sqrMagnitude > 0.0001f
                            ? Quaternion.LookRotation(DIR)
                            : D.transform.rotation
                    });
                }

                if (HIT_BLOCKER && FORCED.CollisionDamage > 0)
                {
                    Vector3 WALLOP = BLOCKER != null
                        ? BLOCKER.transform.position + Vector3.up * _height
                        : (GRID.GetTile(WALLOP_TILE) is Tile WALLOP_T
                            ? GRID.StandPosition(WALLOP_T) + Vector3.up * _height
                            : ENDPOINT);
                    _impactPts.Add(Vector3.Lerp(ENDPOINT, WALLOP, 0.5f));
                }
            }

            if (_ghostSpecs.Count > 0 || _impactPts.Count > 0) Build();
        }

        void Build()
        {
            _holder = new GameObject("~ForcedMovePreview") { hideFlags = HideFlags.HideAndDontSave };

            // GHOSTS
            foreach (var SPEC in _ghostSpecs)
            {
                var GHOST_GO = MakeGhost(SPEC.Unit);
                if (GHOST_GO == null) continue;
                var ANIM = GHOST_GO.GetComponentInChildren<Animator>();
                if (ANIM != null) ANIM.applyRootMotion = false;
                _ghosts.Add(new Ghost
                {
                    Root = GHOST_GO.transform,
                    Anim = ANIM,
                    HasDown = ANIM != null && HasParam(ANIM, IsDownId),
                    A = SPEC.A, B = SPEC.B,
                    Face = SPEC.Face
                });
            }

            // IMPACTS
            foreach (var P in _impactPts)
            {
                var IMPACT = MakeImpact();
                IMPACT.position = P;
                _impacts.Add(IMPACT);
            }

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
                float PULSE = _impactScale * (0.72f + 0.28f * Mathf.Sin(Time.time * 9f));
                foreach (var I in _impacts)
                    if (I != null) I.localScale = Vector3.one * PULSE;
            }
        }

        void PlaceGhosts()
        {
            if (_ghosts.Count == 0) return;
            float CYCLE = _travelTime + _downHold + _gap;
            float T = Mathf.Repeat(_clock, CYCLE);
            bool VISIBLE = T < _travelTime + _downHold;

            foreach (var G in _ghosts)
            {
                if (G.Root == null) continue;
                if (G.Root.gameObject.activeSelf != VISIBLE) G.Root.gameObject.SetActive(VISIBLE);
                if (!VISIBLE) continue;

                if (T < _travelTime)
                {
                    float S = Mathf.SmoothStep(0f, 1f, T / Mathf.Max(0.001f, _travelTime));
                    G.Root.position = Vector3.Lerp(G.A, G.B, S);
                    if (G.Anim != null && G.HasDown) G.Anim.SetBool(IsDownId, false);
                }
                else
                {
                    G.Root.position = G.B;
                    if (G.Anim != null && G.HasDown) G.Anim.SetBool(IsDownId, true);
                }
                G.Root.rotation = G.Face;
            }
        }

        GameObject MakeGhost(Unit U)
        {
            if (U == null) return null;
            GameObject VIS = null;
            var ANIM = U.GetComponentInChildren<Animator>();
            if (ANIM != null) VIS = ANIM.gameObject;
            else
            {
                var RENDERER = U.GetComponentInChildren<Renderer>();
                if (RENDERER != null) VIS = RENDERER.gameObject;
            }
            if (VIS == null) return null;

            var CLONE = Object.Instantiate(VIS);
            CLONE.name = "~ghost";
            CLONE.transform.SetParent(_holder.transform, false);
            CLONE.transform.localScale = VIS.transform.lossyScale;

            foreach (var B in CLONE.GetComponentsInChildren<MonoBehaviour>(true)) Destroy(B);
            foreach (var COL in CLONE.GetComponentsInChildren<Collider>(true)) Destroy(COL);
            foreach (var RB in CLONE.GetComponentsInChildren<Rigidbody>(true)) Destroy(RB);

            ApplyGhostMaterial(CLONE);
            return CLONE;
        }

        void ApplyGhostMaterial(GameObject clone)
        {
            EnsureGhostMat();
            foreach (var R in clone.GetComponentsInChildren<Renderer>(true))
            {
                var MATS = new Material[Mathf.Max(1, R.sharedMaterials.Length)];
                for (int I = 0; I < MATS.Length; I++) MATS[I] = _ghostMat;
                R.sharedMaterials = MATS;
                R.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                R.receiveShadows = false;
            }
        }

        void EnsureGhostMat()
        {
            if (_ghostMat != null) return;
            var SHADER = Shader.Find("Universal Render Pipeline/Lit");
            _ghostMat = new Material(SHADER) { hideFlags = HideFlags.HideAndDontSave };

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
            var GO = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            GO.transform.SetParent(_holder.transform);
            foreach (var COL in GO.GetComponentsInChildren<Collider>()) Destroy(COL);

            var MPB = new MaterialPropertyBlock();
            MPB.SetColor(BaseColorId, _impactTint);
            MPB.SetColor(EmissionColorId, _impactTint);
            foreach (var R in GO.GetComponentsInChildren<Renderer>()) R.SetPropertyBlock(MPB);

            return GO.transform;
        }

        static bool HasParam(Animator A, int HASH)
        {
            foreach (var P in A.parameters) if (P.nameHash == HASH) return true;
            return false;
        }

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
