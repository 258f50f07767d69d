// Stand-in for Unity: the particle system and its modules. They hold their values; nothing is simulated or drawn.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }

    public struct GradientColorKey
    {
        /// <summary>
        /// The color and time are dropped in this stub, unlike Unity, which keeps them in the key's
        /// color and time fields.
        /// </summary>
        public GradientColorKey(Color col, float time)
        {
        }
    }

    public struct GradientAlphaKey
    {
        /// <summary>
        /// The alpha and time are dropped in this stub, unlike Unity, which keeps them in the key's
        /// alpha and time fields.
        /// </summary>
        public GradientAlphaKey(float alpha, float time)
        {
        }
    }

    /// <summary>Color and alpha keys over [0, 1] (nothing reads them here).</summary>
    public class Gradient
    {
        /// <summary>
        /// The keys are ignored in this stub, unlike Unity, which stores them on the gradient.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
        }
    }

    /// <summary>Renders a particle system's particles (draws nothing here).</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>
    /// A particle system: the module structs write through to the system that handed them out, as in
    /// Unity. Adding one adds its renderer.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // main
        internal ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxCurve _gravityModifier = new MinMaxCurve(0f);
        internal MinMaxCurve _startSpeed = new MinMaxCurve(5f);
        internal MinMaxCurve _startLifetime = new MinMaxCurve(5f);
        internal MinMaxCurve _startSize = new MinMaxCurve(1f);
        internal MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        internal int _maxParticles = 1000;

        // emission
        internal bool _emissionEnabled = true;
        internal MinMaxCurve _rateOverTime = new MinMaxCurve(10f);
        internal Burst[] _bursts = new Burst[0];

        // shape
        internal ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        internal Vector3 _shapeScale = Vector3.one;

        // color over lifetime
        internal bool _colorOverLifetimeEnabled;
        internal MinMaxGradient _colorOverLifetime = new MinMaxGradient(Color.white);

        // velocity over lifetime
        internal bool _velocityEnabled;
        internal MinMaxCurve _radial = new MinMaxCurve(0f);
        internal ParticleSystemSimulationSpace _velocitySpace = ParticleSystemSimulationSpace.Local;

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public ShapeModule shape => new ShapeModule(this);

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which starts the system emitting.
        /// </summary>
        public void Play(bool withChildren = true)
        {
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which stops emission and, with
        /// StopEmittingAndClear, also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
        }

        /// <summary>A number of particles emitted at once, <see cref="time"/> seconds into the system's cycle.</summary>
        public struct Burst
        {
            public Burst(float _time, short _count)
            {
                time = _time;
                minCount = _count;
            }

            public float time { get; set; }

            public short minCount { get; set; }
        }

        /// <summary>A value, as Unity's curve in constant mode.</summary>
        public struct MinMaxCurve
        {
            /// <summary>
            /// The constant is dropped in this stub, unlike Unity, which keeps it, so a curve read
            /// back through a module carries no value.
            /// </summary>
            public MinMaxCurve(float constant)
            {
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A color or a gradient.</summary>
        public struct MinMaxGradient
        {
            /// <summary>
            /// The color is dropped in this stub, and the gradient in the next constructor too,
            /// unlike Unity, which keeps either one.
            /// </summary>
            public MinMaxGradient(Color color)
            {
            }

            public MinMaxGradient(Gradient gradient)
            {
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;

            internal MainModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => _ps._simulationSpace;
                set => _ps._simulationSpace = value;
            }

            public MinMaxCurve gravityModifier
            {
                get => _ps._gravityModifier;
                set => _ps._gravityModifier = value;
            }

            public MinMaxCurve startSpeed
            {
                get => _ps._startSpeed;
                set => _ps._startSpeed = value;
            }

            public MinMaxCurve startLifetime
            {
                get => _ps._startLifetime;
                set => _ps._startLifetime = value;
            }

            public MinMaxCurve startSize
            {
                get => _ps._startSize;
                set => _ps._startSize = value;
            }

            public MinMaxGradient startColor
            {
                get => _ps._startColor;
                set => _ps._startColor = value;
            }

            public int maxParticles
            {
                get => _ps._maxParticles;
                set => _ps._maxParticles = value;
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;

            internal EmissionModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get => _ps._emissionEnabled;
                set => _ps._emissionEnabled = value;
            }

            public MinMaxCurve rateOverTime
            {
                get => _ps._rateOverTime;
                set => _ps._rateOverTime = value;
            }

            public int burstCount => _ps._bursts.Length;

            public void SetBursts(Burst[] bursts) => _ps._bursts = (Burst[])bursts.Clone();

            public Burst GetBurst(int index) => _ps._bursts[index];
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;

            internal ShapeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public ParticleSystemShapeType shapeType
            {
                get => _ps._shapeType;
                set => _ps._shapeType = value;
            }

            public Vector3 scale
            {
                get => _ps._shapeScale;
                set => _ps._shapeScale = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get => _ps._colorOverLifetimeEnabled;
                set => _ps._colorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => _ps._colorOverLifetime;
                set => _ps._colorOverLifetime = value;
            }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal VelocityOverLifetimeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get => _ps._velocityEnabled;
                set => _ps._velocityEnabled = value;
            }

            public MinMaxCurve radial
            {
                get => _ps._radial;
                set => _ps._radial = value;
            }

            public ParticleSystemSimulationSpace space
            {
                get => _ps._velocitySpace;
                set => _ps._velocitySpace = value;
            }
        }
    }
}
