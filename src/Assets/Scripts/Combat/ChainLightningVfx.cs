using System.Collections.Generic;
using UnityEngine;

namespace Phalanx.Combat
{
    /// <summary>
    /// Chain lightning VFX: for each segment of the target chain, a straight hot
    /// white-blue rod at chest height plus a rain of sparks falling along it. The
    /// geometry is built once in code and a tiny driver reveals the segments with a
    /// staggered build, holds them at full flare, then shrinks and fades the whole
    /// chain together before self-destructing. Created on demand — no prefab assets
    /// or scene wiring to maintain.
    /// </summary>
    public static class ChainLightningVfx
    {
        private const float ChestHeight = 0.9f;

        // Full X/Z scale of each rod; ChainVfxDriver shrinks it from this value on fade.
        public const float RodThickness = 0.09f;

        private static readonly Color HotWhite = new Color(0.85f, 0.92f, 1f);

        public static void Play(IReadOnlyList<Vector3> points)
        {
            if (points == null || points.Count < 2)
                return;

            var root = new GameObject("ChainLightningVfx");
            var segs = new List<ChainVfxDriver.Seg>();
            for (int i = 0; i < points.Count - 1; i++)
            {
                var a = points[i] + Vector3.up * ChestHeight;
                var b = points[i + 1] + Vector3.up * ChestHeight;
                var rod = BuildRod(root.transform, a, b);
                var drips = BuildDrips(root.transform, a, b);
                rod.gameObject.SetActive(false);
                drips.SetActive(false);
                segs.Add(new ChainVfxDriver.Seg { Rod = rod, Drips = drips, BaseY = rod.localScale.y });
            }
            root.AddComponent<ChainVfxDriver>().Init(segs);
        }

        // One straight unlit cylinder from a to b, without collider or shadows.
        private static Transform BuildRod(Transform parent, Vector3 a, Vector3 b)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "Rod";
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            float length = Vector3.Distance(a, b);
            go.transform.position = (a + b) * 0.5f;
            // Cylinder is Y-up: aim local Y at the segment.
            if (length > 1e-4f) go.transform.up = (b - a) / length;
            go.transform.localScale = new Vector3(RodThickness, length * 0.5f, RodThickness);

            var r = go.GetComponent<MeshRenderer>();
            var m = new Material(Shader.Find("Universal Render Pipeline/Unlit")
                ?? Shader.Find("Unlit/Color")
                ?? Shader.Find("Sprites/Default"))
            { color = HotWhite };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", HotWhite);
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        // Spark rain along one segment: a thin box emitter the length of the
        // segment, particles fall under gravity and cool from white to dark red.
        private static GameObject BuildDrips(Transform parent, Vector3 a, Vector3 b)
        {
            var go = new GameObject("Drips");
            go.transform.SetParent(parent, false);
            var dir   = b - a;
            var total = dir.magnitude;
            var axis  = total > 1e-4f ? dir / total : Vector3.forward;
            go.transform.position = (a + b) * 0.5f;
            if (total > 1e-4f) go.transform.up = axis;

            var ps = go.AddComponent<ParticleSystem>(); ps.Stop();

            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(1.4f);
            main.startSpeed      = new ParticleSystem.MinMaxCurve(0.15f);
            main.startLifetime   = new ParticleSystem.MinMaxCurve(0.45f);
            main.startSize       = new ParticleSystem.MinMaxCurve(0.055f);
            main.maxParticles    = 300;

            // Emission scales with segment length, within sane bounds.
            var em = ps.emission;
            em.rateOverTime = Mathf.Clamp(total * 45f, 25f, 150f);

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale     = new Vector3(0.04f, total, 0.04f);

            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new [] { new GradientColorKey(Color.white, 0f),
                         new GradientColorKey(new Color(1f, .55f, .15f), .6f),
                         new GradientColorKey(new Color(.6f, .1f, 0f), 1f) },
                new [] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, .6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var pr = ps.GetComponent<ParticleSystemRenderer>();
            var sh = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default");
            pr.material = new Material(sh);
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }
    }
}
