// Stand-in for Unity's rendering types (engine not available here): a particle system holds its module settings only.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Circle, MeshRenderer, SkinnedMeshRenderer }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients }

    static class ModuleValues
    {
        // Each module property is kept under its own name in its module's table.
        internal static T Get<T>(this Dictionary<string, object> d, [CallerMemberName] string name = null)
            => d.TryGetValue(name, out object v) ? (T)v : default;

        internal static void Put(this Dictionary<string, object> d, object value, [CallerMemberName] string name = null) { d[name] = value; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        readonly Dictionary<string, Dictionary<string, object>> modules = new Dictionary<string, Dictionary<string, object>>();

        Dictionary<string, object> Module(string name)
        {
            if (!modules.TryGetValue(name, out var d)) modules[name] = d = new Dictionary<string, object>();
            return d;
        }

        /// <summary>
        /// A property never set reads as its type's default (false, 0 or null). In Unity, a new
        /// system starts with values such as looping and play on awake on and maxParticles at 1000.
        /// </summary>
        public MainModule main => new MainModule { d = Module("main") };
        public EmissionModule emission => new EmissionModule { d = Module("emission") };
        public ShapeModule shape => new ShapeModule { d = Module("shape") };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { d = Module("colorOverLifetime") };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { d = Module("rotationOverLifetime") };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { d = Module("velocityOverLifetime") };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { d = Module("sizeOverLifetime") };

        public bool isPlaying { get; private set; }
        /// <summary>
        /// Only the isPlaying flag changes: withChildren is ignored and nothing is simulated,
        /// whereas Unity also plays child systems when it is true.
        /// </summary>
        public void Play(bool withChildren = true) { isPlaying = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; }
        /// <summary>
        /// This does nothing, while Unity emits count particles at once.
        /// </summary>
        public void Emit(int count) { }

        public struct MainModule
        {
            internal Dictionary<string, object> d;
            public bool loop { get => d.Get<bool>(); set => d.Put(value); }
            public bool playOnAwake { get => d.Get<bool>(); set => d.Put(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => d.Get<ParticleSystemSimulationSpace>(); set => d.Put(value); }
            public ParticleSystemScalingMode scalingMode { get => d.Get<ParticleSystemScalingMode>(); set => d.Put(value); }
            public MinMaxCurve startLifetime { get => d.Get<MinMaxCurve>(); set => d.Put(value); }
            public MinMaxCurve startSpeed { get => d.Get<MinMaxCurve>(); set => d.Put(value); }
            public MinMaxCurve startSize { get => d.Get<MinMaxCurve>(); set => d.Put(value); }
            /// <summary>
            /// This is kept apart from startSize here. In Unity it reads and writes startSize's own
            /// multiplier, so setting one changes the other.
            /// </summary>
            public float startSizeMultiplier { get => d.Get<float>(); set => d.Put(value); }
            public MinMaxCurve startRotation { get => d.Get<MinMaxCurve>(); set => d.Put(value); }
            public MinMaxGradient startColor { get => d.Get<MinMaxGradient>(); set => d.Put(value); }
            public MinMaxCurve gravityModifier { get => d.Get<MinMaxCurve>(); set => d.Put(value); }
            public int maxParticles { get => d.Get<int>(); set => d.Put(value); }
        }

        public struct EmissionModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Put(value); }
            public MinMaxCurve rateOverTime { get => d.Get<MinMaxCurve>(); set => d.Put(value); }
            /// <summary>
            /// This is likewise stored apart from rateOverTime, unlike Unity, where it is a
            /// shortcut to that curve's multiplier.
            /// </summary>
            public float rateOverTimeMultiplier { get => d.Get<float>(); set => d.Put(value); }
            public void SetBursts(Burst[] bursts) { d["bursts"] = bursts; }
        }

        public struct ShapeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Put(value); }
            public ParticleSystemShapeType shapeType { get => d.Get<ParticleSystemShapeType>(); set => d.Put(value); }
            public MeshRenderer meshRenderer { get => d.Get<MeshRenderer>(); set => d.Put(value); }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => d.Get<SkinnedMeshRenderer>(); set => d.Put(value); }
            public float radius { get => d.Get<float>(); set => d.Put(value); }
            public float radiusThickness { get => d.Get<float>(); set => d.Put(value); }
            public Vector3 scale { get => d.Get<Vector3>(); set => d.Put(value); }
        }

        public struct ColorOverLifetimeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Put(value); }
            public MinMaxGradient color { get => d.Get<MinMaxGradient>(); set => d.Put(value); }
        }

        public struct RotationOverLifetimeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Put(value); }
            public MinMaxCurve z { get => d.Get<MinMaxCurve>(); set => d.Put(value); }
        }

        public struct VelocityOverLifetimeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Put(value); }
            public ParticleSystemSimulationSpace space { get => d.Get<ParticleSystemSimulationSpace>(); set => d.Put(value); }
            public MinMaxCurve orbitalX { get => d.Get<MinMaxCurve>(); set => d.Put(value); }
            public MinMaxCurve orbitalY { get => d.Get<MinMaxCurve>(); set => d.Put(value); }
            public MinMaxCurve orbitalZ { get => d.Get<MinMaxCurve>(); set => d.Put(value); }
        }

        public struct SizeOverLifetimeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Put(value); }
            public MinMaxCurve size { get => d.Get<MinMaxCurve>(); set => d.Put(value); }
        }

        public struct Burst
        {
            public float time;
            public int count;
            public Burst(float time, int count) { this.time = time; this.count = count; }
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        }
    }
}
