// Stand-in for the Unity engine (UnityEngine): a particle system keeping the module settings it is given and counting emitted particles (none are simulated or drawn).
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, Rectangle = 18 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_Mode;
            private float m_Min, m_Max;
            public MinMaxCurve(float constant) { m_Mode = ParticleSystemCurveMode.Constant; m_Min = m_Max = constant; }
            public MinMaxCurve(float min, float max) { m_Mode = ParticleSystemCurveMode.TwoConstants; m_Min = min; m_Max = max; }
            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_Max; set => m_Min = m_Max = value; }
            public float constantMin { get => m_Min; set => m_Min = value; }
            public float constantMax { get => m_Max; set => m_Max = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode m_Mode;
            private Color m_Min, m_Max;
            public MinMaxGradient(Color color) { m_Mode = ParticleSystemGradientMode.Color; m_Min = m_Max = color; }
            public MinMaxGradient(Color min, Color max) { m_Mode = ParticleSystemGradientMode.TwoColors; m_Min = min; m_Max = max; }
            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_Max; set => m_Min = m_Max = value; }
            public Color colorMin { get => m_Min; set => m_Min = value; }
            public Color colorMax { get => m_Max; set => m_Max = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        // Module settings live on the system in plain fields; the module structs below write through to them.
        private bool m_Loop = true, m_PlayOnAwake = true, m_StartRotation3D;
        private float m_Duration = 5f;
        private int m_MaxParticles = 1000;
        private ParticleSystemSimulationSpace m_SimulationSpace;
        private MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartRotationX, m_StartRotationY, m_StartRotationZ, m_GravityModifier;
        private MinMaxGradient m_StartColor = Color.white;
        private bool m_EmissionEnabled = true;
        private MinMaxCurve m_RateOverTime = 10f;
        private bool m_ShapeEnabled = true;
        private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        private float m_ShapeAngle = 25f, m_ShapeRadius = 1f;
        private Vector3 m_ShapeRotation;
        private bool m_NoiseEnabled;
        private bool m_RotationEnabled, m_RotationSeparateAxes;
        private MinMaxCurve m_RotationX, m_RotationY, m_RotationZ = 0.7853982f;
        private bool m_CollisionEnabled;
        private ParticleSystemCollisionType m_CollisionType;
        private ParticleSystemCollisionMode m_CollisionMode;
        private ParticleSystemCollisionQuality m_CollisionQuality;
        private MinMaxCurve m_Bounce = 1f, m_Dampen, m_LifetimeLoss;
        // Run state: particles alive until m_AliveUntil (the longest start lifetime after the last emit).
        private bool m_Playing;
        private float m_PlayingUntil, m_AliveUntil;
        private int m_Count;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);

        /// <summary>
        /// All counted particles vanish together at one moment, unlike Unity, where each particle
        /// dies at the end of its own lifetime.
        /// </summary>
        public int particleCount => Time.time < m_AliveUntil ? m_Count : 0;
        public bool isPlaying => m_Playing && Time.time < m_PlayingUntil;
        public bool isEmitting => isPlaying && m_EmissionEnabled;
        public bool isStopped => !isPlaying && particleCount == 0;

        private static float Longest(MinMaxCurve c) => Mathf.Max(c.constantMin, c.constantMax);

        public void Emit(int count)
        {
            if (count <= 0) return;
            if (Time.time >= m_AliveUntil) m_Count = 0;
            m_Count = Mathf.Min(m_Count + count, m_MaxParticles);
            m_AliveUntil = Mathf.Max(m_AliveUntil, Time.time + Longest(m_StartLifetime));
        }

        /// <summary>
        /// Starts no emission. particleCount stays zero unless Emit is called, unlike Unity, which
        /// emits by rateOverTime and bursts while playing.
        /// </summary>
        public void Play(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.m_Playing = true;
                ps.m_PlayingUntil = ps.m_Loop ? float.PositiveInfinity : Time.time + ps.m_Duration + Longest(ps.m_StartLifetime);
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.m_Playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_Count = 0;
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren)) ps.m_Count = 0;
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            /// <summary>
            /// Only stored, since nothing starts the system when it wakes, unlike Unity, which
            /// plays it on awake when this is set.
            /// </summary>
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public bool startRotation3D { get => s.m_StartRotation3D; set => s.m_StartRotation3D = value; }
            public MinMaxCurve startRotationX { get => s.m_StartRotationX; set => s.m_StartRotationX = value; }
            public MinMaxCurve startRotationY { get => s.m_StartRotationY; set => s.m_StartRotationY = value; }
            public MinMaxCurve startRotationZ { get => s.m_StartRotationZ; set => s.m_StartRotationZ = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_GravityModifier; set => s.m_GravityModifier = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_EmissionEnabled; set => s.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_ShapeEnabled; set => s.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float angle { get => s.m_ShapeAngle; set => s.m_ShapeAngle = value; }
            public float radius { get => s.m_ShapeRadius; set => s.m_ShapeRadius = value; }
            public Vector3 rotation { get => s.m_ShapeRotation; set => s.m_ShapeRotation = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_NoiseEnabled; set => s.m_NoiseEnabled = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_RotationEnabled; set => s.m_RotationEnabled = value; }
            public bool separateAxes { get => s.m_RotationSeparateAxes; set => s.m_RotationSeparateAxes = value; }
            public MinMaxCurve x { get => s.m_RotationX; set => s.m_RotationX = value; }
            public MinMaxCurve y { get => s.m_RotationY; set => s.m_RotationY = value; }
            public MinMaxCurve z { get => s.m_RotationZ; set => s.m_RotationZ = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_CollisionEnabled; set => s.m_CollisionEnabled = value; }
            public ParticleSystemCollisionType type { get => s.m_CollisionType; set => s.m_CollisionType = value; }
            public ParticleSystemCollisionMode mode { get => s.m_CollisionMode; set => s.m_CollisionMode = value; }
            public ParticleSystemCollisionQuality quality { get => s.m_CollisionQuality; set => s.m_CollisionQuality = value; }
            public MinMaxCurve bounce { get => s.m_Bounce; set => s.m_Bounce = value; }
            public MinMaxCurve dampen { get => s.m_Dampen; set => s.m_Dampen = value; }
            public MinMaxCurve lifetimeLoss { get => s.m_LifetimeLoss; set => s.m_LifetimeLoss = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        private Mesh[] m_Meshes = new Mesh[0];
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Mesh mesh { get => m_Meshes.Length > 0 ? m_Meshes[0] : null; set => m_Meshes = new[] { value }; }
        public int meshCount => m_Meshes.Length;
        public void SetMeshes(Mesh[] meshes) => SetMeshes(meshes, meshes.Length);
        public void SetMeshes(Mesh[] meshes, int size) { m_Meshes = new Mesh[size]; System.Array.Copy(meshes, m_Meshes, size); }
        public int GetMeshes(Mesh[] meshes) { int n = System.Math.Min(meshes.Length, m_Meshes.Length); System.Array.Copy(m_Meshes, meshes, n); return n; }
        /// <summary>
        /// Bounds are always a zero-size box at the object's position, unlike Unity, where they
        /// enclose the live particles.
        /// </summary>
        internal override Mesh BoundsMesh => null;
    }
}
