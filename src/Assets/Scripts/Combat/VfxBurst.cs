using UnityEngine;

namespace Phalanx.Combat
{
    /// <summary>
    /// Procedural particle effects built in code: a trail and a glowing core that ride a
    /// projectile, and a one-off burst at an impact point. No prefab assets.
    /// </summary>
    public static class VfxBurst
    {
        /// <summary>A world-space particle trail left behind <paramref name="host"/>.</summary>
        public static ParticleSystem AttachTrail(GameObject host, Color color, float scale)
        {
            // The emitter is a child GameObject of the host, so it moves with the host and is
            // destroyed along with it.
            var ps = Emitter("Trail", host.transform, color, 0.18f * scale, 0.35f, 0f);
            var main = ps.main;
            // World space leaves already-emitted particles where they spawned, so they form a
            // trail behind the host instead of following it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = 60f;
            return ps;
        }

        /// <summary>A glowing core that moves with <paramref name="host"/>.</summary>
        public static ParticleSystem AttachCore(GameObject host, Color color, float scale)
        {
            var ps = Emitter("Core", host.transform, color, 0.4f * scale, 0.2f, 0f);
            var emission = ps.emission;
            emission.rateOverTime = 30f;
            return ps;
        }

        /// <summary>A spherical burst of <paramref name="count"/> particles that reaches
        /// <paramref name="radius"/> over <paramref name="lifetime"/> seconds, then cleans up.</summary>
        public static void Burst(Vector3 center, Color color, float radius, int count, float lifetime)
        {
            var go = new GameObject("VfxBurst");
            go.transform.position = center;
            // Start speed is radius / lifetime, so a particle covers exactly the radius over its
            // life: radius 3 over 0.5 s gives 6 units/s. The 0.01 floor keeps a zero lifetime from
            // dividing by zero.
            var ps = Emitter("Particles", go.transform, color, 0.25f, lifetime, radius / Mathf.Max(0.01f, lifetime));
            var main = ps.main;
            main.maxParticles = count;
            var emission = ps.emission;
            // Continuous emission is zeroed, so every particle comes from the single burst at time
            // 0.
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            ps.Play();
            // The object outlives the particles by 0.2 s, so the last ones finish before it is
            // destroyed along with its emitter child.
            Object.Destroy(go, lifetime + 0.2f);
        }

        /// <summary>
        /// Every emitter gets its own child object, and the caller sets its emission.
        /// </summary>
        private static ParticleSystem Emitter(string name, Transform parent, Color color, float size, float lifetime, float speed)
        {
            var go = new GameObject(name);
            // worldPositionStays false puts the emitter at the parent's origin.
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startColor = color;
            main.startSize = size;
            main.startLifetime = lifetime;
            main.startSpeed = speed;
            return ps;
        }
    }
}
