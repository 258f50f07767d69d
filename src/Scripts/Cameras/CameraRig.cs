using UnityEngine;

namespace Phalanx.Cameras
{
    /// <summary>
    /// The battle camera: a tactics view pitched down over the grid, north (+z) up the screen, far
    /// enough back that a 10 × 10 grid of 1-unit cells fits a 16:9 screen when focused on its centre.
    /// It keeps a focus point at the screen centre, easing toward a new focus in LateUpdate (or
    /// jumping there when asked to), and follows <see cref="FollowTarget"/> while one is set.
    /// Moves its camera — a child Camera of the rig, else <c>Camera.main</c> — and keeps its own
    /// transform on the focus point.
    /// </summary>
    public class CameraRig : MonoBehaviour
    {
        public static CameraRig Instance { get; private set; }

        [Tooltip("The camera to move; empty = a child Camera, else Camera.main.")]
        [SerializeField] private Camera _camera;

        [Header("View")]
        [Tooltip("Degrees the view looks down from the horizontal.")]
        [SerializeField, Range(10f, 89f)] private float _pitch = 50f;
        [Tooltip("Degrees the view is turned about the vertical; 0 looks north (+z).")]
        [SerializeField] private float _yaw = 0f;
        [Tooltip("World distance from the focus point back to the camera.")]
        [SerializeField, Min(1f)] private float _distance = 14f;

        [Header("Motion")]
        [Tooltip("How fast the view eases to its focus: the fraction left shrinks by e every 1/sharpness seconds.")]
        [SerializeField, Min(0.01f)] private float _sharpness = 6f;

        private Vector3 _focus;
        private Vector3 _current;

        /// <summary>
        /// A transform to keep centred (the active unit, a speaker); null to hold the last focus.
        /// <see cref="FocusOn"/> clears it.
        /// </summary>
        public Transform FollowTarget { get; set; }

        private Camera Cam
        {
            get
            {
                if (_camera == null)
                {
                    _camera = GetComponentInChildren<Camera>();
                }
                if (_camera == null)
                {
                    _camera = Camera.main;
                }
                return _camera;
            }
        }

        private void Awake()
        {
            Instance = this;
            _focus = transform.position;
            _current = _focus;
        }

        private void Start()
        {
            Apply();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Centres the view on <paramref name="point"/>: eased over the next frames, or at once when
        /// <paramref name="instant"/>. An explicit focus stops following <see cref="FollowTarget"/>.
        /// </summary>
        public void FocusOn(Vector3 point, bool instant = false)
        {
            FollowTarget = null;
            _focus = point;
            if (instant)
            {
                _current = point;
                Apply();
            }
        }

        private void LateUpdate()
        {
            if (FollowTarget != null)
            {
                _focus = FollowTarget.position;
            }
            float t = 1f - System.MathF.Exp(-_sharpness * Time.deltaTime);
            _current = Vector3.Lerp(_current, _focus, t);
            if ((_current - _focus).sqrMagnitude < 1e-6f)
            {
                _current = _focus;
            }
            Apply();
        }

        /// <summary>Puts the rig on the current focus point and the camera on its view of it.</summary>
        private void Apply()
        {
            transform.position = _current;
            Camera cam = Cam;
            if (cam == null)
            {
                return;
            }
            Quaternion rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            cam.transform.SetPositionAndRotation(_current - rotation * Vector3.forward * _distance, rotation);
        }
    }
}
