// Stand-in for the game engine (UnityEngine): colliders, layers and ray casts against box colliders.
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    /// <summary>
    /// Carries only point, normal and distance; Unity's RaycastHit also reports the collider and
    /// transform that were hit.
    /// </summary>
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public virtual Bounds bounds => new(transform.position, Vector3.zero);
    // The world box around local box (c, s).
    internal Bounds Around(Vector3 c, Vector3 s)
    {
        var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
        for (int i = 0; i < 8; i++)
            b.Encapsulate(transform.TransformPoint(c + Vector3.Scale(s * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
        return b;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    public override Bounds bounds => Around(center, size);

    // Slab test in the box's own space; the ray parameter is the world distance because the
    // direction is mapped with the same affine transform. A ray starting inside does not hit.
    internal bool Hit(Vector3 origin, Vector3 dir, float max, out float dist, out Vector3 normal)
    {
        dist = 0; normal = default;
        var t = transform;
        var o = t.InverseTransformPoint(origin) - center;
        var d = t.InverseTransformVector(dir);
        float near = float.NegativeInfinity, far = float.PositiveInfinity, side = 0;
        int axis = -1;
        for (int i = 0; i < 3; i++)
        {
            float e = Mathf.Abs(size[i]) * 0.5f;
            if (Mathf.Abs(d[i]) < 1e-12f) { if (o[i] < -e || o[i] > e) return false; continue; }
            float t1 = (-e - o[i]) / d[i], t2 = (e - o[i]) / d[i], s = -1;
            if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
            if (t1 > near) { near = t1; axis = i; side = s; }
            if (t2 < far) far = t2;
            if (near > far) return false;
        }
        if (axis < 0 || near < 0 || near > max) return false;
        var n = Vector3.zero;
        n[axis] = side;
        dist = near;
        normal = t.TransformDirection(n).normalized;
        return true;
    }
}

// Not ray cast (only boxes are); they hold their shape and report bounds.
public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public override Bounds bounds => Around(center, Vector3.one * radius * 2f);
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    public override Bounds bounds { get { var s = Vector3.one * radius * 2f; s[direction] = Mathf.Max(height, radius * 2f); return Around(center, s); } }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    public override Bounds bounds => sharedMesh != null ? Around(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;
}

public class CharacterController : Collider
{
    /// <summary>
    /// Here this can be set freely and is never updated by the stub; in Unity it is read-only and
    /// set by moving the controller.
    /// </summary>
    public bool isGrounded { get; set; }
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public override Bounds bounds => Around(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 1 << 2;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
    public const int AllLayers = -1;
    public static bool queriesHitTriggers = true;
    internal static readonly List<BoxCollider> Boxes = new();

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out _);
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var d = end - start;
        return Cast(start, d, d.magnitude, layerMask, queryTriggerInteraction, out hitInfo);
    }

    // The nearest hit on an enabled box collider of an active object whose layer is in the mask.
    internal static bool Cast(Vector3 origin, Vector3 direction, float max, int mask, QueryTriggerInteraction q, out RaycastHit hit)
    {
        hit = default;
        var len = direction.magnitude;
        if (len < 1e-9f) return false;
        var dir = direction / len;
        bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        bool found = false;
        foreach (var b in Boxes)
        {
            if (b._dead || !b.enabled || b._go == null || !b._go.activeInHierarchy || b.isTrigger && !triggers || (mask & (1 << b._go.layer)) == 0) continue;
            if (!b.Hit(origin, dir, max, out var dist, out var n)) continue;
            max = dist;
            found = true;
            hit = new RaycastHit { point = origin + dir * dist, normal = n, distance = dist };
        }
        return found;
    }
}
