/*
 * Stand-in for Unity's particle system (not Unity): ParticleSystem with the modules the plug-in sets, the MinMaxCurve,
 * MinMaxGradient, Burst and Particle value types, AnimationCurve and ParticleSystemRenderer. Every setting lives in
 * plain fields of the component and the module structs write through to it, as in Unity. A simple simulation runs
 * each frame (Engine.Ticked): while playing, particles are born at the emission rate plus bursts and by Emit, up to
 * main.maxParticles, from the shape, then move (start speed, gravity, velocity and force over lifetime, speed limit)
 * and die. Noise, orbits, rotation, size and colour over lifetime, collisions, sub-emitters and trails are settings
 * only. Nothing is rendered.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, MeshRenderer = 13, SkinnedMeshRenderer = 14, Rectangle = 18 }
    public enum ParticleSystemMeshShapeType { Vertex = 0, Edge = 1, Triangle = 2 }
    public enum ParticleSystemShapeMultiModeValue { Random = 0, Loop = 1, PingPong = 2, BurstSpread = 3 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemCustomData { Custom1 = 0, Custom2 = 1 }
    public enum ParticleSystemCustomDataMode { Disabled = 0, Vector = 1, Color = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, ByDepth = 4 }
    public enum ParticleSystemVertexStream { Position = 0, Normal = 1, Tangent = 2, Color = 3, UV = 4 }

    /// <summary>A curve through keys, evaluated linearly between them and clamped outside.</summary>
    public class AnimationCurve
    {
        readonly float[] times, values;
        AnimationCurve(float[] t, float[] v) { times = t; values = v; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new[] { timeStart, timeEnd }, new[] { valueStart, valueEnd });
        /// <summary>
        /// Internal here, where Unity's Evaluate is public, and linear between keys, where Unity
        /// follows each key's tangents; for curves from Linear, whose tangents are the slope
        /// between the two keys, both give the same value.
        /// </summary>
        internal float Evaluate(float time)
        {
            if (times.Length == 0) return 0f;
            if (time <= times[0]) return values[0];
            for (int i = 1; i < times.Length; i++)
                if (time <= times[i]) return Mathf.Lerp(values[i - 1], values[i], (time - times[i - 1]) / Mathf.Max(1e-6f, times[i] - times[i - 1]));
            return values[values.Length - 1];
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>A value that is a constant, a random value between two constants, or a curve times a multiplier.</summary>
        public struct MinMaxCurve
        {
            /// <summary>
            /// Only mode, constant and constantMax are public here, and there is no two-curve
            /// constructor; Unity's MinMaxCurve also exposes constantMin, curve, curveMin, curveMax
            /// and curveMultiplier.
            /// </summary>
            ParticleSystemCurveMode m_Mode; float m_CurveMultiplier, m_ConstantMin, m_ConstantMax; AnimationCurve m_CurveMax;
            public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMin = m_ConstantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public ParticleSystemCurveMode mode => m_Mode;
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            /// <summary>The module "...Multiplier" value: the constant in the constant modes, else the curve multiplier.</summary>
            internal float Scalar
            {
                get => m_Mode == ParticleSystemCurveMode.Constant || m_Mode == ParticleSystemCurveMode.TwoConstants ? m_ConstantMax : m_CurveMultiplier;
                set { if (m_Mode == ParticleSystemCurveMode.Constant || m_Mode == ParticleSystemCurveMode.TwoConstants) m_ConstantMax = value; else m_CurveMultiplier = value; }
            }
            /// <summary>The value at normalized time t; lerp picks between the two constants or curves.</summary>
            internal float Evaluate(float t, float lerp)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.Constant: return m_ConstantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerp);
                    default: return (m_CurveMax?.Evaluate(t) ?? 0f) * m_CurveMultiplier;
                }
            }
        }

        /// <summary>A colour, a random colour between two, or a gradient (or two). Gradients are copied in and out, so a system never shares one.</summary>
        public struct MinMaxGradient
        {
            ParticleSystemGradientMode m_Mode; Color m_ColorMin, m_ColorMax; Gradient m_GradientMin, m_GradientMax;
            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMin = m_ColorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public ParticleSystemGradientMode mode => m_Mode;
            public Color color => m_ColorMax;
            public Gradient gradient => m_GradientMax;
            internal MinMaxGradient Copied() { var c = this; c.m_GradientMin = Copy(m_GradientMin); c.m_GradientMax = Copy(m_GradientMax); return c; }
            static Gradient Copy(Gradient g)
            {
                if (g == null) return null;
                var c = new Gradient(); c.SetKeys((GradientColorKey[])g.colorKeys?.Clone(), (GradientAlphaKey[])g.alphaKeys?.Clone()); return c;
            }
            internal Color Evaluate(float t, float lerp)
            {
                switch (m_Mode)
                {
                    case ParticleSystemGradientMode.Color: return m_ColorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(m_ColorMin, m_ColorMax, lerp);
                    case ParticleSystemGradientMode.TwoGradients: return Color.Lerp(Sample(m_GradientMin, t), Sample(m_GradientMax, t), lerp);
                    case ParticleSystemGradientMode.RandomColor: return Sample(m_GradientMax, lerp);
                    default: return Sample(m_GradientMax, t);
                }
            }
            /// <summary>Blends the gradient's colour and alpha keys linearly at t.</summary>
            static Color Sample(Gradient g, float t)
            {
                if (g == null) return Color.white;
                GradientColorKey[] ck = g.colorKeys; GradientAlphaKey[] ak = g.alphaKeys;
                Color c = Color.white; float a = 1f;
                if (ck != null && ck.Length > 0)
                {
                    c = ck[ck.Length - 1].color;
                    if (t <= ck[0].time) c = ck[0].color;
                    else for (int i = 1; i < ck.Length; i++)
                        if (t <= ck[i].time) { c = Color.Lerp(ck[i - 1].color, ck[i].color, (t - ck[i - 1].time) / Mathf.Max(1e-6f, ck[i].time - ck[i - 1].time)); break; }
                }
                if (ak != null && ak.Length > 0)
                {
                    a = ak[ak.Length - 1].alpha;
                    if (t <= ak[0].time) a = ak[0].alpha;
                    else for (int i = 1; i < ak.Length; i++)
                        if (t <= ak[i].time) { a = Mathf.Lerp(ak[i - 1].alpha, ak[i].alpha, (t - ak[i - 1].time) / Mathf.Max(1e-6f, ak[i].time - ak[i - 1].time)); break; }
                }
                c.a = a; return c;
            }
        }

        /// <summary>A burst of count particles at time into the cycle, repeated cycleCount times (0 = for the whole cycle) every repeatInterval.</summary>
        public struct Burst
        {
            /// <summary>
            /// There are no constructors, though Unity's Burst can be built from a time and a count
            /// (with cycles and an interval); here each field is set through its property, and a
            /// default Burst has count 0, one cycle and probability 1.
            /// </summary>
            float m_Time, m_RepeatInterval, m_InvProbability; MinMaxCurve m_Count; int m_RepeatCount;
            public float time { get => m_Time; set => m_Time = value; }
            public MinMaxCurve count { get => m_Count; set => m_Count = value; }
            public int cycleCount { get => m_RepeatCount + 1; set => m_RepeatCount = value - 1; }
            public float repeatInterval { get => m_RepeatInterval; set => m_RepeatInterval = value; }
            public float probability { get => 1f - m_InvProbability; set => m_InvProbability = 1f - Mathf.Clamp01(value); }
        }

        /// <summary>One particle, in the system's simulation space.</summary>
        public struct Particle
        {
            /// <summary>
            /// Only these fields are kept; Unity's Particle also has rotation, rotation3D,
            /// angularVelocity, startSize3D and axisOfRotation.
            /// </summary>
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
        }

        // ---- settings, kept in plain value-type fields (object references at top level, so Instantiate remaps them) ----
        internal struct MainData
        {
            public float duration, simulationSpeed; public bool loop, prewarm, playOnAwake, startSize3D, startRotation3D; public int maxParticles;
            public MinMaxCurve startDelay, startLifetime, startSpeed, startSize, startSizeX, startSizeY, startSizeZ, startRotation, startRotationX, startRotationY, startRotationZ, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace; public ParticleSystemScalingMode scalingMode; public ParticleSystemStopAction stopAction; public ParticleSystemCullingMode cullingMode;
        }
        internal struct EmissionData { public bool enabled; public MinMaxCurve rateOverTime, rateOverDistance; }
        internal struct ShapeData
        {
            public bool enabled, alignToDirection, useMeshColors, useMeshMaterialIndex; public ParticleSystemShapeType shapeType;
            public float angle, radius, radiusThickness, arc, length, randomDirectionAmount, sphericalDirectionAmount, randomPositionAmount, normalOffset;
            public Vector3 position, rotation, scale; public ParticleSystemMeshShapeType meshShapeType; public ParticleSystemShapeMultiModeValue meshSpawnMode;
        }
        internal struct VelocityData { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z, orbitalX, orbitalY, orbitalZ, orbitalOffsetX, orbitalOffsetY, orbitalOffsetZ, radial, speedModifier; }
        internal struct ForceData { public bool enabled, randomized; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        internal struct AxesData { public bool enabled, separateAxes; public MinMaxCurve x, y, z; }
        internal struct ColorData { public bool enabled; public MinMaxGradient color; }
        internal struct NoiseData
        {
            public bool enabled, separateAxes, damping; public MinMaxCurve strengthX, strengthY, strengthZ, scrollSpeed; public float frequency, octaveMultiplier, octaveScale;
            public int octaveCount; public ParticleSystemNoiseQuality quality;
        }
        internal struct LimitData { public bool enabled, separateAxes; public MinMaxCurve limitX, limitY, limitZ, drag; public float dampen; public ParticleSystemSimulationSpace space; }
        internal struct SheetData
        {
            public bool enabled; public ParticleSystemAnimationMode mode; public int numTilesX, numTilesY, cycleCount, rowIndex; public ParticleSystemAnimationType animation;
            public MinMaxCurve frameOverTime, startFrame;
        }
        internal struct TrailData { public bool enabled; public MinMaxCurve lifetime, widthOverTrail; }

        internal MainData mainData;
        internal EmissionData emissionData;
        internal Burst[] bursts = new Burst[0];
        internal ShapeData shapeData;
        internal Mesh shapeMesh; internal MeshRenderer shapeMeshRenderer; internal SkinnedMeshRenderer shapeSkinnedMeshRenderer; internal Texture2D shapeTexture;
        internal VelocityData velocityData;
        internal ForceData forceData;
        internal ColorData colorData, colorBySpeedData;
        internal AxesData sizeData, rotationData;
        internal NoiseData noiseData;
        internal LimitData limitData;
        internal SheetData sheetData;
        internal List<Sprite> sheetSprites = new List<Sprite>();
        internal bool customEnabled;
        internal ParticleSystemCustomDataMode[] customModes = new ParticleSystemCustomDataMode[2];
        internal MinMaxGradient[] customColors = { new MinMaxGradient(Color.white), new MinMaxGradient(Color.white) };
        internal int[] customComponents = new int[2];
        internal MinMaxCurve[] customVectors = new MinMaxCurve[8];
        internal bool collisionEnabled, triggerEnabled, subEmittersEnabled, lightsEnabled, inheritVelocityEnabled, externalForcesEnabled;
        internal TrailData trailData;

        // ---- runtime state ----
        enum State { Stopped, Playing, Paused }
        State state;
        bool emitting, activeSeen;
        float cycleTime, delayLeft, rateCarry;
        uint rng;
        internal List<Particle> particles = new List<Particle>();

        static readonly List<ParticleSystem> live = new List<ParticleSystem>();
        static uint nextSeed = 0x9E3779B9u;
        static ParticleSystem() { Engine.Ticked += TickAll; }

        ParticleSystem()
        {
            mainData = new MainData
            {
                duration = 5f, loop = true, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f,
                startColor = Color.white, simulationSpeed = 1f, playOnAwake = true, maxParticles = 1000, scalingMode = ParticleSystemScalingMode.Local
            };
            emissionData = new EmissionData { enabled = true, rateOverTime = 10f };
            shapeData = new ShapeData { enabled = true, shapeType = ParticleSystemShapeType.Cone, angle = 25f, radius = 1f, radiusThickness = 1f, arc = 360f, length = 5f, scale = Vector3.one, meshShapeType = ParticleSystemMeshShapeType.Vertex };
            velocityData = new VelocityData { speedModifier = 1f };
            colorData = new ColorData { color = Color.white };
            colorBySpeedData = new ColorData { color = Color.white };
            sizeData = new AxesData { x = 1f, y = 1f, z = 1f };
            rotationData = new AxesData { z = 0.7853982f };
            noiseData = new NoiseData { strengthX = 1f, strengthY = 1f, strengthZ = 1f, frequency = 0.5f, damping = true, octaveCount = 1, octaveMultiplier = 0.5f, octaveScale = 2f, quality = ParticleSystemNoiseQuality.High };
            limitData = new LimitData { limitX = 1f, limitY = 1f, limitZ = 1f, dampen = 1f };
            sheetData = new SheetData { numTilesX = 1, numTilesY = 1, cycleCount = 1, frameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f)) };
            trailData = new TrailData { lifetime = 1f, widthOverTrail = 1f };
            Seed();
            live.Add(this);
        }

        /// <summary>
        /// Seeds come from a static counter in creation order, so the same creation order yields
        /// the same random sequences on every run; Unity, with its default useAutoRandomSeed, draws
        /// a fresh seed each time a system plays, and this stub has no randomSeed or
        /// useAutoRandomSeed settings.
        /// </summary>
        void Seed() { rng = nextSeed; nextSeed = nextSeed * 747796405u + 2891336453u; if (rng == 0) rng = 1; }

        /// <summary>A copy made by Instantiate starts afresh: no particles, stopped, and playing on awake if its object is active.</summary>
        protected internal override void OnCopied()
        {
            particles = new List<Particle>(); state = State.Stopped; emitting = false; activeSeen = false; cycleTime = delayLeft = rateCarry = 0f;
            Seed(); live.Add(this); Settle();
        }

        /// <summary>playOnAwake: a system plays when its object is (or becomes) active, checked on any use and every frame.</summary>
        void Settle()
        {
            if (go == null || destroyed) return;
            bool active = go.activeInHierarchy;
            if (active && !activeSeen && mainData.playOnAwake && state != State.Playing) PlaySelf();
            activeSeen = active;
        }

        // ---- modules ----
        public MainModule main { get { Settle(); return new MainModule(this); } }
        public EmissionModule emission { get { Settle(); return new EmissionModule(this); } }
        public ShapeModule shape { get { Settle(); return new ShapeModule(this); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { Settle(); return new VelocityOverLifetimeModule(this); } }
        public ForceOverLifetimeModule forceOverLifetime { get { Settle(); return new ForceOverLifetimeModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { Settle(); return new ColorOverLifetimeModule(this); } }
        public ColorBySpeedModule colorBySpeed { get { Settle(); return new ColorBySpeedModule(this); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { Settle(); return new SizeOverLifetimeModule(this); } }
        public RotationOverLifetimeModule rotationOverLifetime { get { Settle(); return new RotationOverLifetimeModule(this); } }
        public NoiseModule noise { get { Settle(); return new NoiseModule(this); } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { Settle(); return new LimitVelocityOverLifetimeModule(this); } }
        public TextureSheetAnimationModule textureSheetAnimation { get { Settle(); return new TextureSheetAnimationModule(this); } }
        public CustomDataModule customData { get { Settle(); return new CustomDataModule(this); } }
        public CollisionModule collision { get { Settle(); return new CollisionModule(this); } }
        public TriggerModule trigger { get { Settle(); return new TriggerModule(this); } }
        public SubEmittersModule subEmitters { get { Settle(); return new SubEmittersModule(this); } }
        public LightsModule lights { get { Settle(); return new LightsModule(this); } }
        public TrailModule trails { get { Settle(); return new TrailModule(this); } }
        public InheritVelocityModule inheritVelocity { get { Settle(); return new InheritVelocityModule(this); } }
        public ExternalForcesModule externalForces { get { Settle(); return new ExternalForcesModule(this); } }

        public struct MainModule
        {
            readonly ParticleSystem ps; internal MainModule(ParticleSystem p) { ps = p; }
            /// <summary>
            /// A new duration is taken at any time (no shorter than 0.05 s); Unity refuses to
            /// change the duration while the system is still playing and logs an error.
            /// </summary>
            public float duration { get => ps.mainData.duration; set => ps.mainData.duration = Mathf.Max(0.05f, value); }
            public bool loop { get => ps.mainData.loop; set => ps.mainData.loop = value; }
            public bool prewarm { get => ps.mainData.prewarm; set => ps.mainData.prewarm = value; }
            public MinMaxCurve startDelay { get => ps.mainData.startDelay; set => ps.mainData.startDelay = value; }
            public MinMaxCurve startLifetime { get => ps.mainData.startLifetime; set => ps.mainData.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.mainData.startSpeed; set => ps.mainData.startSpeed = value; }
            public bool startSize3D { get => ps.mainData.startSize3D; set => ps.mainData.startSize3D = value; }
            public MinMaxCurve startSize { get => ps.mainData.startSizeX; set => ps.mainData.startSize = ps.mainData.startSizeX = value; }
            /// <summary>The start size's constant (for constant sizes) or curve multiplier.</summary>
            public float startSizeMultiplier { get => ps.mainData.startSizeX.Scalar; set { ps.mainData.startSizeX.Scalar = value; ps.mainData.startSize = ps.mainData.startSizeX; } }
            public MinMaxCurve startSizeX { get => ps.mainData.startSizeX; set => ps.mainData.startSize = ps.mainData.startSizeX = value; }
            public MinMaxCurve startSizeY { get => ps.mainData.startSizeY; set => ps.mainData.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => ps.mainData.startSizeZ; set => ps.mainData.startSizeZ = value; }
            public bool startRotation3D { get => ps.mainData.startRotation3D; set => ps.mainData.startRotation3D = value; }
            public MinMaxCurve startRotation { get => ps.mainData.startRotationZ; set => ps.mainData.startRotation = ps.mainData.startRotationZ = value; }
            public MinMaxCurve startRotationX { get => ps.mainData.startRotationX; set => ps.mainData.startRotationX = value; }
            public MinMaxCurve startRotationY { get => ps.mainData.startRotationY; set => ps.mainData.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => ps.mainData.startRotationZ; set => ps.mainData.startRotation = ps.mainData.startRotationZ = value; }
            public MinMaxGradient startColor { get => ps.mainData.startColor.Copied(); set => ps.mainData.startColor = value.Copied(); }
            public MinMaxCurve gravityModifier { get => ps.mainData.gravityModifier; set => ps.mainData.gravityModifier = value; }
            public float simulationSpeed { get => ps.mainData.simulationSpeed; set => ps.mainData.simulationSpeed = value; }
            /// <summary>
            /// Custom is simulated as Local, since only World is tested; Unity uses a
            /// customSimulationSpace transform for Custom, which this stub does not have.
            /// </summary>
            public ParticleSystemSimulationSpace simulationSpace { get => ps.mainData.simulationSpace; set => ps.mainData.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.mainData.scalingMode; set => ps.mainData.scalingMode = value; }
            public bool playOnAwake { get => ps.mainData.playOnAwake; set => ps.mainData.playOnAwake = value; }
            public int maxParticles { get => ps.mainData.maxParticles; set => ps.mainData.maxParticles = Math.Max(0, value); }
            public ParticleSystemStopAction stopAction { get => ps.mainData.stopAction; set => ps.mainData.stopAction = value; }
            /// <summary>
            /// This is stored only, and nothing is culled, so a playing system advances every frame
            /// while its object is active; in Unity the Automatic and Pause modes can stop
            /// simulating a system that is off screen.
            /// </summary>
            public ParticleSystemCullingMode cullingMode { get => ps.mainData.cullingMode; set => ps.mainData.cullingMode = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps; internal EmissionModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.emissionData.enabled; set => ps.emissionData.enabled = value; }
            public MinMaxCurve rateOverTime { get => ps.emissionData.rateOverTime; set => ps.emissionData.rateOverTime = value; }
            /// <summary>The rate's constant (for constant rates) or curve multiplier.</summary>
            public float rateOverTimeMultiplier { get => ps.emissionData.rateOverTime.Scalar; set => ps.emissionData.rateOverTime.Scalar = value; }
            /// <summary>
            /// This is stored only, because Advance emits by time and bursts and never by distance
            /// moved; Unity emits rateOverDistance particles per unit the system travels.
            /// </summary>
            public MinMaxCurve rateOverDistance { get => ps.emissionData.rateOverDistance; set => ps.emissionData.rateOverDistance = value; }
            public int burstCount => ps.bursts.Length;
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, ps.bursts.Length); Array.Copy(ps.bursts, bursts, n); return n; }
            public void SetBursts(Burst[] bursts) => ps.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps; internal ShapeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.shapeData.enabled; set => ps.shapeData.enabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.shapeData.shapeType; set => ps.shapeData.shapeType = value; }
            public float angle { get => ps.shapeData.angle; set => ps.shapeData.angle = value; }
            public float radius { get => ps.shapeData.radius; set => ps.shapeData.radius = value; }
            public float radiusThickness { get => ps.shapeData.radiusThickness; set => ps.shapeData.radiusThickness = value; }
            public float arc { get => ps.shapeData.arc; set => ps.shapeData.arc = value; }
            public float length { get => ps.shapeData.length; set => ps.shapeData.length = value; }
            public Vector3 position { get => ps.shapeData.position; set => ps.shapeData.position = value; }
            public Vector3 rotation { get => ps.shapeData.rotation; set => ps.shapeData.rotation = value; }
            public Vector3 scale { get => ps.shapeData.scale; set => ps.shapeData.scale = value; }
            public Mesh mesh { get => ps.shapeMesh; set => ps.shapeMesh = value; }
            public MeshRenderer meshRenderer { get => ps.shapeMeshRenderer; set => ps.shapeMeshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => ps.shapeSkinnedMeshRenderer; set => ps.shapeSkinnedMeshRenderer = value; }
            public Texture2D texture { get => ps.shapeTexture; set => ps.shapeTexture = value; }
            public ParticleSystemMeshShapeType meshShapeType { get => ps.shapeData.meshShapeType; set => ps.shapeData.meshShapeType = value; }
            public ParticleSystemShapeMultiModeValue meshSpawnMode { get => ps.shapeData.meshSpawnMode; set => ps.shapeData.meshSpawnMode = value; }
            public float normalOffset { get => ps.shapeData.normalOffset; set => ps.shapeData.normalOffset = value; }
            public float randomDirectionAmount { get => ps.shapeData.randomDirectionAmount; set => ps.shapeData.randomDirectionAmount = value; }
            public float sphericalDirectionAmount { get => ps.shapeData.sphericalDirectionAmount; set => ps.shapeData.sphericalDirectionAmount = value; }
            public float randomPositionAmount { get => ps.shapeData.randomPositionAmount; set => ps.shapeData.randomPositionAmount = value; }
            public bool alignToDirection { get => ps.shapeData.alignToDirection; set => ps.shapeData.alignToDirection = value; }
            public bool useMeshColors { get => ps.shapeData.useMeshColors; set => ps.shapeData.useMeshColors = value; }
            public bool useMeshMaterialIndex { get => ps.shapeData.useMeshMaterialIndex; set => ps.shapeData.useMeshMaterialIndex = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps; internal VelocityOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.velocityData.enabled; set => ps.velocityData.enabled = value; }
            public ParticleSystemSimulationSpace space { get => ps.velocityData.space; set => ps.velocityData.space = value; }
            public MinMaxCurve x { get => ps.velocityData.x; set => ps.velocityData.x = value; }
            public MinMaxCurve y { get => ps.velocityData.y; set => ps.velocityData.y = value; }
            public MinMaxCurve z { get => ps.velocityData.z; set => ps.velocityData.z = value; }
            public MinMaxCurve orbitalX { get => ps.velocityData.orbitalX; set => ps.velocityData.orbitalX = value; }
            public MinMaxCurve orbitalY { get => ps.velocityData.orbitalY; set => ps.velocityData.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => ps.velocityData.orbitalZ; set => ps.velocityData.orbitalZ = value; }
            public MinMaxCurve orbitalOffsetX { get => ps.velocityData.orbitalOffsetX; set => ps.velocityData.orbitalOffsetX = value; }
            public MinMaxCurve orbitalOffsetY { get => ps.velocityData.orbitalOffsetY; set => ps.velocityData.orbitalOffsetY = value; }
            public MinMaxCurve orbitalOffsetZ { get => ps.velocityData.orbitalOffsetZ; set => ps.velocityData.orbitalOffsetZ = value; }
            public MinMaxCurve radial { get => ps.velocityData.radial; set => ps.velocityData.radial = value; }
            public MinMaxCurve speedModifier { get => ps.velocityData.speedModifier; set => ps.velocityData.speedModifier = value; }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem ps; internal ForceOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.forceData.enabled; set => ps.forceData.enabled = value; }
            public ParticleSystemSimulationSpace space { get => ps.forceData.space; set => ps.forceData.space = value; }
            public MinMaxCurve x { get => ps.forceData.x; set => ps.forceData.x = value; }
            public MinMaxCurve y { get => ps.forceData.y; set => ps.forceData.y = value; }
            public MinMaxCurve z { get => ps.forceData.z; set => ps.forceData.z = value; }
            public bool randomized { get => ps.forceData.randomized; set => ps.forceData.randomized = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps; internal ColorOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.colorData.enabled; set => ps.colorData.enabled = value; }
            public MinMaxGradient color { get => ps.colorData.color.Copied(); set => ps.colorData.color = value.Copied(); }
        }

        public struct ColorBySpeedModule
        {
            readonly ParticleSystem ps; internal ColorBySpeedModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.colorBySpeedData.enabled; set => ps.colorBySpeedData.enabled = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps; internal SizeOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.sizeData.enabled; set => ps.sizeData.enabled = value; }
            public bool separateAxes { get => ps.sizeData.separateAxes; set => ps.sizeData.separateAxes = value; }
            public MinMaxCurve size { get => ps.sizeData.x; set => ps.sizeData.x = value; }
            public MinMaxCurve x { get => ps.sizeData.x; set => ps.sizeData.x = value; }
            public MinMaxCurve y { get => ps.sizeData.y; set => ps.sizeData.y = value; }
            public MinMaxCurve z { get => ps.sizeData.z; set => ps.sizeData.z = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem ps; internal RotationOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.rotationData.enabled; set => ps.rotationData.enabled = value; }
            public bool separateAxes { get => ps.rotationData.separateAxes; set => ps.rotationData.separateAxes = value; }
            public MinMaxCurve x { get => ps.rotationData.x; set => ps.rotationData.x = value; }
            public MinMaxCurve y { get => ps.rotationData.y; set => ps.rotationData.y = value; }
            public MinMaxCurve z { get => ps.rotationData.z; set => ps.rotationData.z = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem ps; internal NoiseModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.noiseData.enabled; set => ps.noiseData.enabled = value; }
            public bool separateAxes { get => ps.noiseData.separateAxes; set => ps.noiseData.separateAxes = value; }
            public MinMaxCurve strength { get => ps.noiseData.strengthX; set => ps.noiseData.strengthX = value; }
            public MinMaxCurve strengthX { get => ps.noiseData.strengthX; set => ps.noiseData.strengthX = value; }
            public MinMaxCurve strengthY { get => ps.noiseData.strengthY; set => ps.noiseData.strengthY = value; }
            public MinMaxCurve strengthZ { get => ps.noiseData.strengthZ; set => ps.noiseData.strengthZ = value; }
            public float frequency { get => ps.noiseData.frequency; set => ps.noiseData.frequency = value; }
            public MinMaxCurve scrollSpeed { get => ps.noiseData.scrollSpeed; set => ps.noiseData.scrollSpeed = value; }
            public bool damping { get => ps.noiseData.damping; set => ps.noiseData.damping = value; }
            public int octaveCount { get => ps.noiseData.octaveCount; set => ps.noiseData.octaveCount = value; }
            public float octaveMultiplier { get => ps.noiseData.octaveMultiplier; set => ps.noiseData.octaveMultiplier = value; }
            public float octaveScale { get => ps.noiseData.octaveScale; set => ps.noiseData.octaveScale = value; }
            public ParticleSystemNoiseQuality quality { get => ps.noiseData.quality; set => ps.noiseData.quality = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem ps; internal LimitVelocityOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.limitData.enabled; set => ps.limitData.enabled = value; }
            public bool separateAxes { get => ps.limitData.separateAxes; set => ps.limitData.separateAxes = value; }
            public MinMaxCurve limit { get => ps.limitData.limitX; set => ps.limitData.limitX = value; }
            public MinMaxCurve limitX { get => ps.limitData.limitX; set => ps.limitData.limitX = value; }
            public MinMaxCurve limitY { get => ps.limitData.limitY; set => ps.limitData.limitY = value; }
            public MinMaxCurve limitZ { get => ps.limitData.limitZ; set => ps.limitData.limitZ = value; }
            public float dampen { get => ps.limitData.dampen; set => ps.limitData.dampen = value; }
            public MinMaxCurve drag { get => ps.limitData.drag; set => ps.limitData.drag = value; }
            public ParticleSystemSimulationSpace space { get => ps.limitData.space; set => ps.limitData.space = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem ps; internal TextureSheetAnimationModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.sheetData.enabled; set => ps.sheetData.enabled = value; }
            public ParticleSystemAnimationMode mode { get => ps.sheetData.mode; set => ps.sheetData.mode = value; }
            public int numTilesX { get => ps.sheetData.numTilesX; set => ps.sheetData.numTilesX = value; }
            public int numTilesY { get => ps.sheetData.numTilesY; set => ps.sheetData.numTilesY = value; }
            public ParticleSystemAnimationType animation { get => ps.sheetData.animation; set => ps.sheetData.animation = value; }
            public MinMaxCurve frameOverTime { get => ps.sheetData.frameOverTime; set => ps.sheetData.frameOverTime = value; }
            public MinMaxCurve startFrame { get => ps.sheetData.startFrame; set => ps.sheetData.startFrame = value; }
            public int cycleCount { get => ps.sheetData.cycleCount; set => ps.sheetData.cycleCount = value; }
            public int rowIndex { get => ps.sheetData.rowIndex; set => ps.sheetData.rowIndex = value; }
            public int spriteCount => ps.sheetSprites.Count;
            public Sprite GetSprite(int index) => ps.sheetSprites[index];
            public void AddSprite(Sprite sprite) => ps.sheetSprites.Add(sprite);
        }

        public struct CustomDataModule
        {
            readonly ParticleSystem ps; internal CustomDataModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.customEnabled; set => ps.customEnabled = value; }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => ps.customModes[(int)stream];
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => ps.customModes[(int)stream] = mode;
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => ps.customColors[(int)stream].Copied();
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => ps.customColors[(int)stream] = gradient.Copied();
            public int GetVectorComponentCount(ParticleSystemCustomData stream) => ps.customComponents[(int)stream];
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => ps.customComponents[(int)stream] = Mathf.Clamp(count, 0, 4);
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) => ps.customVectors[(int)stream * 4 + component];
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => ps.customVectors[(int)stream * 4 + component] = curve;
        }

        public struct CollisionModule
        {
            readonly ParticleSystem ps; internal CollisionModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.collisionEnabled; set => ps.collisionEnabled = value; }
        }

        public struct TriggerModule
        {
            readonly ParticleSystem ps; internal TriggerModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.triggerEnabled; set => ps.triggerEnabled = value; }
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem ps; internal SubEmittersModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.subEmittersEnabled; set => ps.subEmittersEnabled = value; }
        }

        public struct LightsModule
        {
            readonly ParticleSystem ps; internal LightsModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.lightsEnabled; set => ps.lightsEnabled = value; }
        }

        public struct InheritVelocityModule
        {
            readonly ParticleSystem ps; internal InheritVelocityModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.inheritVelocityEnabled; set => ps.inheritVelocityEnabled = value; }
        }

        public struct ExternalForcesModule
        {
            readonly ParticleSystem ps; internal ExternalForcesModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.externalForcesEnabled; set => ps.externalForcesEnabled = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem ps; internal TrailModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.trailData.enabled; set => ps.trailData.enabled = value; }
            public MinMaxCurve lifetime { get => ps.trailData.lifetime; set => ps.trailData.lifetime = value; }
            public MinMaxCurve widthOverTrail { get => ps.trailData.widthOverTrail; set => ps.trailData.widthOverTrail = value; }
        }

        // ---- state ----
        public bool isPlaying { get { Settle(); return state == State.Playing; } }
        public int particleCount { get { Settle(); return particles.Count; } }
        /// <summary>Playback position within the current cycle, in seconds.</summary>
        public float time { get { Settle(); return cycleTime; } set => cycleTime = Mathf.Clamp(value, 0f, mainData.duration); }

        List<ParticleSystem> Targets(bool withChildren)
        {
            var list = new List<ParticleSystem>();
            if (withChildren && go != null) GetComponentsInChildren(true, list); else list.Add(this);
            return list;
        }

        public void Play(bool withChildren = true) { foreach (ParticleSystem p in Targets(withChildren)) { p.Settle(); p.PlaySelf(); } }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Targets(withChildren))
            {
                p.Settle();
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    p.particles.Clear(); p.emitting = false; p.state = State.Stopped; p.cycleTime = 0f;
                }
                else if (p.state != State.Stopped)
                {
                    p.emitting = false;
                    if (p.particles.Count == 0) p.Finish();
                }
            }
        }

        public void Clear(bool withChildren = true) { foreach (ParticleSystem p in Targets(withChildren)) { p.Settle(); p.particles.Clear(); } }

        public void Pause(bool withChildren = true) { foreach (ParticleSystem p in Targets(withChildren)) { p.Settle(); if (p.state == State.Playing) p.state = State.Paused; } }

        /// <summary>Fast-forwards by t seconds (after restarting, if asked) and leaves the system paused, as Unity does.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (ParticleSystem p in Targets(withChildren))
            {
                p.Settle();
                if (restart) { p.particles.Clear(); p.state = State.Stopped; }
                if (p.state != State.Playing) p.PlaySelf();
                float step = fixedTimeStep ? Time.fixedDeltaTime : 1f / 30f;
                for (float left = t; left > 1e-6f; left -= step) p.Advance(Mathf.Min(step, left) * p.mainData.simulationSpeed);
                if (p.state == State.Playing) p.state = State.Paused;
            }
        }

        /// <summary>Emits count particles now (a stopped system then simulates them without starting its own emission).</summary>
        public void Emit(int count)
        {
            Settle();
            if (state == State.Stopped) { state = State.Playing; emitting = false; }
            Spawn(count);
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);
        public int GetParticles(Particle[] particles, int size, int offset)
        {
            Settle();
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), this.particles.Count - offset));
            for (int i = 0; i < n; i++) particles[i] = this.particles[offset + i];
            return n;
        }

        /// <summary>Replaces the live particles with the first size entries; entries without remaining lifetime are dropped.</summary>
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);
        public void SetParticles(Particle[] particles, int size)
        {
            Settle();
            this.particles.Clear();
            for (int i = 0; i < Math.Min(size, particles.Length) && this.particles.Count < mainData.maxParticles; i++)
                if (particles[i].remainingLifetime > 0f) this.particles.Add(particles[i]);
            if (this.particles.Count > 0 && state == State.Stopped) { state = State.Playing; emitting = false; }
        }
        /// <summary>Overwrites size live particles from index offset on.</summary>
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            Settle();
            for (int i = 0; i < size && i < particles.Length && offset + i < this.particles.Count; i++) this.particles[offset + i] = particles[i];
            this.particles.RemoveAll(p => p.remainingLifetime <= 0f);
        }

        // ---- simulation ----
        void PlaySelf()
        {
            if (state == State.Paused) { state = State.Playing; return; }
            if (state == State.Playing && emitting) return;
            state = State.Playing; emitting = true; cycleTime = 0f; rateCarry = 0f;
            delayLeft = mainData.startDelay.Evaluate(0f, Next01());
            if (mainData.prewarm && mainData.loop)
            {
                delayLeft = 0f;
                for (float left = mainData.duration; left > 1e-6f; left -= 0.05f) Advance(Mathf.Min(0.05f, left));
            }
        }

        /// <summary>The system has stopped and its last particle died: it is stopped, and its stop action runs.</summary>
        void Finish()
        {
            state = State.Stopped; emitting = false; cycleTime = 0f;
            if (mainData.stopAction == ParticleSystemStopAction.Disable) go.SetActive(false);
            else if (mainData.stopAction == ParticleSystemStopAction.Destroy) Destroy(go);
            else if (mainData.stopAction == ParticleSystemStopAction.Callback)
                foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>()) if (b.isActiveAndEnabled) Engine.Send(b, "OnParticleSystemStopped");
        }

        static void TickAll(float seconds)
        {
            foreach (ParticleSystem p in live.ToArray())
            {
                if (p.destroyed || (p.go != null && !p.go)) { live.Remove(p); continue; }
                if (p.go == null) continue;
                p.Settle();
                if (!p.go.activeInHierarchy || p.state != State.Playing) continue;
                p.Advance(seconds * p.mainData.simulationSpeed);
            }
        }

        void Advance(float dt)
        {
            if (dt <= 0f) return;
            Age(dt);
            float left = dt, duration = Mathf.Max(0.05f, mainData.duration);
            while (emitting && left > 1e-7f)
            {
                if (delayLeft > 0f) { float d = Mathf.Min(delayLeft, left); delayLeft -= d; left -= d; continue; }
                float step = Mathf.Min(left, duration - cycleTime);
                if (emissionData.enabled)
                {
                    rateCarry += Mathf.Max(0f, emissionData.rateOverTime.Evaluate(cycleTime / duration, 0.5f)) * step;
                    int n = (int)(rateCarry + 1e-4f); rateCarry -= n; Spawn(n);
                    FireBursts(cycleTime, cycleTime + step, duration);
                }
                cycleTime += step; left -= step;
                if (cycleTime >= duration - 1e-6f)
                {
                    if (mainData.loop) cycleTime = 0f;
                    else { cycleTime = duration; emitting = false; }
                }
            }
            if (!emitting && particles.Count == 0 && state == State.Playing) Finish();
        }

        /// <summary>Bursts (and their repeats) whose time falls in [from, to) of the cycle.</summary>
        void FireBursts(float from, float to, float duration)
        {
            foreach (Burst b in bursts)
            {
                int cycles = b.cycleCount <= 0 ? int.MaxValue : b.cycleCount;
                for (int k = 0; k < cycles; k++)
                {
                    float at = b.time + k * Mathf.Max(0.01f, b.repeatInterval);
                    if (at >= to || at >= duration) break;
                    if (at >= from && Next01() <= b.probability) Spawn(Mathf.RoundToInt(b.count.Evaluate(at / duration, Next01())));
                }
            }
        }

        void Age(float dt)
        {
            bool world = mainData.simulationSpace == ParticleSystemSimulationSpace.World;
            Quaternion toSim = world || transform == null ? Quaternion.identity : Quaternion.Inverse(transform.rotation);
            // Gravity is a fixed 9.81 downwards along world Y, turned into local axes for local
            // simulation; Unity scales Physics.gravity, so changes to that have no effect here.
            Vector3 gravity = toSim * new Vector3(0f, -9.81f, 0f);
            float duration = Mathf.Max(0.05f, mainData.duration);
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { particles.RemoveAt(i); continue; }
                float age = 1f - p.remainingLifetime / Mathf.Max(1e-6f, p.startLifetime), lerp = (p.randomSeed & 0xFFFF) / 65535f;
                Vector3 v = p.velocity + gravity * mainData.gravityModifier.Evaluate(cycleTime / duration, lerp) * dt;
                // forceData.randomized is ignored, so the force is the curve value at this
                // particle's fixed lerp; with randomized set, Unity picks a new value between the
                // two each frame.
                if (forceData.enabled) v += InSim(new Vector3(forceData.x.Evaluate(age, lerp), forceData.y.Evaluate(age, lerp), forceData.z.Evaluate(age, lerp)), forceData.space) * dt;
                if (limitData.enabled)
                {
                    // Only limitX is used, even with separateAxes, and drag and limitData.space
                    // are not applied; Unity limits each axis separately when separateAxes is set
                    // and applies drag.
                    float limit = limitData.limitX.Evaluate(age, lerp), speed = v.magnitude;
                    if (speed > limit && speed > 0f) v *= Mathf.Lerp(speed, limit, limitData.dampen) / speed;
                }
                p.velocity = v;
                Vector3 extra = Vector3.zero;
                // Only the linear x, y and z velocities and speedModifier are applied; the stored
                // radial velocity never pushes particles outward as it does in Unity.
                if (velocityData.enabled)
                    extra = InSim(new Vector3(velocityData.x.Evaluate(age, lerp), velocityData.y.Evaluate(age, lerp), velocityData.z.Evaluate(age, lerp)), velocityData.space)
                        * velocityData.speedModifier.Evaluate(age, lerp);
                p.position += (v + extra) * dt;
                particles[i] = p;
            }
        }

        /// <summary>A direction given in the given space, expressed in the simulation space.</summary>
        Vector3 InSim(Vector3 v, ParticleSystemSimulationSpace space)
        {
            bool world = mainData.simulationSpace == ParticleSystemSimulationSpace.World;
            if (transform == null || (space == ParticleSystemSimulationSpace.World) == world) return v;
            return world ? transform.rotation * v : Quaternion.Inverse(transform.rotation) * v;
        }

        void Spawn(int count)
        {
            float duration = Mathf.Max(0.05f, mainData.duration), t = cycleTime / duration;
            for (int i = 0; i < count && particles.Count < mainData.maxParticles; i++)
            {
                uint seed = NextUInt();
                float lerp = (seed & 0xFFFF) / 65535f;
                ShapePoint(out Vector3 pos, out Vector3 dir);
                Vector3 vel = dir * mainData.startSpeed.Evaluate(t, Next01());
                if (mainData.simulationSpace == ParticleSystemSimulationSpace.World && transform != null)
                {
                    Transform tr = transform;
                    pos = mainData.scalingMode == ParticleSystemScalingMode.Local ? tr.position + tr.rotation * Vector3.Scale(tr.localScale, pos) : tr.TransformPoint(pos);
                    vel = tr.rotation * vel;
                }
                float life = Mathf.Max(1e-4f, mainData.startLifetime.Evaluate(t, Next01()));
                particles.Add(new Particle
                {
                    position = pos, velocity = vel, remainingLifetime = life, startLifetime = life, randomSeed = seed,
                    startSize = (mainData.startSize3D ? mainData.startSizeX : mainData.startSize).Evaluate(t, Next01()),
                    startColor = mainData.startColor.Evaluate(t, lerp)
                });
            }
        }

        /// <summary>A birth point and direction from the shape module, in the system's local space.</summary>
        void ShapePoint(out Vector3 pos, out Vector3 dir)
        {
            pos = Vector3.zero; dir = Vector3.forward;
            ShapeData s = shapeData;
            if (!s.enabled) return;
            float thick = Mathf.Clamp01(s.radiusThickness);
            float arc = Next01() * Mathf.Clamp(s.arc, 0f, 360f) * Mathf.Deg2Rad;
            switch (s.shapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    dir = OnSphere();
                    if (s.shapeType == ParticleSystemShapeType.Hemisphere) dir.z = Mathf.Abs(dir.z);
                    pos = dir * s.radius * Mathf.Lerp(1f - thick, 1f, Mathf.Pow(Next01(), 1f / 3f));
                    break;
                case ParticleSystemShapeType.Circle:
                    dir = new Vector3(Mathf.Cos(arc), Mathf.Sin(arc), 0f);
                    pos = dir * s.radius * Mathf.Lerp(1f - thick, 1f, Mathf.Sqrt(Next01()));
                    break;
                case ParticleSystemShapeType.Cone:
                {
                    float r = Mathf.Lerp(1f - thick, 1f, Mathf.Sqrt(Next01()));
                    Vector3 rim = new Vector3(Mathf.Cos(arc), Mathf.Sin(arc), 0f);
                    pos = rim * s.radius * r;
                    float tilt = Mathf.Clamp(s.angle, 0f, 90f) * Mathf.Deg2Rad * r;
                    dir = (rim * Mathf.Sin(tilt) + Vector3.forward * Mathf.Cos(tilt)).normalized;
                    break;
                }
                case ParticleSystemShapeType.Box:
                    pos = new Vector3(Next01() - 0.5f, Next01() - 0.5f, Next01() - 0.5f);
                    break;
                case ParticleSystemShapeType.Rectangle:
                    pos = new Vector3(Next01() - 0.5f, Next01() - 0.5f, 0f);
                    break;
                case ParticleSystemShapeType.Mesh:
                case ParticleSystemShapeType.MeshRenderer:
                case ParticleSystemShapeType.SkinnedMeshRenderer:
                {
                    // A skinned renderer's sharedMesh is used as stored, not in the current
                    // skinned pose that Unity samples; texture, useMeshColors and
                    // useMeshMaterialIndex are not used either.
                    Mesh mesh = s.shapeType == ParticleSystemShapeType.Mesh ? shapeMesh
                        : s.shapeType == ParticleSystemShapeType.MeshRenderer ? (shapeMeshRenderer ? shapeMeshRenderer.GetComponent<MeshFilter>()?.sharedMesh : null)
                        : (shapeSkinnedMeshRenderer ? shapeSkinnedMeshRenderer.sharedMesh : null);
                    if (mesh) pos = MeshPoint(mesh, out dir);
                    break;
                }
            }
            if (s.randomDirectionAmount > 0f) dir = Vector3.Slerp(dir, OnSphere(), Mathf.Clamp01(s.randomDirectionAmount));
            if (s.sphericalDirectionAmount > 0f && pos.sqrMagnitude > 1e-8f) dir = Vector3.Slerp(dir, pos.normalized, Mathf.Clamp01(s.sphericalDirectionAmount));
            if (s.randomPositionAmount > 0f) pos += OnSphere() * (s.randomPositionAmount * Next01());
            Quaternion rot = Quaternion.Euler(s.rotation);
            pos = rot * Vector3.Scale(pos, s.scale) + s.position;
            dir = (rot * dir).normalized;
        }

        /// <summary>A random point on a random triangle of the mesh (or a random vertex), pushed out by normalOffset.</summary>
        Vector3 MeshPoint(Mesh mesh, out Vector3 dir)
        {
            dir = Vector3.forward;
            Vector3[] v = mesh.vertices; int[] tri = mesh.triangles;
            if (v == null || v.Length == 0) return Vector3.zero;
            if (tri == null || tri.Length < 3) return v[(int)(NextUInt() % (uint)v.Length)];
            // meshShapeType and meshSpawnMode are ignored, so a point inside a triangle is chosen
            // whenever triangles exist, even with the default Vertex type; Unity emits from
            // vertices or edges as set.
            int k = (int)(NextUInt() % (uint)(tri.Length / 3)) * 3;
            Vector3 a = v[tri[k]], b = v[tri[k + 1]], c = v[tri[k + 2]];
            float r = Next01(), q = Next01(); if (r + q > 1f) { r = 1f - r; q = 1f - q; }
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            if (n.sqrMagnitude > 0f) dir = n;
            return a + (b - a) * r + (c - a) * q + n * shapeData.normalOffset;
        }

        uint NextUInt() { rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5; return rng; }
        float Next01() => (NextUInt() & 0xFFFFFF) / 16777215f;
        Vector3 OnSphere()
        {
            float z = Next01() * 2f - 1f, a = Next01() * Mathf.PI * 2f, r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
        }
    }

    /// <summary>The particle renderer's settings; the materials, shadows and bounds come from Renderer.</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        internal List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream>
            { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public Vector3 pivot { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float normalDirection { get; set; } = 1f;
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public ParticleSystemSortMode sortMode { get; set; }
        public float sortingFudge { get; set; }
        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { streams.Clear(); streams.AddRange(this.streams); }
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) => this.streams = new List<ParticleSystemVertexStream>(streams);
    }
}
