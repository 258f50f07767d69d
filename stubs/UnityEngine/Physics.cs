// Stand-in for Unity: colliders and ray casts against box colliders (axis-aligned boxes from the transform); no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>A box collider: <see cref="center"/> and <see cref="size"/> in the object's local space.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// The box in world space: centred at position + centre × world scale, sized size × world scale,
        /// aligned with the world axes (the object's rotation is not applied).
        /// </summary>
        internal Bounds WorldBounds
        {
            get
            {
                Transform t = transform;
                Vector3 scale = t.lossyScale;
                Vector3 s = Vector3.Scale(size, scale);
                return new Bounds(t.position + Vector3.Scale(center, scale), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
    }

    /// <summary>A mesh collider. The stand-in has no meshes to test, so rays never hit it.</summary>
    public class MeshCollider : Collider
    {
    }

    public class Rigidbody : Component
    {
    }

    public struct RaycastHit
    {
        internal float _distance;
        internal Vector3 _point;
        internal Collider _collider;

        public float distance => _distance;

        public Vector3 point => _point;

        public Collider collider => _collider;
    }

    /// <summary>
    /// Ray casts against the live box colliders: enabled, on an active GameObject, on a layer in the mask.
    /// A ray that starts inside a box does not hit it, as in Unity.
    /// </summary>
    public static class Physics
    {
        private const int _defaultRaycastLayers = ~(1 << 2);

        /// <summary>Transforms are always current here; nothing to flush.</summary>
        public static void SyncTransforms()
        {
        }

        /// <summary>The nearest hit along the ray, if any.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = _defaultRaycastLayers)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>Fills <paramref name="results"/> with the hits, nearest first, and returns how many it stored.</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = _defaultRaycastLayers)
        {
            if (results == null || results.Length == 0)
            {
                return 0;
            }
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask);
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++)
            {
                results[i] = hits[i];
            }
            return count;
        }

        private static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude < 1e-12f)
            {
                return hits;
            }
            foreach (BoxCollider box in Object.FindObjectsByType<BoxCollider>(FindObjectsInactive.Exclude))
            {
                if (!box.enabled || box.gameObject == null || !box.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if ((layerMask & (1 << box.gameObject.layer)) == 0)
                {
                    continue;
                }
                Bounds bounds = box.WorldBounds;
                if (bounds.Contains(ray.origin))
                {
                    continue;
                }
                if (!bounds.IntersectRay(ray, out float distance) || distance > maxDistance)
                {
                    continue;
                }
                hits.Add(new RaycastHit { _distance = distance, _point = ray.GetPoint(distance), _collider = box });
            }
            hits.Sort((a, b) => a._distance.CompareTo(b._distance));
            return hits;
        }
    }
}
