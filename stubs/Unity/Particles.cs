// Stand-in for the game engine (UnityEngine): particle systems that count their live particles, and curves.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemSimulationSpace { Local, World }
public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants }
public enum ParticleSystemAnimationMode { Grid }
public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
public enum ParticleSystemAnimationRowMode { Custom, Random }
public enum ParticleSystemNoiseQuality { Low, High }
public enum ParticleSystemCollisionType { Planes }
public enum ParticleSystemRenderMode { Billboard, Mesh }
public enum ParticleSystemRenderSpace { View, World }

public struct Keyframe
{
    public float time, value, inTangent, outTangent;
    public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
    public Keyframe(float time, float value, float inTangent, float outTangent)
    {
        this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
    }
}

// Cubic Hermite between keys, using their tangents; flat beyond the ends.
public class AnimationCurve
{
    Keyframe[] _k;
    public AnimationCurve(params Keyframe[] keys) { _k = (Keyframe[])(keys ?? new Keyframe[0]).Clone(); Array.Sort(_k, (a, b) => a.time.CompareTo(b.time)); }
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
        var s = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
        return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, s), new Keyframe(timeEnd, valueEnd, s, 0));
    }
    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    public float Evaluate(float time)
    {
        if (_k.Length == 0) return 0f;
        if (time <= _k[0].time) return _k[0].value;
        if (time >= _k[_k.Length - 1].time) return _k[_k.Length - 1].value;
        int i = 1;
        while (_k[i].time < time) i++;
        Keyframe a = _k[i - 1], b = _k[i];
        float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
        return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
             + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
    }
}

[RequireComponent(typeof(ParticleSystemRenderer))]
public sealed class ParticleSystem : Component
{
    // Module settings, keyed "module.property"; the module structs read and write them here.
    [NonSerialized] internal readonly Dictionary<string, object> _values = new();
    // When each live particle dies.
    [NonSerialized] readonly List<float> _ends = new();
    [NonSerialized] bool _playing;
    /// <summary>
    /// These seeds are only stored; nothing in this stub draws random numbers, so they have no
    /// effect.
    /// </summary>
    public bool useAutoRandomSeed { get; set; } = true;
    public uint randomSeed { get; set; }

    internal override void Cloned(Object source) { foreach (var kv in ((ParticleSystem)source)._values) _values[kv.Key] = kv.Value; }
    internal override void EngineAwake() { if (main.playOnAwake) Play(false); }

    public MainModule main => new(this);
    public EmissionModule emission => new(this);
    public ShapeModule shape => new(this);
    public TextureSheetAnimationModule textureSheetAnimation => new(this);
    public SizeOverLifetimeModule sizeOverLifetime => new(this);
    public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new(this);
    public NoiseModule noise => new(this);
    public CollisionModule collision => new(this);

    public int particleCount
    {
        get { _ends.RemoveAll(t => t <= Time.time); return _ends.Count; }
    }

    IEnumerable<ParticleSystem> Systems(bool withChildren)
    {
        if (!withChildren) return new[] { this };
        return GetComponentsInChildren<ParticleSystem>(true);
    }
    /// <summary>
    /// Play and Stop only set a flag; unlike Unity, nothing is emitted over time. particleCount
    /// rises only through Emit and falls as lifetimes end.
    /// </summary>
    public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) s._playing = true; }
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        foreach (var s in Systems(withChildren))
        {
            s._playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s._ends.Clear();
        }
    }
    public void Clear(bool withChildren = true) { foreach (var s in Systems(withChildren)) s._ends.Clear(); }
    /// <summary>
    /// Only the lifetime is used here, and position, velocity, size, rotation and seed are ignored.
    /// Without a set lifetime, the main lifetime is evaluated at time 0 with lerp 0.5. A
    /// two-constant range therefore gives its midpoint every time, where Unity picks a random
    /// value.
    /// </summary>
    public void Emit(EmitParams emitParams, int count) => Add(count, emitParams._lifeSet ? emitParams.startLifetime : main.startLifetime.Evaluate(0f));
    // New particles beyond maxParticles are dropped.
    void Add(int count, float life)
    {
        count = Math.Min(count, main.maxParticles - particleCount);
        for (int i = 0; i < count; i++) _ends.Add(Time.time + life);
    }

    public struct EmitParams
    {
        float _life;
        internal bool _lifeSet;
        public Vector3 position { get; set; }
        public Vector3 velocity { get; set; }
        public float startSize { get; set; }
        public float startLifetime { get => _life; set { _life = value; _lifeSet = true; } }
        public uint randomSeed { get; set; }
        public float rotation { get; set; }
        public float angularVelocity { get; set; }
        public Vector3 rotation3D { get; set; }
        public Vector3 angularVelocity3D { get; set; }
    }

    public struct MinMaxCurve
    {
        public ParticleSystemCurveMode mode { get; set; }
        public float constantMin { get; set; }
        public float constantMax { get; set; }
        public float curveMultiplier { get; set; }
        public AnimationCurve curveMin { get; set; }
        public AnimationCurve curveMax { get; set; }
        public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
        public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
        public static implicit operator MinMaxCurve(float constant) => new(constant);
        public float Evaluate(float time, float lerpFactor = 0.5f) => mode switch
        {
            ParticleSystemCurveMode.Constant => constantMax,
            ParticleSystemCurveMode.TwoConstants => Mathf.LerpUnclamped(constantMin, constantMax, lerpFactor),
            ParticleSystemCurveMode.Curve => curveMultiplier * (curveMax?.Evaluate(time) ?? 0f),
            _ => curveMultiplier * Mathf.LerpUnclamped(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor),
        };
    }

    // Each module is a view onto its system's settings, as in the engine.
    internal readonly struct Store
    {
        readonly ParticleSystem _ps;
        readonly string _module;
        internal Store(ParticleSystem ps, string module) { _ps = ps; _module = module; }
        internal T Get<T>(T fallback, [CallerMemberName] string key = "") => _ps._values.TryGetValue(_module + key, out var v) ? (T)v : fallback;
        internal void Set<T>(T value, [CallerMemberName] string key = "") => _ps._values[_module + key] = value;
    }

    public struct MainModule
    {
        readonly Store s;
        internal MainModule(ParticleSystem ps) { s = new Store(ps, "main."); }
        public bool loop { get => s.Get(true); set => s.Set(value); }
        public bool playOnAwake { get => s.Get(true); set => s.Set(value); }
        public int maxParticles { get => s.Get(1000); set => s.Set(value); }
        public ParticleSystemSimulationSpace simulationSpace { get => s.Get(ParticleSystemSimulationSpace.Local); set => s.Set(value); }
        public MinMaxCurve gravityModifier { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
        public MinMaxCurve startLifetime { get => s.Get(new MinMaxCurve(5f)); set => s.Set(value); }
        public bool startRotation3D { get => s.Get(false); set => s.Set(value); }
    }

    public struct EmissionModule
    {
        readonly Store s;
        internal EmissionModule(ParticleSystem ps) { s = new Store(ps, "emission."); }
        public bool enabled { get => s.Get(true); set => s.Set(value); }
    }

    public struct ShapeModule
    {
        readonly Store s;
        internal ShapeModule(ParticleSystem ps) { s = new Store(ps, "shape."); }
        public bool enabled { get => s.Get(true); set => s.Set(value); }
    }

    public struct TextureSheetAnimationModule
    {
        readonly Store s;
        internal TextureSheetAnimationModule(ParticleSystem ps) { s = new Store(ps, "sheet."); }
        public bool enabled { get => s.Get(false); set => s.Set(value); }
        public ParticleSystemAnimationMode mode { get => s.Get(ParticleSystemAnimationMode.Grid); set => s.Set(value); }
        public int numTilesX { get => s.Get(1); set => s.Set(value); }
        public int numTilesY { get => s.Get(1); set => s.Set(value); }
        public ParticleSystemAnimationType animation { get => s.Get(ParticleSystemAnimationType.WholeSheet); set => s.Set(value); }
        public ParticleSystemAnimationRowMode rowMode { get => s.Get(ParticleSystemAnimationRowMode.Custom); set => s.Set(value); }
        public int cycleCount { get => s.Get(1); set => s.Set(value); }
        public MinMaxCurve frameOverTime { get => s.Get(new MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1))); set => s.Set(value); }
        public MinMaxCurve startFrame { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
    }

    public struct SizeOverLifetimeModule
    {
        readonly Store s;
        internal SizeOverLifetimeModule(ParticleSystem ps) { s = new Store(ps, "size."); }
        public bool enabled { get => s.Get(false); set => s.Set(value); }
        public MinMaxCurve size { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
    }

    public struct LimitVelocityOverLifetimeModule
    {
        readonly Store s;
        internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { s = new Store(ps, "limit."); }
        public bool enabled { get => s.Get(false); set => s.Set(value); }
        public MinMaxCurve limit { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
        public float dampen { get => s.Get(0f); set => s.Set(value); }
        public MinMaxCurve drag { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
        public bool multiplyDragByParticleSize { get => s.Get(true); set => s.Set(value); }
        public bool multiplyDragByParticleVelocity { get => s.Get(false); set => s.Set(value); }
    }

    public struct NoiseModule
    {
        readonly Store s;
        internal NoiseModule(ParticleSystem ps) { s = new Store(ps, "noise."); }
        public bool enabled { get => s.Get(false); set => s.Set(value); }
        public MinMaxCurve strength { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
        public float frequency { get => s.Get(0.5f); set => s.Set(value); }
        public ParticleSystemNoiseQuality quality { get => s.Get(ParticleSystemNoiseQuality.High); set => s.Set(value); }
    }

    public struct CollisionModule
    {
        readonly Store s;
        internal CollisionModule(ParticleSystem ps) { s = new Store(ps, "collision."); }
        public bool enabled { get => s.Get(false); set => s.Set(value); }
        public ParticleSystemCollisionType type { get => s.Get(ParticleSystemCollisionType.Planes); set => s.Set(value); }
        public MinMaxCurve bounce { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
        public MinMaxCurve dampen { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
        public float radiusScale { get => s.Get(1f); set => s.Set(value); }
        public void SetPlane(int index, Transform transform) => s.Set(transform, "plane" + index);
    }
}

public sealed class ParticleSystemRenderer : Renderer
{
    Mesh[] _meshes = new Mesh[0];
    public ParticleSystemRenderMode renderMode { get; set; }
    public ParticleSystemRenderSpace alignment { get; set; }
    public bool enableGPUInstancing { get; set; } = true;
    public void SetMeshes(Mesh[] meshes, int size) { _meshes = new Mesh[size]; Array.Copy(meshes, _meshes, size); }
}
