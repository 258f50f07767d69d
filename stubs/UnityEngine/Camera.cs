// Stand-in for Unity: a simple perspective camera built from its transform, field of view and the screen size.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A perspective camera: it looks along its transform's forward, sees <see cref="fieldOfView"/>
    /// degrees vertically and fills the whole <see cref="Screen"/>. Screen points are pixels from the
    /// left and from the bottom; <see cref="WorldToScreenPoint"/> and <see cref="ScreenPointToRay"/>
    /// are exact inverses.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        private const string _mainCameraTag = "MainCamera";

        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first enabled camera on an active GameObject tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera cam in FindObjectsByType<Camera>(FindObjectsInactive.Exclude))
                {
                    if (cam.isActiveAndEnabled && cam.gameObject.tag == _mainCameraTag)
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        /// <summary>Every enabled camera on an active GameObject.</summary>
        public static Camera[] allCameras
        {
            get
            {
                var result = new List<Camera>();
                foreach (Camera cam in FindObjectsByType<Camera>(FindObjectsInactive.Exclude))
                {
                    if (cam.isActiveAndEnabled)
                    {
                        result.Add(cam);
                    }
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Pixels from the left and from the bottom of the screen, and the depth in world units along the
        /// camera's forward (negative behind the camera).
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = t.rotation.Inverse() * (position - t.position);
            float z = local.z;
            float depth = Math.Abs(z) < 1e-6f ? (z < 0f ? -1e-6f : 1e-6f) : z;
            float tanHalf = TanHalfFov;
            float ndcX = local.x / (depth * tanHalf * Aspect);
            float ndcY = local.y / (depth * tanHalf);
            return new Vector3((ndcX + 1f) * 0.5f * Screen.width, (ndcY + 1f) * 0.5f * Screen.height, z);
        }

        /// <summary>The ray from the camera's position through a screen point (pixels from the left and the bottom).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float ndcX = pos.x / Math.Max(1, Screen.width) * 2f - 1f;
            float ndcY = pos.y / Math.Max(1, Screen.height) * 2f - 1f;
            float tanHalf = TanHalfFov;
            var direction = new Vector3(ndcX * tanHalf * Aspect, ndcY * tanHalf, 1f);
            Transform t = transform;
            return new Ray(t.position, t.rotation * direction);
        }

        /// <summary>The ray through a viewport point ((0, 0) bottom left, (1, 1) top right).</summary>
        public Ray ViewportPointToRay(Vector3 pos) =>
            ScreenPointToRay(new Vector3(pos.x * Screen.width, pos.y * Screen.height, pos.z));

        private float TanHalfFov => MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        private static float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
    }
}
