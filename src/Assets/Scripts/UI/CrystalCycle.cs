using UnityEngine;

namespace Phalanx.UI
{
    /// <summary>
    /// Crystals shrink and swell over a slow two‑minute cycle. Smooth cosine off a wrapped clock so
    /// it never jumps. Loops the breathing, nothing more.
    /// </summary>
    [RequireComponent(typeof(ParticleSystem))]
    public class CrystalCycle : MonoBehaviour
    {
        [SerializeField] float _cycleSeconds = 120f;   // shrink-then-swell period
        [SerializeField] float _radialSpeed = 1.5f;    // peak radial velocity (m/s)

        ParticleSystem.VelocityOverLifetimeModule _vol;

        void Awake()
        {
            _vol = GetComponent<ParticleSystem>().velocityOverLifetime;
            _vol.enabled = true;
            _vol.space = ParticleSystemSimulationSpace.Local;
        }

        void Update()
        {
            // Positive = expansion, negative = contraction. Clock wraps at the cycle length.
            float r = -Mathf.Cos(Mathf.Repeat(Time.time, _cycleSeconds) / _cycleSeconds * (2f * Mathf.PI)) * _radialSpeed;
            _vol.radial = new ParticleSystem.MinMaxCurve(r);
        }
    }
}
