using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;
using Presents.Rules;

namespace Presents;

// Effects for the chance buffs: bells and a ring of flakes around the player who
// got one, and a frosted screen edge for the local player while a timed buff lasts.
static class FxBuffs {
    /// <summary>
    /// Sent counts the flakes already emitted, out of PerRing.
    /// </summary>
    struct Ring { public PlayerControllerB Who; public float Start; public int Sent; }

    // A free slot is taken first; when all are busy the oldest ring is replaced.
    private static readonly Ring[] _rings = new Ring[8];
    private const int PerRing = 12;
    static ParticleSystem _flakes;

    const int MaxFlakes = 36;

    // A screen-space frost overlay, shown only to the local player.
    static GameObject _canvas;
    static RawImage _frost;
    static float _frostStart = -100f, _frostUntil;

    // Current frost opacity, and how many timed buffs the local player has running.
    static float _alpha;
    static int _mine;

    internal static void Build(Transform root) {
        _flakes = FxParts.Flakes(root, "BuffFlakes", new Color(.80f, .88f, 1.00f, .85f), MaxFlakes);
        // one overlay, active only while it is visible
        _canvas = new GameObject("Frost");
        _canvas.transform.SetParent(root, false);
        var c = _canvas.AddComponent<Canvas>();
        // Sorting order -50 puts the frost below overlay canvases with a higher order.
        c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = -50;
        var img = new GameObject("Edge", typeof(RectTransform)).AddComponent<RawImage>();
        img.transform.SetParent(_canvas.transform, false);
        _frost = img;
        var rt = img.rectTransform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        img.raycastTarget = false;
        _canvas.SetActive(false);
    }

    private static PlayerControllerB Me => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    internal static void Start(BuffInfo i) {
        if (i.Player == null) return;
        // Slot 0 is the fallback. A busy slot with an earlier Start replaces it, and the first
        // free slot ends the search.
        var slot = 0;
        for (var k = 0; k < _rings.Length; k++) {
            if (_rings[k].Who == null) { slot = k; break; }
            if (_rings[k].Start < _rings[slot].Start) slot = k;
        }
        // Sent starts at zero, so a replaced ring restarts its flakes.
        _rings[slot] = new Ring { Who = i.Player, Start = Time.time };

        var head = i.Player.transform;
        var at = head.position + Vector3.up;
        // the cocoa buff has its own sound, following the player
        if (i.Buff == Outcome.B1) FxAudio.Play("cocoa", at, .55f, 12f, 1f, 0f, head);
        // three rising bell notes, pitched by buff, after the cocoa sound where there is one
        var s = i.Buff == Outcome.B3 ? .6f : i.Buff == Outcome.B4 ? .75f : 1f;
        var lag = i.Buff == Outcome.B1 ? 1.1f : 0f;
        // Pitch ratios 1, 1.26 and 1.5 rise as a major triad, .16 s and .33 s apart. B1 starts
        // them 1.1 s late.
        FxAudio.Play("bell", at, .24f, 14f, s, lag);
        FxAudio.Play("bell", at, .20f, 14f, s * 1.26f, lag + .16f);
        FxAudio.Play("bell", at, .20f, 14f, s * 1.50f, lag + .33f);

        if (i.Player != Me) return;
        // Only timed buffs count toward _mine, matching End, which ignores buffs without seconds.
        if (i.Seconds > 0f) _mine++;
        _frostStart = Time.time;
        // Frost lasts at least 3 s, and a shorter buff never cuts short a longer one already
        // running.
        _frostUntil = Mathf.Max(_frostUntil, Time.time + Mathf.Max(3f, i.Seconds));
    }

    internal static void End(BuffInfo i) {
        if (i.Seconds <= 0f || (object)i.Player != Me) return;
        // Clamped so an unmatched End cannot drive the count negative.
        _mine = Mathf.Max(0, _mine - 1);
        if (_mine == 0) _frostUntil = Time.time;   // the frost fades out from here
    }

    internal static void Reset() {
        for (var k = 0; k < _rings.Length; k++) _rings[k].Who = null;
        _flakes.Clear(true);
        _frostUntil = _alpha = 0;
        _mine = 0;
        _canvas.SetActive(false);
    }

    internal static void Tick() {
        // flakes spiral up around the player, a share of the ring emitted as time
        // passes over about a second, then the ring slot is freed.
        for (var k = 0; k < _rings.Length; k++) {
            if (_rings[k].Who == null) continue;
            // The position is read every frame, so the ring follows a moving player.
            var c = _rings[k].Who.transform.position;
            // t reaches 1 after .9 s; at .45 s, six of the twelve flakes are out. The while loop
            // catches up several flakes in one long frame.
            var t = (Time.time - _rings[k].Start) / .9f;
            while (_rings[k].Sent < PerRing && _rings[k].Sent < t * PerRing) {
                var f = _rings[k].Sent++ / (float)PerRing;
                // 9.4 rad is about one and a half turns. k * 1.7 staggers rings in different
                // slots.
                var a = f * 9.4f + k * 1.7f + FxRand.Any.Range(-.15f, .15f);
                var o = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var p = new ParticleSystem.EmitParams {
                    position = c + o * .65f + Vector3.up * (.5f + .8f * f),
                    velocity = new Vector3(-o.z, 0f, o.x) * .9f + Vector3.up * .4f,
                    startSize = FxRand.Any.Range(.05f, .10f), startLifetime = FxRand.Any.Range(1.2f, 1.9f),
                    rotation = FxRand.Any.Range(0f, 360f), angularVelocity = FxRand.Any.Range(-70f, 70f), randomSeed = FxRand.Any.Next(),
                };
                _flakes.Emit(p, 1);
            }
            if (_rings[k].Sent >= PerRing) _rings[k].Who = null;
        }
        Frost();
    }

    // The frosted screen edge of the local player.
    static void Frost() {
        // Once faded and expired, the rest of the work is skipped.
        if (_alpha <= 0f && Time.time >= _frostUntil) return;
        var local = Me;
        var dead = Time.time >= _frostUntil || local == null || local.isPlayerDead;
        // thick for the first moments of a buff, thin after that, none once it ends
        var target = dead ? 0f : (Time.time - _frostStart < 1.6f ? .5f : .16f);
        // At .7 per second, 0 to .5 takes about .7 s and .5 down to .16 about .5 s. Reduced
        // flashing drops it to zero at once.
        _alpha = Options.ReducedFlash ? 0f : Mathf.MoveTowards(_alpha, target, Time.deltaTime * .7f);
        // hidden while the quick menu is open
        var covered = local != null && local.quickMenuManager != null && local.quickMenuManager.isMenuOpen;
        var show = _alpha > .003f && !covered;
        if (_canvas.activeSelf != show) _canvas.SetActive(show);
        if (!show) return;
        // The texture is built only the first time the frost shows.
        if (_frost.texture == null) _frost.texture = FrostTexture();
        _frost.color = new Color(1, 1, 1, _alpha);
    }

    // A pale frost strongest at the corners and edges of the screen, broken up by
    // noise and by two sets of ridge lines, clear in the middle.
    static Texture2D FrostTexture() {
        const int w = 384, h = 216;
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "Presents.Frost", wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++) {
                // u and v run from -1 to 1 across the screen. 384 × 216 keeps a 16:9 shape.
                var u = x / (float)(w - 1) * 2f - 1f;
                var v = y / (float)(h - 1) * 2f - 1f;
                // two noise layers that move the frost's inner border
                var lit = Mathf.PerlinNoise(x * .021f + 7f, y * .021f + 3f);
                var scr = Mathf.PerlinNoise(x * .070f + 40f, y * .070f + 11f);
                // ridge lines: 1 - |2n - 1| is bright where the noise crosses its middle
                var r0 = 1f - Mathf.Abs(Mathf.PerlinNoise((x + y * .6f) * .19f + 5f, (y - x * .6f) * .035f + 260f) * 2f - 1f);
                var r1 = 1f - Mathf.Abs(Mathf.PerlinNoise((x - y * .8f) * .17f + 290f, (y + x * .8f) * .040f + 20f) * 2f - 1f);
                var ridge = r0 > r1 ? r0 : r1;
                // a blend of box and round distance from the centre, peaking in the corners
                var edge = (Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)) * .6f
                    + Mathf.Sqrt(u * u + v * v) * .29f - .74f - .20f * (lit - .5f) - .10f * (scr - .5f)) / .3f;
                edge = Mathf.Clamp01(edge);
                // The sixth power keeps only ridge crests bright; elsewhere the frost keeps .35 of
                // its strength.
                edge *= .35f + .65f * Mathf.Pow(Mathf.Clamp01(Mathf.Max(ridge, 0f)), 6f);
                px[y * w + x] = new Color32(218, 232, 246, (byte)(255f * Mathf.Clamp01(edge)));
            }
        t.SetPixels32(px); t.Apply();
        return t;
    }
}
