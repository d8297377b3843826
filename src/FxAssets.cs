/*
 * Supplies the textures, materials, meshes and sound clips for the mod's effects. It takes them
 * from a loaded asset bundle that holds the effect sheet, and builds plain substitutes when there
 * is none. The sheet, the meshes and the clips are cached in static fields after their first use,
 * but each call to a material builder makes a new Material. The materials show the sheet, and the
 * mesh UVs point at cells of its 8x8 grid counted from the top, so PlainSheet, Shapes, Link and
 * Ribbon must agree on that layout.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Presents;

// A 128x128 sheet of 16px cells, eight per row, from the mod's asset bundle; a
// missing bundle falls back to plain shapes.
internal static class FxAssets {
    /// <summary>
    /// The sheet's asset name, which also marks the right bundle in Load.
    /// </summary>
    internal const string SheetName = "fx/presents_fx_sheet";
    /// <summary>
    /// Cells per side of the sheet, so a cell spans 1/8 of U or V.
    /// </summary>
    private const int Cells = 8;

    // The bundle the effects are loaded from.
    internal static AssetBundle Bundle;

    // How many colourways the sheet has: ask it rather than hard-coding eight.
    private static int _ways = -1;
    /// <summary>
    /// Counts consecutive entries "colours/1", "colours/2", and so on, until one is missing: if 1
    /// to 3 exist, n ends at 3. With no bundle it returns 0 without caching, so a bundle assigned
    /// later is still counted.
    /// </summary>
    internal static int Colourways {
        get {
            if (_ways >= 0) return _ways;
            // Called only for its side effect of finding the bundle.
            if (Bundle == null) Load<Texture2D>(SheetName);
            if (Bundle == null) return 0;
            var n = 0;
            while (Bundle.Contains("colours/" + (n + 1))) n++;
            return _ways = n;
        }
    }

    // Finds the bundle among the loaded ones once, if the mod has not set it.
    private static bool _looked;
    /// <summary>
    /// _looked is set before the scan, so the search runs at most once even when it finds nothing;
    /// after that, only a Bundle assigned from outside lets loads succeed. Streamed scene bundles
    /// are skipped because assets cannot be loaded from them. With no bundle the result is null.
    /// </summary>
    private static T Load<T>(string name) where T : Object {
        if (Bundle == null && !_looked) {
            _looked = true;
            foreach (var b in AssetBundle.GetAllLoadedAssetBundles())
                if (b != null && !b.isStreamedSceneAssetBundle && b.Contains(SheetName)) { Bundle = b; break; }
        }
        return Bundle == null ? null : Bundle.LoadAsset<T>(name);
    }

    /// <summary>
    /// One colour per column of the plain sheet's confetti row, indexed by k from 0 to 7.
    /// </summary>
    private static readonly Color[] Confetti = {
        new(0.78f, 0.06f, 0.18f), new(0.12f, 0.48f, 0.24f), new(0.91f, 0.71f, 0.23f), new(0.18f, 0.38f, 0.72f),
        new(0.95f, 0.92f, 0.88f), new(0.88f, 0.45f, 0.16f), new(0.56f, 0.25f, 0.66f), new(0.22f, 0.7f, 0.72f),
    };
    /// <summary>
    /// Radii at twelve equal angles; Shapes gives shape k the profile k mod 6.
    /// </summary>
    private static readonly float[][] Outline = {
        new float[]{ 1f, .82f, .5f, .42f, .47f, .86f, .97f, .8f, .44f, .5f, .4f, .78f },
        new float[]{ 1f, .6f, .42f, .5f, .96f, .63f, .46f, .41f, .9f, .7f, .48f, .55f },
        new float[]{ 1f, .85f, .7f, .6f, .62f, .8f, .94f, .75f, .66f, .58f, .7f, .8f },
        new float[]{ .8f, 1f, .72f, .77f, .97f, .74f, .8f, .95f, .7f, .82f, 1f, .76f },
        new float[]{ 1f, .9f, .4f, .3f, .55f, .9f, .85f, .95f, .9f, .6f, .35f, .7f },
        new float[]{ 1f, .55f, .28f, .22f, .26f, .6f, .92f, .5f, .3f, .2f, .28f, .45f },
    };

    // A missing sheet degrades to shapes, not to an exception.
    private static Texture2D _sheet;
    internal static Texture2D Sheet {
        get {
            if (_sheet != null) return _sheet;
            _sheet = Load<Texture2D>(SheetName);
            // Only a null load falls back to PlainSheet, and the result is cached either way.
            if (_sheet == null) { Plugin.Verbose("No effect sheet in the bundle: plain shapes."); _sheet = PlainSheet(); }
            _sheet.wrapMode = TextureWrapMode.Clamp;
            return _sheet;
        }
    }

    /// <summary>
    /// Pixel rows run bottom-up, so pixel rows 0 to 15 are sheet row 7, the confetti. Row 0 stays
    /// opaque white, and rows 1 to 3 are a cone that fades by column until column 7 is transparent.
    /// Rows 4 and 5 fall off squared, and only row 5 fades by column. Row 6 falls off cubed, scaled
    /// by a sine that is lowest in the end columns.
    /// </summary>
    private static Texture2D PlainSheet() {
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "Presents.PlainSheet" };
        var px = new Color[128 * 128];
        for (var row = 0; row < 128; row++)
            for (var col = 0; col < 128; col++) {
                // shapes are laid out top-down, rows are bottom-up: flip
                var srow = 7 - row / 16;
                var k = col / 16;
                // Maps the pixel centre to -1..1 inside its cell: col 0 gives -0.9375 and col 8
                // gives 0.0625. r is 1 at the edge midpoints, so 1 - r clamps to zero toward the
                // cell corners.
                var fx = ((col % 16) + .5f) / 16f * 2f - 1f;
                var fy = ((row % 16) + .5f) / 16f * 2f - 1f;
                var r = Mathf.Sqrt(fx * fx + fy * fy);
                // 0 in the first column and 1 in the eighth.
                var fade = k / 7f;
                var color = Color.white;
                var a = 1f;
                if (srow >= 1 && srow <= 3) a = Mathf.Clamp01(1f - r) * (1f - fade);
                else if (srow == 4 || srow == 5) { a = Mathf.Pow(Mathf.Clamp01(1f - r), 2f) * (srow == 5 ? 1f - fade : 1f); }
                else if (srow == 6) a = Mathf.Pow(Mathf.Clamp01(1f - r), 3f) * Mathf.Sin(Mathf.PI * (k + .5f) / Cells);
                else if (srow == 7) color = Confetti[k];
                color.a = a;
                px[row * 128 + col] = color;
            }
        t.SetPixels(px);
        t.Apply();
        return t;
    }

    // HDRP Unlit drawing a band of rows of the sheet, transparent and tinted.
    internal static Material Unlit(string name, bool additive, Color tint, int row, int rows) {
        // Returns null when HDRP Unlit is not available, so callers must allow for null.
        var shader = Shader.Find("HDRP/Unlit");
        if (shader == null) return null;
        var m = new Material(shader) { name = "Presents." + name };
        // transparent, without depth writes
        m.SetFloat("_SurfaceType", 1f);
        // HDRP blend modes: 1 is additive and 0 is alpha.
        m.SetFloat("_BlendMode", additive ? 1f : 0f);
        m.SetFloat("_ZWrite", 0f);
        m.SetFloat("_CullMode", 0f);               // double-sided
        m.SetFloat("_CullModeForward", 0f);
        m.SetFloat("_DoubleSidedEnable", 1f);
        m.SetColor("_UnlitColor", tint);
        m.SetTexture("_UnlitColorMap", Sheet);
        // sample only the requested rows of the sheet
        m.SetTextureScale("_UnlitColorMap", new Vector2(1f, rows / (float)Cells));
        // The row counts from the top. For row 2 and rows 3, the scale is 3/8 and the offset is 1
        // - 5/8 = 3/8, so V covers 0.375 to 0.75, which is sheet rows 2 to 4.
        m.SetTextureOffset("_UnlitColorMap", new Vector2(0f, 1f - (row + rows) / (float)Cells));
        // Turns the float properties above into HDRP keywords and render states. A failure is only
        // logged, and the material is still returned.
        try { UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(m); }
        catch (System.Exception e) { Plugin.Verbose($"{name}: {e.Message}"); }
        return m;
    }

    // HDRP Lit with the sheet ON ITS ALBEDO: wrapping paper with a geometric print.
    internal static Material Paper(string name, Color tint, float smooth, float metal = 0f) {
        // Unlike Unlit, this leaves the texture unscaled, so the whole sheet is tiled on the
        // albedo.
        var shader = Shader.Find("HDRP/Lit");
        if (shader == null) return null;
        var m = new Material(shader) { name = "Presents." + name };
        m.SetTexture("_BaseColorMap", Sheet);
        m.SetColor("_BaseColor", tint);
        m.SetFloat("_Smoothness", smooth);
        m.SetFloat("_Metallic", metal);
        return m;
    }

    // Paper that samples only a small patch near the sheet's top corner.
    internal static Material Ribbon(string name) {
        // U and V both run from 0.925 to 0.945, inside the top-right cell (row 0, column 7), which
        // is opaque white on the plain sheet.
        var m = Paper(name, Color.white, .5f);
        if (m == null) return null;
        m.SetTextureScale("_BaseColorMap", new Vector2(.02f, .02f));
        m.SetTextureOffset("_BaseColorMap", new Vector2(.925f, .925f));
        return m;
    }

    // Flat, slightly curved scrap meshes, their UVs on one cell of the sheet each.
    private static Mesh[] _scraps;
    /// <summary>
    /// Built on first access: six scraps from row 0 and eight confetti shapes from row 7.
    /// </summary>
    internal static Mesh[] Scraps => _scraps ??= Shapes(0, 6);
    private static Mesh[] _confetti;
    internal static Mesh[] ConfettiShapes => _confetti ??= Shapes(7, 8);

    // A centre, an inner and an outer ring of outline points, front and back.
    private static Mesh[] Shapes(int row, int count) {
        // Vertex 0 is the centre, 1..n the inner ring at half radius and n+1..2n the outer ring.
        // The set is repeated at +rings for the back face, so with n = 12 there are 25 rings and
        // 50 vertices.
        var meshes = new Mesh[count];
        for (var k = 0; k < count; k++) {
            var o = Outline[k % Outline.Length];
            var n = o.Length;
            var rings = 1 + n * 2;
            // The seed depends on k and the row, so each shape comes out the same every run and
            // the scraps differ from the confetti.
            var rand = new FxRand(900 + k + row * 31);
            // a bend that alternates in direction from shape to shape
            var curve = rand.Range(.35f, .9f) * (k % 2 == 0 ? 1f : -1f);
            var tilt = rand.Range(-.5f, .5f);
            var verts = new Vector3[rings * 2];
            var uvs = new Vector2[rings * 2];
            for (var j = 0; j < rings; j++) {
                var pt = Vector2.zero;
                if (j > 0) {
                    var i = (j - 1) % n;
                    var ang = i * Mathf.PI * 2f / n;
                    var r = o[i] * (j <= n ? .5f : 1f);
                    pt = new Vector2(Mathf.Cos(ang) * r, Mathf.Sin(ang) * r);
                }
                // curve·x² bends the scrap into a trough or ridge and tilt·x·y twists it. Halving
                // the scale keeps the outer ring within ±0.5.
                verts[j] = verts[j + rings] = new Vector3(pt.x * .5f, pt.y * .5f,
                    .5f * (curve * pt.x * pt.x + tilt * pt.x * pt.y));
                // The point is offset from the cell centre by at most 0.44 of a cell, so it stays
                // inside the cell. V is flipped because the row counts from the top: k 0 and row 0
                // put the centre at (0.0625, 0.9375).
                uvs[j] = uvs[j + rings] =
                    new Vector2((k + .5f + pt.x * .44f) / Cells, 1f - (row + .5f + pt.y * .44f) / Cells);
            }
            var t = new List<int>();
            for (var i = 0; i < n; i++) {
                // For each segment there is one centre-fan triangle and two triangles for the quad
                // between inner a, b and outer c, d. The last b wraps to vertex 1.
                var a = 1 + i; var b = 1 + (i + 1) % n; var c = a + n; var d = b + n;
                Both(t, rings, 0, a, b); Both(t, rings, a, c, d); Both(t, rings, a, d, b);
            }
            meshes[k] = Finish(new Mesh { name = "Presents.Scrap" + row + k, vertices = verts, uv = uvs, triangles = t.ToArray() });
        }
        return meshes;
    }

    /// <summary>
    /// The back copy reverses the winding, so each side's normals face outward.
    /// </summary>
    private static void Both(List<int> t, int back, int a, int b, int c) {
        t.Add(a); t.Add(b); t.Add(c);
        t.Add(a + back); t.Add(c + back); t.Add(b + back);
    }
    /// <summary>
    /// Normals and bounds are computed after the triangles are set.
    /// </summary>
    private static Mesh Finish(Mesh m) { m.RecalculateNormals(); m.RecalculateBounds(); return m; }

    // A flattened ring for a chain link, its UV on the sheet's last cell.
    private static Mesh _link;
    internal static Mesh Link {
        get {
            if (_link != null) return _link;
            // A torus with 10 segments around and 4 across, a ring radius of 0.38 and a tube of
            // 0.11, stretched 1.35 along x. Indices wrap by modulo, and the result is cached.
            const int around = 10, across = 4;
            var v = new Vector3[around * across];
            var uvs = new Vector2[around * across];
            var t = new List<int>();
            for (var i = 0; i < around; i++)
                for (var k = 0; k < across; k++) {
                    var a = i * Mathf.PI * 2f / around; var s = k * Mathf.PI * 2f / across;
                    var rr = .38f + .11f * Mathf.Cos(s);
                    v[i * across + k] = new Vector3(Mathf.Cos(a) * rr * 1.35f, Mathf.Sin(a) * rr, .11f * Mathf.Sin(s));
                    // The centre of the top-right cell, opaque white on the plain sheet.
                    uvs[i * across + k] = new Vector2(15f / 16f, 15f / 16f);
                    var i2 = (i + 1) % around; var k2 = (k + 1) % across;
                    var p = i * across + k;
                    var q = i2 * across + k;
                    var r = i2 * across + k2;
                    var s2 = i * across + k2;
                    t.Add(p); t.Add(q); t.Add(r); t.Add(p); t.Add(r); t.Add(s2);
                }
            return _link = Finish(new Mesh { name = "Presents.Link", vertices = v, uv = uvs, triangles = t.ToArray() });
        }
    }

    // ----- SOUND ---------------------------------------------------------------

    private static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();

    /// <summary>
    /// An entry that Unity has destroyed compares equal to null and is reloaded.
    /// </summary>
    internal static AudioClip Clip(string name) {
        if (_clips.TryGetValue(name, out var c) && c != null) return c;
        c = Load<AudioClip>("audio/presents_" + name);
        if (c == null) { Plugin.Verbose($"No sound {name} in the bundle: a plain one."); c = PlainClip(name); }
        _clips[name] = c;
        return c;
    }

    // A synthesized stand-in when the bundle has no such sound.
    private static AudioClip PlainClip(string name) {
        // Mono at 22050 Hz. Names not in the switch get freq 0, which gives noise for 0.6 s:
        // "shake_thud" runs 0.6 s, or 13230 samples.
        const int sr = 22050;
        var freq = 0f; var dur = 0.6f;
        switch (name) {
            case "growl": freq = 48f; dur = 4f; break;
            case "shake_growl": freq = 55f; dur = 1.4f; break;
            case "shake_thud": freq = 85f; break;
            case "shake_jingle": freq = 4200f; break;
            case "choir": freq = 440f; dur = 2.5f; break;
            case "horn": freq = 420f; dur = 1f; break;
            case "alarm": freq = 900f; dur = 2f; break;
            case "musicbox": freq = 1318f; dur = 1f; break;
            case "bell": freq = 1318f; dur = 1.2f; break;
            case "cocoa": freq = 520f; dur = 0.9f; break;
            case "wind_down": freq = 110f; dur = 1.8f; break;
            case "chain": freq = 1400f; break;
            case "fuse": dur = 3f; break;
            case "pop": dur = 0.15f; break;
        }
        var loop = name == "alarm" || name == "fuse" || name == "growl"; // a note held, not one that decays
        var flutter = name == "alarm" || name.EndsWith("growl");         // a tremolo over the whole clip
        // Seeded by name length, so the noise is fixed for each name.
        var rand = new FxRand(name.Length * 77);
        var data = new float[(int)(sr * dur)];
        for (var i = 0; i < data.Length; i++) {
            var t = i / (float)sr;
            var f = t / dur;
            // A 5 ms attack. Looped notes stay flat until a ramp over the last 5%. Others decay as
            // exp(-4f) and fade over the last 10%, so at f = 0.5 the level is about 0.135.
            var env = Mathf.Min(1f, t / .005f) * (loop ? Mathf.Min(1f, (1f - f) * 20f) : Mathf.Exp(-4f * f)
                * Mathf.Min(1f, (1f - f) * 10f));
            // A sine plus a slightly detuned second harmonic at 0.3; 6.2832 is about 2π.
            var raw = freq > 0
                ? Mathf.Sin(6.2832f * freq * t) + .3f * Mathf.Sin(6.2832f * freq * 2.01f * t)
                : rand.Range(-1f, 1f);   // noise: the fuse and the pop
            // Gain swings between 0.2 and 1.0, at 9 Hz for the alarm and 23 Hz for the growls.
            if (flutter) raw *= .6f + .4f * Mathf.Sin(6.2832f * (name == "alarm" ? 9f : 23f) * t);
            // A raw peak of 1.3 gives 0.52, inside ±1.
            data[i] = .4f * raw * env;
        }
        // Created unstreamed, so SetData fills the whole clip at once.
        var c = AudioClip.Create("Presents.Plain." + name, data.Length, 1, sr, false);
        c.SetData(data, 0);
        return c;
    }
}
