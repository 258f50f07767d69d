using System.Collections;
using Phalanx.Audio;
using Phalanx.Cameras;
using Phalanx.Core;
using Phalanx.Grid;
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Combat
{
    /// <summary>
    /// Plays the visual side of ability resolution: when a projectile ability is announced,
    /// it claims the impact, flies a projectile from the caster to the impact point, triggers
    /// the impact on arrival and optionally plays a detonation burst. Projectile art comes
    /// from the ability data, never from hardcoded names.
    /// </summary>
    public class CombatVisualController : MonoBehaviour
    {
        [SerializeField] private Sprite _statusGlow;
        [SerializeField] private float _detonationDuration = 0.4f;
        [SerializeField] private float _castReleaseDelay = 0.6f; // beat before release so the cast wind-up plays first
        [SerializeField] private bool _cameraTracksProjectile = true;

        private void Awake()
        {
            // The shared glow sprite is replaced only when one is assigned; otherwise the existing
            // value stays.
            if (_statusGlow != null)
                UnitStatusBadges.GlowSprite = _statusGlow;
        }

        /// <summary>
        /// Subscription is paired with OnDisable, so a disabled controller starts no new
        /// projectiles.
        /// </summary>
        private void OnEnable()  => EventBus.Subscribe<AbilityAnnouncingEvent>(OnAnnouncing);
        private void OnDisable() => EventBus.Unsubscribe<AbilityAnnouncingEvent>(OnAnnouncing);

        private void OnAnnouncing(AbilityAnnouncingEvent evt)
        {
            var a = evt.Ability;
            // Every ability uses its own trajectory/prefab — no hardcoded per-ability cases.
            int t = AbilityMastery.TierFor(evt.Caster, a);
            if (a.VisualAt(t) == AbilityVisual.Projectile)
            {
                // The claim is made synchronously while handling the event, before the coroutine's
                // first yield; the hit itself comes from onImpact after the flight.
                evt.ClaimImpact?.Invoke(); // hit lands at the end of the projectile, not right away
                StartCoroutine(ProjectileEffect(evt.Caster.transform.position, evt.ImpactPoint, a, t, evt.OnImpact, _castReleaseDelay));
            }
        }

        private IEnumerator ProjectileEffect(Vector3 from, Vector3 to, AbilityData ability, int tier, System.Action onImpact, float releaseDelay = 0f)
        {
            if (releaseDelay > 0f) yield return new WaitForSeconds(releaseDelay);

            // Full per-ability art spec (projectile mesh/scale/spin/SFX/VFX/detonation); falls
            // back to the raw mastery-tier fields, then to the generic ball.
            var p = ability.ProjectileAt(tier);
            GameObject prefab = p != null ? p.Prefab : ability.ProjectilePrefabAt(tier);
            Color color = p != null ? p.Color : ability.VisualColorAt(tier);
            float scale = p != null ? p.Scale : ability.ProjectileScaleAt(tier);
            float pSpin = p != null ? p.Spin : ability.ProjectileSpinAt(tier);
            float detRadius = p != null ? p.DetonationRadius : ability.DetonationRadiusAt(tier);
            // Without a projectile spec both sound ids are null, so no fire or hit sound plays.
            string onHitSfx = p != null ? p.OnHitSfxId : null;
            string fireSfx = p != null ? p.OnFireSfxId : null;
            ProjectileVfx vfx = p != null ? p.Vfx : ProjectileVfx.Trail;
            var particles = System.Array.Empty<ParticleSystem>();
            bool faceTravel = p != null && p.FaceTravel;
            Quaternion faceOffset = p != null ? Quaternion.Euler(p.FaceOffsetEuler) : Quaternion.identity;

            bool usingMesh = prefab != null;
            GameObject go;
            if (usingMesh)
            {
                go = Instantiate(prefab);
                // Start at identity scale, measure the instance's world bounds (prefab may
                // be parented under an arbitrarily-scaled pivot, so localScale.magnitude is
                // unreliable), then fit the max axis to the requested projectile scale.
                go.transform.localScale = Vector3.one;
                // Applies the identity scale just set before the bounds are read, so the
                // measurement reflects that scale.
                Physics.SyncTransforms();
                float size = MaxRendererDimension(go);
                // Fits the largest axis to the requested size, e.g. measured size 2 and scale 0.5
                // give localScale 0.25. A size of about zero (no non-particle renderer) falls back
                // to using scale as the localScale.
                go.transform.localScale = Vector3.one * (size > 1e-6f ? scale / size : scale);
                var col = go.GetComponentInChildren<Collider>();
                // Only the first collider found is removed.
                if (col != null) Destroy(col);
                TintProjectile(go, color);
                // Particle systems inside a projectile are either its body FX or the trail.
                // Partition by name: trails play, the body's own particles are stopped and cleared.
                particles = go.GetComponentsInChildren<ParticleSystem>(true);
                foreach (var ps in particles)
                {
                    if (IsTrail(ps)) ps.Play();
                    else ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // CreatePrimitive adds a collider, which is removed here.
                Destroy(go.GetComponent<Collider>());
                go.transform.localScale = Vector3.one * 0.35f;
                SetColor(go, color);
            }

            // Procedural trail for every VFX kind but None; flame also gets a glowing core.
            float vfxScale = Mathf.Max(0.15f, scale);
            ParticleSystem trailPs = vfx != ProjectileVfx.None ? VfxBurst.AttachTrail(go, color, vfxScale) : null;
            ParticleSystem corePs = vfx == ProjectileVfx.Flame ? VfxBurst.AttachCore(go, color, vfxScale * 1.4f) : null;

            // Both ends are raised 0.8 units so the flight runs above the ground rather than along
            // it.
            Vector3 a = from + Vector3.up * 0.8f;
            Vector3 b = to + Vector3.up * 0.8f;
            const float speed = 8f;
            float travelDist = Vector3.Distance(a, b);
            float v = ability.InitialVelocity > 0.1f ? ability.InitialVelocity : speed;
            // Example: 4 units at the default speed of 8 give 0.5 s. The 0.15 s floor keeps
            // point-blank shots visible for at least a few frames.
            float duration = Mathf.Max(0.15f, travelDist / v);
            bool arc = ability.Trajectory == TrajectoryType.Ballistic;
            // Arc height is 35% of the distance, held to 0.5–6: 10 units peak at 3.5, 30 units cap
            // at 6.
            float arcH = arc ? Mathf.Clamp(travelDist * 0.35f, 0.5f, 6f) : 0f;

            // Spin axis: oblique so a full-sphere or straight mesh still shows rotation.
            var spinAxis = new Vector3(1f, 0.6f, 0.3f).normalized;
            if (!string.IsNullOrEmpty(fireSfx))
                AudioManager.Instance?.PlaySfx(fireSfx);
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                // On the last frame t overshoots duration, so u can pass 1; Vector3.Lerp clamps
                // it, which places the final position at b horizontally.
                float u = t / duration;
                Vector3 pos = Vector3.Lerp(a, b, u);
                if (arc) pos.y += arcH * Mathf.Sin(u * Mathf.PI);
                go.transform.position = pos;
                if (_cameraTracksProjectile)
                    CameraRig.Instance?.FocusOn(pos, instant: false);

                if (faceTravel)
                {
                    // Aim the model along its heading, measured by sampling the path again a
                    // moment ahead so the Lerp+arc path stays the one source of truth.
                    float u2 = Mathf.Min(1f, u + 0.03f);
                    Vector3 ahead = Vector3.Lerp(a, b, u2);
                    if (arc) ahead.y += arcH * Mathf.Sin(u2 * Mathf.PI);
                    Vector3 dir = ahead - pos;
                    if (dir.sqrMagnitude > 1e-5f)
                        go.transform.rotation = Quaternion.LookRotation(dir.normalized) * faceOffset;
                }
                else if (usingMesh)
                {
                    // Tumble the mesh around the oblique spin axis in its own space.
                    go.transform.Rotate(spinAxis, pSpin * Time.deltaTime, Space.Self);
                }
                yield return null;
            }

            // Runs exactly once, after the flight and before cleanup, the hit sound and the
            // detonation.
            onImpact?.Invoke();

            // "On hit" sound on its own — never tied to the blast visual.
            if (!string.IsNullOrEmpty(onHitSfx))
                AudioManager.Instance?.PlaySfx(onHitSfx);

            // Hide the projectile's renderers at impact but keep particle renderers, so
            // already-emitted particles fade out before the object is destroyed.
            foreach (var r in go.GetComponentsInChildren<Renderer>())
                if (r is not ParticleSystemRenderer) r.enabled = false;
            foreach (var ps in particles)
                if (IsTrail(ps)) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (trailPs != null)
                trailPs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (corePs != null)
                corePs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // The delay lets trail particles already emitted finish, because emission was only
            // stopped and not cleared.
            Destroy(go, 0.6f);
            if (detRadius > 0f)
                yield return StartCoroutine(DetonationEffect(to, detRadius, _detonationDuration, color));
        }

        private IEnumerator DetonationEffect(Vector3 center, float maxRadius, float duration, Color color)
        {
            VfxBurst.Burst(center, color, maxRadius, 44, 0.6f);
            yield return new WaitForSeconds(duration);
        }

        private static readonly int BaseColorId =
            Shader.PropertyToID("_BaseColor");
        private static readonly int EmissionColorId =
            Shader.PropertyToID("_EmissionColor");

        private static void SetColor(GameObject go, Color color)
        {
            var block = new MaterialPropertyBlock();
            block.SetColor(BaseColorId, color);
            go.GetComponent<Renderer>().SetPropertyBlock(block);
        }

        // Particle systems inside a projectile come in two kinds: the body's own FX
        // (smoke/fire pasted on the missile) and the trailing wake. Name
        // is the only handle: authored trails have "trail" in their name.
        private static bool IsTrail(ParticleSystem ps)
            => ps.name.IndexOf("trail", System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Tints a projectile prefab toward the ability's projectile color: every visible
        /// non-particle renderer gets the color as base and emission color through a property
        /// block, and every particle system gets it as start color.
        /// </summary>
        private static void TintProjectile(GameObject go, Color color)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) continue;
                var block = new MaterialPropertyBlock();
                // Reads the existing block first so any other properties already set on the
                // renderer are kept.
                r.GetPropertyBlock(block);
                block.SetColor(BaseColorId, color);
                block.SetColor(EmissionColorId, color);
                r.SetPropertyBlock(block);
            }
            // Passing true includes inactive particle systems; the renderer loop above only sees
            // active ones.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = color;
            }
        }

        /// <summary>
        /// Largest dimension of the instance's combined renderer bounds. Uses Bounds rather than
        /// localScale magnitudes so nested parent scales can't distort the measurement.
        /// </summary>
        private static float MaxRendererDimension(GameObject go)
        {
            bool hasBounds = false;
            Bounds combined = default;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) continue;
                if (!hasBounds) { combined = r.bounds; hasBounds = true; }
                else combined.Encapsulate(r.bounds);
            }
            // With no non-particle renderers this returns 0, which triggers the raw-scale fallback
            // in the caller.
            if (!hasBounds) return 0f;
            var size = combined.size;
            return Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        }
    }
}
