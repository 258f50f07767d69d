/*
 * Pulses the object's scale up and down around its scale at Awake, on a sine wave.
 */
using UnityEngine;

namespace Phalanx.UI
{
    public class LogoPulse : MonoBehaviour
    {
        [SerializeField] float _amplitude = 0.03f;   // breath depth
        [SerializeField] float _period = 4f;

        Vector3 _baseScale;

        void Awake() => _baseScale = transform.localScale;

        void Update()
        {
            float wave = Mathf.Sin(Time.time * (2f * Mathf.PI) / _period);
            // The wave is remapped to 0..1, so scale only grows: from base to 1.03x base by
            // default.
            transform.localScale = _baseScale * (1f + _amplitude * 0.5f * (wave + 1f));
        }
    }
}
