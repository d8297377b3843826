// Stand-in for the game engine (UnityEngine): the frame loop, script messages, coroutines, copying and destroying.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine;

public static class Time
{
    static double _time, _unscaled;
    public static float time => (float)_time;
    public static float unscaledTime => (float)_unscaled;
    // Game time, not the wall clock, so both peers and the tests agree on it.
    public static float realtimeSinceStartup => (float)_unscaled;
    public static float deltaTime { get; private set; } = Loop.Dt;
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; private set; }
    /// <summary>
    /// Each step moves time by the fixed Loop.Dt of 0.02 s passed from Step, so deltaTime is always
    /// 0.02 times timeScale, where the engine measures real frame time. For example, a timeScale of
    /// 0.5 gives a deltaTime of 0.01, so time grows by 0.01 per frame while unscaledTime grows by
    /// 0.02.
    /// </summary>
    internal static void Advance(float dt)
    {
        frameCount++;
        deltaTime = dt * timeScale;
        _time += deltaTime;
        _unscaled += dt;
    }
}

public class YieldInstruction { }
public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour Owner;
    internal readonly Stack<IEnumerator> Stack = new();
    internal object Wait;
    internal int Frame;
    internal bool Done;
}

internal static class Loop
{
    internal const float Dt = 0.02f;
    internal static int Frame;
    internal static readonly List<MonoBehaviour> Behaviours = new();
    internal static readonly List<Coroutine> Routines = new();
    static readonly List<Object> EndOfFrame = new();
    static readonly List<(Object o, float at)> Later = new();

    const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, LateUpdate = 4, OnDisable = 5, OnDestroy = 6;
    static readonly string[] Names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
    static readonly Dictionary<Type, MethodInfo[]> Messages = new();
    static readonly Dictionary<Type, FieldInfo[]> FieldCache = new();

    // The most derived parameterless declaration of each message, whatever its access.
    static MethodInfo[] Methods(Type type)
    {
        if (Messages.TryGetValue(type, out var ms)) return ms;
        ms = new MethodInfo[Names.Length];
        for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            for (int i = 0; i < Names.Length; i++)
                ms[i] ??= t.GetMethod(Names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return Messages[type] = ms;
    }

    // Exceptions in scripts are logged and the frame goes on, as in the engine.
    static object Call(MonoBehaviour b, int msg)
    {
        var m = Methods(b.GetType())[msg];
        if (m == null) return null;
        try { return m.Invoke(b, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
    }

    internal static void Step()
    {
        Frame++;
        Time.Advance(Dt);
        var bs = Behaviours.ToArray();
        foreach (var b in bs)
            if (!b._dead && b._on && !b._started)
            {
                b._started = true;
                if (Call(b, Start) is IEnumerator e) b.StartCoroutine(e);
            }
        foreach (var b in bs) if (!b._dead && b._on && b._started) Call(b, Update);
        foreach (var c in Routines.ToArray()) Resume(c);
        foreach (var b in bs) if (!b._dead && b._on && b._started) Call(b, LateUpdate);
        for (int i = 0; i < Later.Count; i++)
            if (Time.time >= Later[i].at - 1e-4f) { EndOfFrame.Add(Later[i].o); Later.RemoveAt(i--); }
        while (EndOfFrame.Count > 0)
        {
            var due = EndOfFrame.ToArray();
            EndOfFrame.Clear();
            foreach (var o in due) Kill(o);
        }
        Behaviours.RemoveAll(b => b._dead);
        Routines.RemoveAll(c => c.Done);
        Object.Live.RemoveAll(o => o._dead);
        Physics.Boxes.RemoveAll(b => b._dead);
    }

    internal static bool Active(Object o) => o is GameObject g ? g.activeInHierarchy : !(o is Component c) || c._go != null && c._go.activeInHierarchy;

    internal static object New(Type type)
    {
        object o;
        try { o = Activator.CreateInstance(type, true); }
        catch (MissingMethodException) { o = FormatterServices.GetUninitializedObject(type); }
        if (o is Object u) Object.Register(u);
        return o;
    }

    internal static void Attached(Component c)
    {
        if (c is MonoBehaviour b) Behaviours.Add(b);
        if (c is BoxCollider x) Physics.Boxes.Add(x);
    }

    // ---- activation ----

    internal static void Wake(Component c)
    {
        if (c._dead || c._go == null || !c._go._live) return;
        if (!c._awoken)
        {
            c._awoken = true;
            c.EngineAwake();
            if (c is MonoBehaviour mb) Call(mb, Awake);
        }
        Enable(c);
    }

    static void Enable(Component c)
    {
        if (c is MonoBehaviour b && !b._on && b.enabled && !b._dead && b._go._live)
        {
            b._on = true;
            Call(b, OnEnable);
        }
    }

    static void Disable(Component c)
    {
        if (c is MonoBehaviour b && b._on) { b._on = false; Call(b, OnDisable); }
    }

    internal static void EnabledChanged(Behaviour b)
    {
        if (b.enabled) { if (b._awoken) Enable(b); }
        else Disable(b);
    }

    internal static void Refresh(GameObject g)
    {
        var p = g._t._parent;
        Set(g, g._self && (p is null || p._go._live));
    }

    static void Set(GameObject g, bool live)
    {
        if (g._dead) return;
        if (g._live != live)
        {
            g._live = live;
            foreach (var c in g._comps.ToArray())
                if (live) Wake(c); else Disable(c);
        }
        foreach (var k in g._t._kids.ToArray()) Set(k._go, g._live && k._go._self);
    }

    // ---- destroying ----

    internal static void Destroy(Object o, float t)
    {
        if (o is null || o._dead) return;
        if (t > 0) Later.Add((o, Time.time + t)); else EndOfFrame.Add(o);
    }

    internal static void Kill(Object o)
    {
        if (o is null || o._dead) return;
        switch (o)
        {
            case GameObject g: KillGo(g); break;
            case Transform _: Debug.LogError("Can't destroy Transform component. Destroy the GameObject instead."); break;
            case Component c:
                Disable(c);
                if (c._awoken && c is MonoBehaviour b) Call(b, OnDestroy);
                c._dead = true;
                c._go?._comps.Remove(c);
                break;
            default: o._dead = true; break;
        }
    }

    // OnDisable then OnDestroy for the object's scripts, then its children, then the object goes.
    static void KillGo(GameObject g)
    {
        if (g._dead) return;
        foreach (var c in g._comps.ToArray()) Disable(c);
        foreach (var c in g._comps.ToArray())
        {
            if (c._awoken && c is MonoBehaviour b) Call(b, OnDestroy);
            c._dead = true;
        }
        foreach (var k in g._t._kids.ToArray()) KillGo(k._go);
        g._dead = true;
        g._live = false;
        g._t._parent?._kids.Remove(g._t);
    }

    // ---- coroutines ----

    internal static Coroutine StartCoroutine(MonoBehaviour b, IEnumerator e)
    {
        if (e == null) throw new ArgumentNullException("routine");
        if (b._go == null || !b._go.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the game object '{b.name}' is inactive!");
            return null;
        }
        var c = new Coroutine { Owner = b };
        c.Stack.Push(e);
        Routines.Add(c);
        Advance(c);
        return c;
    }

    // Runs the routine to its next wait; a yielded enumerator runs nested until it ends.
    static void Advance(Coroutine c)
    {
        while (!c.Done)
        {
            var top = c.Stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); c.Done = true; return; }
            if (!more)
            {
                c.Stack.Pop();
                if (c.Stack.Count == 0) c.Done = true;
                continue;
            }
            var y = top.Current;
            if (y is IEnumerator inner) { c.Stack.Push(inner); continue; }
            c.Wait = y;
            c.Frame = Frame;
            return;
        }
    }

    static void Resume(Coroutine c)
    {
        if (c.Done) return;
        if (c.Owner._dead || !c.Owner._go.activeInHierarchy) { c.Done = true; return; }
        // Every yielded value other than a Coroutine, WaitForSeconds and WaitForEndOfFrame
        // included, resumes on the first frame after the one it was yielded in. The engine instead
        // honours each wait's kind and length, so a WaitForSeconds(1) that the engine would hold
        // for a second ends here after one 0.02 s step.
        bool ready = c.Wait switch
        {
            Coroutine other => other.Done,
            _ => Frame > c.Frame,
        };
        if (ready) Advance(c);
    }

    // ---- Instantiate ----

    internal static Object Clone(Object original, Transform parent, bool stays, bool placed, Vector3 pos, Quaternion rot)
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        var src = original as GameObject ?? (original as Component)?._go;
        if (src == null)
        {
            // Assets (ScriptableObjects, materials...): a shallow copy of their fields.
            var o = (Object)New(original.GetType());
            CopyFields(original, o, null);
            o._name = original._name + "(Clone)";
            o.Cloned(original);
            return o;
        }
        var map = new Dictionary<Object, Object>();
        var root = Copy(src, map);
        foreach (var kv in map)
            if (kv.Key is Component c)
            {
                CopyFields(c, kv.Value, map);
                kv.Value.Cloned(c);
                if (!(c is Transform)) Attached((Component)kv.Value);
            }
        var t = root._t;
        Vector3 wp = src._t.position;
        var wr = src._t.rotation;
        t._parent = parent is null || parent._dead ? null : parent;
        t._parent?._kids.Add(t);
        if (placed) { t.rotation = rot; t.position = pos; }
        else if (t._parent is null || stays)
        {
            t.rotation = wr;
            t.position = wp;
            if (!(t._parent is null)) t._ls = Transform.Unscale(src._t.lossyScale, t._parent.lossyScale);
        }
        root._name += "(Clone)";
        Refresh(root);
        return original is GameObject ? root : map[original];
    }

    // The copy's objects and components, bare; fields are filled in once every copy exists.
    static GameObject Copy(GameObject g, Dictionary<Object, Object> map)
    {
        var n = new GameObject(g._t.GetType(), true)
            { _name = g._name, layer = g.layer, tag = g.tag, _self = g._self, hideFlags = g.hideFlags };
        map[g] = n;
        map[g._t] = n._t;
        foreach (var c in g._comps)
        {
            if (c is Transform || c._dead) continue;
            var k = (Component)New(c.GetType());
            k._go = n;
            n._comps.Add(k);
            map[c] = k;
        }
        foreach (var kid in g._t._kids)
        {
            var kc = Copy(kid._go, map);
            kc._t._parent = n._t;
            n._t._kids.Add(kc._t);
        }
        return n;
    }

    // Every instance field of every class in the chain except [NonSerialized] ones and delegates.
    static FieldInfo[] Fields(Type type)
    {
        if (FieldCache.TryGetValue(type, out var fs)) return fs;
        var list = new List<FieldInfo>();
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
        return FieldCache[type] = list.ToArray();
    }

    static void CopyFields(object from, object to, Dictionary<Object, Object> map)
    {
        foreach (var f in Fields(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
    }

    // References into the copied hierarchy point at the copies; arrays and lists are new collections.
    static object Remap(object v, Dictionary<Object, Object> map)
    {
        if (v == null || map == null) return v;
        if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
        if (v is Array a && a.Rank == 1)
        {
            var c = (Array)a.Clone();
            if (!a.GetType().GetElementType().IsValueType)
                for (int i = 0; i < c.Length; i++) c.SetValue(Remap(c.GetValue(i), map), i);
            return c;
        }
        var type = v.GetType();
        if (v is IList l && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var c = (IList)Activator.CreateInstance(type);
            foreach (var x in l) c.Add(Remap(x, map));
            return c;
        }
        // Any other reference, such as an instance of a plain serializable class, is shared with
        // the original here. The engine gives the clone its own copy of serialized plain-class
        // fields.
        return v;
    }
}
