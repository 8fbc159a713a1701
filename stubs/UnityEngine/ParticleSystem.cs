// Stand-in for Unity (UnityEngine): ParticleSystem - a data holder (nothing is simulated). Module structs write through to the system.
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Starts false even when playOnAwake is true. Unity starts such a system playing when its
        /// GameObject becomes active.
        /// </summary>
        public bool isPlaying { get; private set; }
        public int emitted { get; private set; }   // particles asked for by Emit (nothing is simulated)
        public void Emit(int count) { emitted += count; }
        public void Play() { foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.isPlaying = true; }
        /// <summary>
        /// stopBehavior is ignored because nothing is simulated. In Unity, StopEmittingAndClear
        /// also removes live particles, while StopEmitting lets them finish.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (!withChildren) { isPlaying = false; return; }
            foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.isPlaying = false;
        }

        // module values, stored on the system
        float duration = 5f, angle = 25f, radius = 1f, dampen;
        bool loop = true, playOnAwake = true, sizeOn, colorOn, rotOn, limitOn;
        int maxParticles = 1000;
        ParticleSystemScalingMode scalingMode;
        ParticleSystemSimulationSpace simulationSpace;
        ParticleSystemShapeType shapeType;
        MinMaxGradient startColor = new MinMaxGradient(Color.white, Color.white), overLifeColor;
        MinMaxCurve startLifetime = 5f, startRotation, startSize = 1f, startSpeed = 5f, rateOverTime = 10f, size = 1f, rotZ, limit = 1f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get { return s.duration; } set { s.duration = value; } }
            public bool loop { get { return s.loop; } set { s.loop = value; } }
            public int maxParticles { get { return s.maxParticles; } set { s.maxParticles = value; } }
            public bool playOnAwake { get { return s.playOnAwake; } set { s.playOnAwake = value; } }
            public ParticleSystemScalingMode scalingMode { get { return s.scalingMode; } set { s.scalingMode = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.simulationSpace; } set { s.simulationSpace = value; } }
            public MinMaxGradient startColor { get { return s.startColor; } set { s.startColor = value; } }
            public MinMaxCurve startLifetime { get { return s.startLifetime; } set { s.startLifetime = value; } }
            public MinMaxCurve startRotation { get { return s.startRotation; } set { s.startRotation = value; } }
            public MinMaxCurve startSize { get { return s.startSize; } set { s.startSize = value; } }
            public MinMaxCurve startSpeed { get { return s.startSpeed; } set { s.startSpeed = value; } }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public MinMaxCurve rateOverTime { get { return s.rateOverTime; } set { s.rateOverTime = value; } }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public float angle { get { return s.angle; } set { s.angle = value; } }
            public float radius { get { return s.radius; } set { s.radius = value; } }
            public ParticleSystemShapeType shapeType { get { return s.shapeType; } set { s.shapeType = value; } }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get { return s.sizeOn; } set { s.sizeOn = value; } }
            public MinMaxCurve size { get { return s.size; } set { s.size = value; } }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get { return s.colorOn; } set { s.colorOn = value; } }
            public MinMaxGradient color { get { return s.overLifeColor; } set { s.overLifeColor = value; } }
        }
        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get { return s.rotOn; } set { s.rotOn = value; } }
            public MinMaxCurve z { get { return s.rotZ; } set { s.rotZ = value; } }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get { return s.limitOn; } set { s.limitOn = value; } }
            public float dampen { get { return s.dampen; } set { s.dampen = value; } }
            public MinMaxCurve limit { get { return s.limit; } set { s.limit = value; } }
        }

        /// <summary>
        /// Has no mode or constant property. Unity's MinMaxCurve records in mode which constructor
        /// built it, but here a single float and an equal pair cannot be told apart.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            /// <summary>
            /// Only a Gradient converts implicitly here, and colorMin and colorMax stay default
            /// (0,0,0,0). Unity also converts a Color implicitly and sets mode.
            /// </summary>
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }
    }
}
