// Stand-in for the game engine (UnityEngine): audio clips that keep their samples, and sources that know what they play.
using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine.Audio;

namespace UnityEngine;

public enum AudioRolloffMode { Logarithmic, Linear, Custom }
public enum AudioSourceCurveType { CustomRolloff }

public sealed class AudioClip : Object
{
    float[] _data = new float[0];
    AudioClip() { }
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? samples / (float)frequency : 0f;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
    public bool SetData(float[] data, int offsetSamples)
    {
        int at = offsetSamples * channels;
        if (at < 0 || at > _data.Length) return false;
        Array.Copy(data, 0, _data, at, Math.Min(data.Length, _data.Length - at));
        return true;
    }
}

public class AudioSource : Behaviour
{
    [NonSerialized] readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new();
    [NonSerialized] bool _on;
    [NonSerialized] float _end;
    public AudioClip clip { get; set; }
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public float dopplerLevel { get; set; } = 1f;
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public AudioRolloffMode rolloffMode { get; set; }
    public AudioMixerGroup outputAudioMixerGroup { get; set; }

    internal override void EngineAwake() { if (playOnAwake && clip != null) Play(); }
    internal override void Cloned(Object source) { foreach (var kv in ((AudioSource)source)._curves) _curves[kv.Key] = kv.Value; }

    // A clip plays for its length over the pitch; a loop until it is stopped.
    public bool isPlaying => _on && clip != null && (loop || Time.time < _end);
    public void Play() => Begin(0f);
    public void PlayDelayed(float delay) => Begin(Mathf.Max(0f, delay));
    public void Stop() => _on = false;
    /// <summary>
    /// Unlike Unity, no sound is output. Begin only marks the source as on and sets an end time,
    /// which isPlaying checks against Time.time. When Engine.Sounds is set, it also passes the clip
    /// name and position to Engine.Say.
    /// </summary>
    void Begin(float delay)
    {
        if (clip == null) { _on = false; return; }
        _on = true;
        _end = Time.time + delay + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
        Report(clip);
    }
    void Report(AudioClip c)
    {
        if (Engine.Sounds) Engine.Say($"sound: {c.name} at {transform.position}");
    }
    public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;
    public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        => _curves.TryGetValue(type, out var c) ? c : type == AudioSourceCurveType.CustomRolloff ? AnimationCurve.Linear(0, 1, 1, 0) : AnimationCurve.Constant(0, 1, 0);
}

public class AudioLowPassFilter : Behaviour
{
    public float cutoffFrequency { get; set; } = 5000f;
}
