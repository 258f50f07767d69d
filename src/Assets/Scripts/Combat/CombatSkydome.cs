using UnityEngine;

namespace Phalanx.Combat
{
    /// <summary>
    /// A sphere that wraps the whole playfield so the battle doesn't get lost against the
    /// dark background. It is shaded by the <c>Phalanx/Skydome</c> shader from a sky / horizon /
    /// ground colour gradient, optionally blended over a sky texture.
    /// <para>
    /// In play mode a skydome material supplied by the pending level takes precedence.
    /// If the shader can't be found, a warning is logged and the dome keeps its default material.
    /// </para>
    /// </summary>
    [ExecuteAlways]
    public class CombatSkydome : MonoBehaviour
    {
        [Header("Sky texture (optional — equirect-mapped, e.g. a nebula)")]
        [SerializeField] private Texture2D _skyTexture;
        [SerializeField] private Color _tint = Color.white;
        [SerializeField, Range(0f, 1f)] private float _gradientBlend = 0.2f;

        [Header("Gradient (blended over the texture, or used alone if no texture)")]
        [SerializeField] private Color _sky = new Color(0.13f, 0.14f, 0.22f);
        [SerializeField] private Color _horizon = new Color(0.55f, 0.42f, 0.30f);
        [SerializeField] private Color _ground = new Color(0.08f, 0.07f, 0.06f);
        [SerializeField, Range(0.1f, 8f)] private float _skyFalloff = 2.0f;
        [SerializeField, Range(0.1f, 8f)] private float _groundFalloff = 2.5f;

        [Header("Dome")]
        [SerializeField] private float _radius = 60f;
        /// <summary>
        /// A transform the dome tracks (usually the battlefield root). When unset, the dome
        /// follows the main camera's view point so the sky always fills the frame.
        /// </summary>
        [SerializeField] private Transform _follow;

        private GameObject _dome;
        private Material _mat;
        private Material _levelMaterial;

        private void OnEnable()  { Rebuild(); }
        private void OnValidate(){ Apply();   }
        /// <summary>
        /// The dome is rebuilt on every enable, so it is destroyed here to keep a second sphere
        /// from piling up on re-enable. DestroyImmediate is used because this also runs in edit
        /// mode.
        /// </summary>
        private void OnDisable() { if (_dome != null) DestroyImmediate(_dome); _dome = null; }

        /// <summary>
        /// Runs late so the dome stays glued to the battlefield after the camera rig and any
        /// timeline animation have moved things — otherwise the sphere floats off centre.
        /// </summary>
        private void LateUpdate()
        {
            if (_dome == null) return;
            if (_follow != null)
            {
                _dome.transform.position = _follow.position;
                return;
            }

            var cam = Camera.main;
            if (cam == null) return;
            // Centre on the point the camera is looking at (on the Y=0 plane) so the horizon
            // ring always sits at the edge of the frame.
            var ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            var plane = new Plane(Vector3.up, Vector3.zero);
            // Raycast fails when the view ray is parallel to the ground or points away from it, so
            // the dome then centres on the camera.
            _dome.transform.position = plane.Raycast(ray, out float t)
                ? ray.GetPoint(t)
                : cam.transform.position;
        }

        private void Rebuild()
        {
            if (_dome == null)
            {
                _dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _dome.name = "Skydome";
                // The sphere is generated at runtime, so it is kept out of the saved scene and the
                // hierarchy.
                _dome.hideFlags = HideFlags.DontSave | HideFlags.HideInHierarchy;
                var col = _dome.GetComponent<Collider>();
                // CreatePrimitive adds a collider, which is removed so the dome takes no part in
                // physics or raycasts.
                if (col != null) DestroyImmediate(col);
                _dome.transform.SetParent(transform, false);
            }
            _levelMaterial = ResolveLevelMaterial();
            Apply();
        }

        private static Material ResolveLevelMaterial()
        {
            // Outside play mode there is no level material, so the editor always previews this
            // component's own gradient.
            if (!Application.isPlaying) return null;
            var level = SceneLoader.Instance != null ? SceneLoader.Instance.PendingLevel : null;
            return level != null ? level.SkydomeMaterial : null;
        }

        private void Apply()
        {
            if (_dome == null) return;
            // The primitive sphere has a diameter of 1, so a radius of 60 gives a scale of 120.
            _dome.transform.localScale = Vector3.one * (_radius * 2f);
            if (_levelMaterial != null)
            {
                // A level material replaces everything below, so the serialized texture and
                // colours are then ignored.
                _dome.GetComponent<Renderer>().sharedMaterial = _levelMaterial;
                return;
            }
            var shader = Shader.Find("Phalanx/Skydome");
            if (shader == null) { Debug.LogWarning("[CombatSkydome] Phalanx/Skydome shader not found."); return; }
            // The material is reused across OnValidate calls and is only recreated if it is
            // missing or the shader changed.
            if (_mat == null || _mat.shader != shader)
            {
                _mat = new Material(shader) { hideFlags = HideFlags.DontSave };
            }
            bool hasTex = _skyTexture != null;
            // With no texture, black is bound and the blend is forced to 1 so the gradient alone
            // shows.
            _mat.SetTexture("_MainTex", hasTex ? _skyTexture : Texture2D.blackTexture);
            _mat.SetColor("_Tint", _tint);
            _mat.SetFloat("_GradientBlend", hasTex ? _gradientBlend : 1f);
            _mat.SetColor("_SkyColor", _sky);
            _mat.SetColor("_HorizonColor", _horizon);
            _mat.SetColor("_GroundColor", _ground);
            _mat.SetFloat("_Exponent", _skyFalloff);
            _mat.SetFloat("_GroundExponent", _groundFalloff);
            _dome.GetComponent<Renderer>().sharedMaterial = _mat;
        }
    }
}
