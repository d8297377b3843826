using UnityEngine;

namespace Presents;

// A pool of 3D sound sources placed in the world. A voice can follow a transform
// and can loop until it is stopped.
internal static class FxAudio {
    internal sealed class Voice {
        internal AudioSource Src;
        internal AudioLowPassFilter Muffle;
        internal Transform Follow;
        /// <summary>
        /// Until is when the voice becomes free; loops hold float.MaxValue until stopped. Stamp
        /// changes on every Play.
        /// </summary>
        internal float Base, Until;
        internal int Stamp;
    }

    private const int Count = 28;
    private static readonly Voice[] _voices = new Voice[Count];

    /// <summary>
    /// Must run before Play, Tick or StopAll, since the pool slots are null until then.
    /// </summary>
    internal static void Build(Transform root) {
        for (var i = 0; i < Count; i++) {
            var go = new GameObject("Voice");
            go.transform.SetParent(root, false);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false; src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear; src.dopplerLevel = 0f;
            var lp = go.AddComponent<AudioLowPassFilter>();
            lp.cutoffFrequency = 1500f; lp.enabled = false;
            _voices[i] = new Voice { Src = src, Muffle = lp };
        }
    }

    /// <summary>
    /// An idle voice is taken first. Otherwise the non-looping voice that ends soonest is cut off.
    /// Returns null when all 28 are looping.
    /// </summary>
    private static Voice Free() {
        Voice pick = null;
        for (var i = 0; i < Count; i++) {
            var v = _voices[i];
            if (v.Until <= Time.time) return v;
            if (!v.Src.loop && (pick == null || v.Until < pick.Until)) pick = v;
        }
        return pick;
    }

    // Returns the voice so a loop can be ended again.
    internal static Voice Play(string clip, Vector3 at, float volume, float range, float pitch = 1f,
        float delay = 0f, Transform follow = null, bool loop = false, bool muffled = false, bool missable = false) {
        var c = FxAssets.Clip(clip);
        var v = Free();
        // A missable sound takes only an idle voice and is skipped rather than cutting another off.
        if (missable && v != null && v.Until > Time.time) v = null;
        if (c == null || v == null) return null;
        var src = v.Src;
        src.Stop(); src.clip = c; src.loop = loop; src.pitch = pitch;
        // Range 14 gives 1.5 and range 6 gives 0.9.
        src.minDistance = Mathf.Min(1.5f, range * .15f);
        src.maxDistance = range;
        src.transform.position = at;
        v.Follow = follow; v.Base = volume;
        // Playing time scales with 1/pitch, with pitch floored at .05, plus the delay and a .1 s
        // margin. A 1.2 s clip at pitch 1.5 after .33 s stays busy for 1.23 s.
        v.Until = loop ? float.MaxValue : Time.time + delay + c.length / Mathf.Max(.05f, pitch) + .1f;
        v.Stamp = ++_stamp;
        v.Muffle.enabled = muffled;
        src.volume = volume * Options.Volume;
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // Uses the same mixer group as the local player's item audio.
        if (me != null && me.itemAudio != null) src.outputAudioMixerGroup = me.itemAudio.outputAudioMixerGroup;
        if (delay > 0f) src.PlayDelayed(delay); else src.Play();
        return v;
    }

    private static int _stamp;

    // So a caller stops only the sound it started, not whatever reused the voice.
    internal static bool Mine(Voice v, int stamp) => v != null && v.Stamp == stamp && v.Until > Time.time;

    internal static void Stop(Voice v, int stamp) {
        if (!Mine(v, stamp)) return;
        // Clearing loop and Until puts the voice back in the free pool at once.
        v.Src.Stop(); v.Src.loop = false; v.Until = 0f; v.Follow = null;
    }

    internal static void StopAll() {
        // Passing each voice's own stamp stops every voice still playing.
        for (var i = 0; i < Count; i++) Stop(_voices[i], _voices[i].Stamp);
    }

    // Follows its transform, and takes the volume slider every frame.
    internal static void Tick() {
        var vol = Options.Volume;
        for (var i = 0; i < Count; i++) {
            var v = _voices[i];
            if (v.Until <= Time.time) continue;
            v.Src.volume = v.Base * vol;
            if (v.Follow != null) v.Src.transform.position = v.Follow.position;
        }
    }
}
