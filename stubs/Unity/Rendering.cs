// Stand-in for the game engine (UnityEngine): shaders, materials, textures, meshes, renderers, lights, cameras, canvases.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Imitates the engine's rendering types as plain data: materials store properties, textures hold
/// pixel arrays, meshes keep copied geometry with computed normals and bounds, and renderers keep
/// material arrays; nothing is ever drawn.
/// </summary>
public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum LightType { Point }
public enum LightShadows { None }
public enum LineAlignment { View }
public enum RenderMode { ScreenSpaceOverlay }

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
    public Material(Shader shader) { this.shader = shader; }
    internal static Material Default => _default ??= new Material(Shader.Find("Default-Material")) { name = "Default-Material" };
    static Material _default;
    internal override void Cloned(Object source)
    {
        var m = (Material)source;
        foreach (var kv in m._props) _props[kv.Key] = kv.Value;
        _keywords.UnionWith(m._keywords);
    }

    /// <summary>
    /// Setters only store each value under a type letter plus the name, and no getters are offered,
    /// unlike Unity, where GetColor and GetFloat read them back.
    /// </summary>
    public void SetColor(string name, Color value) => _props["c" + name] = value;
    public void SetFloat(string name, float value) => _props["f" + name] = value;
    public void SetTexture(string name, Texture value) => _props["t" + name] = value;
    public void SetTextureScale(string name, Vector2 value) => _props["s" + name] = value;
    public void SetTextureOffset(string name, Vector2 value) => _props["o" + name] = value;
}

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
}

// Keeps its pixels, row 0 at the bottom.
public sealed class Texture2D : Texture
{
    Color[] _px;
    public TextureFormat format { get; }
    /// <summary>
    /// mipChain is ignored and only one pixel array is kept, whereas Unity also builds a mipmap
    /// chain when it is true.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        format = textureFormat;
        _px = new Color[width * height];
    }
    public void SetPixels(Color[] colors) => Array.Copy(colors, _px, Math.Min(colors.Length, _px.Length));
    public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < _px.Length; i++) _px[i] = colors[i]; }
    // Nothing to upload: there is no GPU.
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
}

public sealed class Sprite : Object { }

public sealed class Mesh : Object
{
    Vector3[] _v = new Vector3[0], _n = new Vector3[0];
    Vector2[] _uv = new Vector2[0];
    int[] _tris = new int[0];
    public Vector3[] vertices { get => (Vector3[])_v.Clone(); set => _v = (Vector3[])value.Clone(); }
    public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
    public int[] triangles { get => (int[])_tris.Clone(); set => _tris = (int[])value.Clone(); }
    public Bounds bounds { get; set; }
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
            // Eight shared corners make each vertex normal a blend of the faces meeting there,
            // unlike Unity's cube, whose 24 vertices keep flat face normals.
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
    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public Material sharedMaterial
    {
        get => _mats.Length > 0 ? _mats[0] : null;
        set { var m = _mats.Length > 0 ? (Material[])_mats.Clone() : new Material[1]; m[0] = value; _mats = m; }
    }
    public Material[] sharedMaterials
    {
        get => (Material[])_mats.Clone();
        set { _mats = value == null ? new Material[0] : (Material[])value.Clone(); }
    }
}

public class MeshRenderer : Renderer { }

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class LineRenderer : Renderer
{
    Vector3[] _points = new Vector3[0];
    public int positionCount { get => _points.Length; set => Array.Resize(ref _points, Math.Max(0, value)); }
    public float widthMultiplier { get; set; } = 1f;
    public LineAlignment alignment { get; set; }
    public bool generateLightingData { get; set; }
    public void SetPositions(Vector3[] positions) => Array.Copy(positions, _points, Math.Min(positions.Length, _points.Length));
}

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
}

public class Camera : Behaviour { }

[RequireComponent(typeof(RectTransform))]
public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}
