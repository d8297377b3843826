// Stand-in for the game engine (UnityEngine): objects, the hierarchy, components, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

// AddComponent adds the listed components first when they are missing.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class RequireComponent : Attribute
{
    internal readonly Type[] Types;
    public RequireComponent(params Type[] types) { Types = types; }
}

public class Object
{
    static int _count;
    // Every object not yet destroyed, in creation order (FindObjectsOfType, Resources).
    internal static readonly List<Object> Live = new();
    [NonSerialized] internal int _id;
    [NonSerialized] internal bool _dead;
    internal string _name = "";
    public HideFlags hideFlags;

    public Object() { Register(this); }
    internal static void Register(Object o)
    {
        if (o._id != 0) return;
        o._id = ++_count;
        Live.Add(o);
    }

    public string name
    {
        get => this is Component c ? c._go?._name ?? "" : _name;
        set { if (this is Component c) { if (c._go != null) c._go._name = value; } else _name = value; }
    }
    public override string ToString() => $"{name} ({GetType().FullName})";
    // Copies made by Instantiate fix up engine state that is not a plain field copy.
    internal virtual void Cloned(Object source) { }

    // A destroyed object compares equal to null, as in the engine.
    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a._dead, bn = b is null || b._dead;
        if (an || bn) return an && bn;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !(o is null) && !o._dead;
    public override bool Equals(object other) => other is Object o ? this == o : other is null && _dead;
    public override int GetHashCode() => _id;

    public static T Instantiate<T>(T original) where T : Object => (T)Loop.Clone(original, null, true, false, default, default);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        => (T)Loop.Clone(original, parent, worldPositionStays, false, default, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        => (T)Loop.Clone(original, null, false, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        => (T)Loop.Clone(original, parent, false, true, position, rotation);

    public static void Destroy(Object obj, float t = 0f) => Loop.Destroy(obj, t);
    /// <summary>
    /// allowDestroyingAssets is ignored here, so the object is always removed at once; Unity
    /// refuses to destroy an asset unless that argument is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Loop.Kill(obj);
    // There are no scenes here, so every object already outlives scene loads.
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        => Live.Where(o => !o._dead && o is T && (includeInactive || Loop.Active(o))).Cast<T>().ToArray();
    public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object
        => (T)Live.FirstOrDefault(o => !o._dead && o is T && (includeInactive || Loop.Active(o)));
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Loop.New(type);
}

public static class Resources
{
    // Every live object of the type, active or not, assets included.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.Where(o => !o._dead && o is T).Cast<T>().ToArray();
}

public sealed class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> _comps = new();
    [NonSerialized] internal Transform _t;
    [NonSerialized] internal bool _live;
    internal bool _self = true;
    /// <summary>
    /// Any integer is kept here; Unity accepts only layers 0 to 31 and logs an error for any other
    /// value.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted here; Unity throws when the tag is not defined in the project.
    /// </summary>
    public string tag { get; set; } = "Untagged";

    public GameObject(string name, params Type[] components)
    {
        _name = name;
        _t = new Transform { _go = this };
        _comps.Add(_t);
        _live = true;
        foreach (var t in components ?? Type.EmptyTypes) AddComponent(t);
    }
    // A copy under construction for Instantiate: no lifecycle until it is placed.
    internal GameObject(Type transformType, bool bare)
    {
        _t = (Transform)Loop.New(transformType);
        _t._go = this;
        _comps.Add(_t);
    }

    public Transform transform => _t;
    public bool activeSelf => _self;
    public bool activeInHierarchy => _live && !_dead;
    public void SetActive(bool value)
    {
        if (_self == value || _dead) return;
        _self = value;
        Loop.Refresh(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (_dead) return null;
        if (typeof(Transform).IsAssignableFrom(type)) return type == typeof(RectTransform) && !(_t is RectTransform) ? Swap() : null;
        foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var need in r.Types)
                if (need != null && !need.IsAbstract && GetComponent(need) == null) AddComponent(need);
        var c = (Component)Loop.New(type);
        c._go = this;
        _comps.Add(c);
        Loop.Attached(c);
        if (_live) Loop.Wake(c);
        return c;
    }

    // A UI object's transform becomes a RectTransform, keeping its place in the hierarchy.
    RectTransform Swap()
    {
        var old = _t;
        var r = new RectTransform { _go = this, _lp = old._lp, _lr = old._lr, _ls = old._ls, _parent = old._parent };
        r._kids.AddRange(old._kids);
        foreach (var k in r._kids) k._parent = r;
        if (!(old._parent is null)) old._parent._kids[old._parent._kids.IndexOf(old)] = r;
        _comps[0] = _t = r;
        old._dead = true;
        return r;
    }

    public T GetComponent<T>()
    {
        foreach (var c in _comps) if (!c._dead && c is T t) return t;
        return default;
    }
    public Component GetComponent(Type type) => _comps.FirstOrDefault(c => !c._dead && type.IsInstanceOfType(c));
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() => _comps.Where(c => !c._dead).OfType<T>().ToArray();

    // Depth first, this object first; inactive objects only when asked.
    IEnumerable<GameObject> Below(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var k in _t._kids.ToArray())
            foreach (var g in k._go.Below(includeInactive)) yield return g;
    }
    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        foreach (var g in Below(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
        return default;
    }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Below(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = _t; !(t is null); t = t._parent)
            if (includeInactive || t._go.activeInHierarchy) { var c = t._go.GetComponent<T>(); if (c != null) return c; }
        return default;
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var g = new GameObject(type.ToString());
        g.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
        g.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
        switch (type)
        {
            case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
            case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
            case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
            default: g.AddComponent<MeshCollider>().sharedMesh = Mesh.Primitive(type); break;
        }
        return g;
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject _go;
    [NonSerialized] internal bool _awoken;
    public GameObject gameObject => _go;
    public Transform transform => _go?._t;
    public T GetComponent<T>() => _go.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _go.GetComponentsInChildren(includeInactive, results);
    public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    // Engine components that act on their own when woken (playOnAwake).
    internal virtual void EngineAwake() { }
}

public class Behaviour : Component
{
    bool _enabled = true;
    public bool enabled
    {
        get => _enabled;
        set { if (_enabled == value) return; _enabled = value; Loop.EnabledChanged(this); }
    }
}

public class MonoBehaviour : Behaviour
{
    // _on: OnEnable ran and OnDisable has not: the behaviour is active and enabled.
    [NonSerialized] internal bool _on, _started;
    public Coroutine StartCoroutine(IEnumerator routine) => Loop.StartCoroutine(this, routine);
}

public class Transform : Component
{
    internal Vector3 _lp;
    internal Quaternion _lr = Quaternion.identity;
    internal Vector3 _ls = Vector3.one;
    [NonSerialized] internal Transform _parent;
    [NonSerialized] internal readonly List<Transform> _kids = new();
    internal Transform() { }

    public Vector3 localPosition { get => _lp; set => _lp = value; }
    public Quaternion localRotation { get => _lr; set => _lr = value; }
    public Vector3 localScale { get => _ls; set => _ls = value; }
    public Vector3 position
    {
        get => _parent is null ? _lp : _parent.TransformPoint(_lp);
        set => _lp = _parent is null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => _parent is null ? _lr : _parent.rotation * _lr;
        set => _lr = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

    // Exact for any nesting: each level applies scale, then rotation, then translation.
    public Vector3 TransformPoint(Vector3 p)
    {
        var w = _lp + _lr * Vector3.Scale(_ls, p);
        return _parent is null ? w : _parent.TransformPoint(w);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var l = _parent is null ? p : _parent.InverseTransformPoint(p);
        return Unscale(Quaternion.Inverse(_lr) * (l - _lp), _ls);
    }
    public Vector3 InverseTransformVector(Vector3 v)
    {
        var l = _parent is null ? v : _parent.InverseTransformVector(v);
        return Unscale(Quaternion.Inverse(_lr) * l, _ls);
    }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    internal static Vector3 Unscale(Vector3 v, Vector3 s)
        => new(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public int childCount => _kids.Count;
    public Transform GetChild(int index) => _kids[index];
    public bool IsChildOf(Transform parent)
    {
        for (var t = this; !(t is null); t = t._parent) if (ReferenceEquals(t, parent)) return true;
        return false;
    }
    // A direct child by name, or a path of names separated by '/'.
    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
        {
            t = t._kids.FirstOrDefault(k => k._go._name == part);
            if (t is null) return null;
        }
        return t;
    }
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, _parent) || (!(p is null) && p.IsChildOf(this))) return;
        Vector3 wp = position, ws = lossyScale;
        var wr = rotation;
        _parent?._kids.Remove(this);
        _parent = p is null || p._dead ? null : p;
        _parent?._kids.Add(this);
        if (worldPositionStays)
        {
            rotation = wr;
            position = wp;
            _ls = _parent is null ? ws : Unscale(ws, _parent.lossyScale);
        }
        Loop.Refresh(_go);
    }
}

public class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new(100, 100);
    // The offsets are the edges relative to the anchors, derived from position, size and pivot.
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
    }
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
    }
}

public class AssetBundle : Object
{
    static readonly List<AssetBundle> Loaded = new();
    [NonSerialized] readonly Dictionary<string, Object> _assets = new();
    public bool isStreamedSceneAssetBundle { get; private set; }
    // No bundle format is readable here: every load fails, as with a corrupt bundle.
    public static AssetBundle LoadFromMemory(byte[] binary) => null;
    /// <summary>
    /// Nothing ever adds to Loaded, since LoadFromMemory always gives null, so this always returns
    /// an empty sequence, unlike Unity.
    /// </summary>
    public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.Where(b => b).ToArray();
    public bool Contains(string name) => _assets.ContainsKey(name);
    public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out var o) ? o as T : null;
}

public static class Debug
{
    public static void LogWarning(object message) => Write("Warning", message);
    public static void LogError(object message) => Write("Error", message);
    public static void LogException(Exception exception) => Write("Error", exception);
    /// <summary>
    /// Messages go only to standard output with a level prefix, not to Unity's log or console; an
    /// exception is written as its ToString text.
    /// </summary>
    static void Write(string level, object message) => Console.Out.WriteLine($"[{level}: Unity] {message}");
}
