using System.Collections.Generic;
using UnityEngine;

namespace Phalanx.Combat
{
    /// <summary>
    /// Drives the chain lightning: reveals each bolt segment with a staggered build
    /// (so it reads as a bright pulse travelling along the chain), holds the whole
    /// chain at full flare for a beat, then shrinks and fades every rod together
    /// before destroying the effect object.
    /// </summary>
    public class ChainVfxDriver : MonoBehaviour
    {
        public class Seg
        {
            public Transform Rod;     // bolt shaft (scales to nothing on fade)
            public GameObject Drips;  // spark rain along this segment
            public float BaseY;       // the shaft's full-size scale Y
        }

        private const float Stagger = 0.06f; // delay between successive segments firing
        private const float Hold    = 0.18f; // beat at full flare before the fade
        private const float Fade    = 0.35f; // shrink/extinguish duration

        private List<Seg> _segs;
        private float _t;
        private int _revealed;

        public void Init(List<Seg> segs) => _segs = segs;

        private void Update()
        {
            if (_segs == null) return;
            _t += Time.deltaTime;

            // Build phase: enable each segment as its turn comes up (cheap SetActive).
            while (_revealed < _segs.Count && _t >= _revealed * Stagger)
            {
                var s = _segs[_revealed++];
                if (s.Rod) s.Rod.gameObject.SetActive(true);
                if (s.Drips)
                {
                    s.Drips.SetActive(true);
                    var ps = s.Drips.GetComponent<ParticleSystem>();
                    if (ps) ps.Play();
                }
            }

            float fadeStart = _segs.Count * Stagger + Hold;
            if (_t >= fadeStart)
            {
                var k = 1f - Mathf.Clamp01((_t - fadeStart) / Fade);
                float xz = ChainLightningVfx.RodThickness * k;
                foreach (var s in _segs)
                {
                    if (s.Rod) s.Rod.localScale = new Vector3(xz, s.BaseY, xz);
                }
                if (k <= 0f)
                {
                    foreach (var s in _segs)
                    {
                        var ps = s.Drips ? s.Drips.GetComponent<ParticleSystem>() : null;
                        if (ps)
                        {
                            var em = ps.emission;
                            em.enabled = false;
                        }
                    }
                }
            }

            if (_t >= fadeStart + Fade + 0.6f)
                Destroy(gameObject);
        }
    }
}
