// Stand-in for the game engine (UnityEngine): shaders, materials, textures, meshes, renderers, lights, cameras, canvases.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum LightType { Spot, Directional, Point, Rectangle, Disc }
public enum LightShadows { None, Hard, Soft }
public enum LineAlignment { View, TransformZ }
public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

// Any name is a shader here: there is no renderer to lack one.
public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> Known = new();
    Shader() { }
    public static Shader Find(string name)
    {
        if (name == null) return null;
        if (!Known.TryGetValue(name, out var s) || s == null) Known[name] = s = new Shader { name = name };
        return s;
    }
}

public class Material : Object
{
    [NonSerialized] readonly Dictionary<string, object> _props = new();
    [NonSerialized] readonly HashSet<string> _keywords = new();
    public Shader shader { get; set; }
    public int renderQueue { get; set; } = -1;
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source) { shader = source.shader; name = source.name; Cloned(source); }
    internal static Material Default => _default ??= new Material(Shader.Find("Default-Material")) { name = "Default-Material" };
    static Material _default;
    internal override void Cloned(Object source)
    {
        var m = (Material)source;
        foreach (var kv in m._props) _props[kv.Key] = kv.Value;
        _keywords.UnionWith(m._keywords);
    }

    T Get<T>(string key, T fallback) => _props.TryGetValue(key, out var v) ? (T)v : fallback;
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public bool HasProperty(string name) => _props.ContainsKey("c" + name) || _props.ContainsKey("f" + name) || _props.ContainsKey("t" + name);
    public void SetColor(string name, Color value) => _props["c" + name] = value;
    public Color GetColor(string name) => Get("c" + name, Color.white);
    public void SetFloat(string name, float value) => _props["f" + name] = value;
    public float GetFloat(string name) => Get("f" + name, 0f);
    public void SetInt(string name, int value) => SetFloat(name, value);
    public int GetInt(string name) => (int)GetFloat(name);
    public void SetTexture(string name, Texture value) => _props["t" + name] = value;
    public Texture GetTexture(string name) => Get<Texture>("t" + name, null);
    public void SetTextureScale(string name, Vector2 value) => _props["s" + name] = value;
    public Vector2 GetTextureScale(string name) => Get("s" + name, Vector2.one);
    public void SetTextureOffset(string name, Vector2 value) => _props["o" + name] = value;
    public Vector2 GetTextureOffset(string name) => Get("o" + name, Vector2.zero);
    public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
}

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
}

// Keeps its pixels, row 0 at the bottom.
public sealed class Texture2D : Texture
{
    Color[] _px;
    public TextureFormat format { get; }
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        format = textureFormat;
        _px = new Color[width * height];
    }
    public void SetPixels(Color[] colors) => Array.Copy(colors, _px, Math.Min(colors.Length, _px.Length));
    public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < _px.Length; i++) _px[i] = colors[i]; }
    public void SetPixel(int x, int y, Color c) => _px[y * width + x] = c;
    public Color GetPixel(int x, int y) => _px[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    public Color[] GetPixels() => (Color[])_px.Clone();
    // Nothing to upload: there is no GPU.
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; internal set; }
}

public sealed class Mesh : Object
{
    Vector3[] _v = new Vector3[0], _n = new Vector3[0];
    Vector2[] _uv = new Vector2[0];
    int[] _tris = new int[0];
    public Vector3[] vertices { get => (Vector3[])_v.Clone(); set => _v = (Vector3[])value.Clone(); }
    public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = (Vector3[])value.Clone(); }
    public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
    public int[] triangles { get => (int[])_tris.Clone(); set => _tris = (int[])value.Clone(); }
    public int vertexCount => _v.Length;
    public Bounds bounds { get; set; }
    public void Clear() { _v = _n = new Vector3[0]; _uv = new Vector2[0]; _tris = new int[0]; }
    // Each vertex gets the normalised sum of its faces' area-weighted normals.
    public void RecalculateNormals()
    {
        var n = new Vector3[_v.Length];
        for (int i = 0; i + 2 < _tris.Length; i += 3)
        {
            int a = _tris[i], b = _tris[i + 1], c = _tris[i + 2];
            var f = Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
            n[a] += f; n[b] += f; n[c] += f;
        }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        _n = n;
    }
    public void RecalculateBounds()
    {
        if (_v.Length == 0) { bounds = default; return; }
        var b = new Bounds(_v[0], Vector3.zero);
        foreach (var p in _v) b.Encapsulate(p);
        bounds = b;
    }

    static readonly Dictionary<PrimitiveType, Mesh> Primitives = new();
    // A unit cube is a real one; the other shapes carry their name and extent.
    internal static Mesh Primitive(PrimitiveType type)
    {
        if (Primitives.TryGetValue(type, out var m) && m != null) return m;
        m = new Mesh { name = type.ToString() };
        if (type == PrimitiveType.Cube)
        {
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            m._v = v;
            m._tris = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals();
            m.RecalculateBounds();
        }
        else m.bounds = new Bounds(Vector3.zero, type switch
        {
            PrimitiveType.Plane => new Vector3(10, 0, 10),
            PrimitiveType.Quad => new Vector3(1, 1, 0),
            PrimitiveType.Sphere => Vector3.one,
            _ => new Vector3(1, 2, 1),
        });
        return Primitives[type] = m;
    }
}

public class Renderer : Component
{
    Material[] _mats = new Material[0];
    [NonSerialized] bool _own;
    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public Material sharedMaterial
    {
        get => _mats.Length > 0 ? _mats[0] : null;
        set { var m = _mats.Length > 0 ? (Material[])_mats.Clone() : new Material[1]; m[0] = value; _mats = m; _own = false; }
    }
    public Material[] sharedMaterials
    {
        get => (Material[])_mats.Clone();
        set { _mats = value == null ? new Material[0] : (Material[])value.Clone(); _own = false; }
    }
    // The first read makes this renderer its own copy of the shared material.
    public Material material
    {
        get
        {
            if (!_own && sharedMaterial != null)
            {
                var m = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                sharedMaterial = m;
                _own = true;
            }
            return sharedMaterial;
        }
        set => sharedMaterial = value;
    }
}

public class MeshRenderer : Renderer { }

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
    public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
}

public class LineRenderer : Renderer
{
    Vector3[] _points = new Vector3[0];
    public int positionCount { get => _points.Length; set => Array.Resize(ref _points, Math.Max(0, value)); }
    public float widthMultiplier { get; set; } = 1f;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public LineAlignment alignment { get; set; }
    public bool generateLightingData { get; set; }
    public bool useWorldSpace { get; set; } = true;
    public bool loop { get; set; }
    public void SetPositions(Vector3[] positions) => Array.Copy(positions, _points, Math.Min(positions.Length, _points.Length));
    public void SetPosition(int index, Vector3 position) => _points[index] = position;
    public Vector3 GetPosition(int index) => _points[index];
    public int GetPositions(Vector3[] positions)
    {
        int n = Math.Min(positions.Length, _points.Length);
        Array.Copy(_points, positions, n);
        return n;
    }
}

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float range { get; set; } = 10f;
    public float intensity { get; set; } = 1f;
    public float spotAngle { get; set; } = 30f;
    public LightShadows shadows { get; set; }
}

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public int cullingMask { get; set; } = -1;
    // The first enabled camera on an active object tagged MainCamera.
    public static Camera main
    {
        get
        {
            foreach (var c in FindObjectsOfType<Camera>()) if (c.enabled && c.CompareTag("MainCamera")) return c;
            return null;
        }
    }
}

[RequireComponent(typeof(RectTransform))]
public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public Camera worldCamera { get; set; }
}
