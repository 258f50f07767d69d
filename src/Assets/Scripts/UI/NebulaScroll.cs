using UnityEngine;
using UnityEngine.UI;

namespace Phalanx.UI
{
    [RequireComponent(typeof(RawImage))]
    public class NebulaScroll : MonoBehaviour
    {
        enum Mode
        {
            Scroll, // constant drift against a tileable noise texture
            Drift,  // gentle UV breathing for a non-tileable, composed image
        }

        [SerializeField] Mode _mode;

        [Header("Scroll — tileable texture, Wrap Mode = Repeat")]
        [SerializeField] Vector2 _speed = new Vector2(0.010f, 0.005f); // uv / sec

        [Header("Drift — focal/non-tileable texture")]
        [SerializeField, Range(0.6f, 1f)] float _zoom = 0.9f;
        [SerializeField] float _period = 40f; // seconds per pan cycle

        RawImage _image;
        float _phase;

        void Awake()
        {
            _image = GetComponent<RawImage>();
            _phase = Random.value * Mathf.PI * 2f;
        }

        void Update()
        {
            if (_mode == Mode.Scroll)
            {
                var uv = _image.uvRect;
                uv.position += _speed * Time.deltaTime;
                _image.uvRect = uv;
                return;
            }

            float z = Mathf.Clamp01(_zoom);
            float margin = 1f - z;       // total room a pan can travel within
            float cx = margin * 0.5f;    // centered offset
            float swing = margin * 0.35f;
            float t = Time.time * (Mathf.PI * 2f / Mathf.Max(1f, _period));
            _image.uvRect = new Rect(
                cx + swing * Mathf.Sin(t + _phase),
                cx + swing * Mathf.Sin(t * 0.73f + _phase * 1.3f),
                z, z);
        }
    }
}
