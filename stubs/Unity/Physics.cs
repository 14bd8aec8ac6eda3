// Stand-in for the Unity engine: colliders, Rigidbody, layers, the queries (Raycast, CheckBox) over
// collider boxes and the game's terrain, and trigger entry checks each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal, Ignore, Collide
}

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
}

public abstract class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;

    public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
    internal bool Live => !destroyed && enabled && gameObject.activeInHierarchy;

    // The world box that queries test: centre, orientation and half size.
    internal abstract void Box(out Vector3 center, out Quaternion rotation, out Vector3 half);

    // The box's local centre and half size turned into the world by this transform.
    protected void Place(Vector3 localCenter, Vector3 localHalf, out Vector3 center, out Quaternion rotation, out Vector3 half)
    {
        center = transform.TransformPoint(localCenter);
        rotation = transform.rotation;
        half = Abs(Vector3.Scale(transform.lossyScale, localHalf));
    }

    internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;

    internal override void Box(out Vector3 c, out Quaternion r, out Vector3 h) => Place(center, size * 0.5f, out c, out r, out h);
}

// Spheres and capsules are tested as the boxes around them.
public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;

    internal override void Box(out Vector3 c, out Quaternion r, out Vector3 h)
    {
        Vector3 s = Abs(transform.lossyScale);
        float size = radius * Math.Max(s.x, Math.Max(s.y, s.z));
        c = transform.TransformPoint(center);
        r = Quaternion.identity;
        h = new Vector3(size, size, size);
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f, height = 2f;
    public int direction = 1;

    internal override void Box(out Vector3 c, out Quaternion r, out Vector3 h)
    {
        var half = new Vector3(radius, radius, radius);
        half[direction] = Math.Max(height * 0.5f, radius);
        Place(center, half, out c, out r, out h);
    }
}

// Nothing falls here; a body marks what can enter triggers and holds a velocity.
public class Rigidbody : Component
{
    public Vector3 linearVelocity;

    public Vector3 position { get => transform.position; set => transform.position = value; }
}

public struct LayerMask
{
    private static readonly string[] s_names =
    {
        "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece",
        "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox",
        "character_noenv", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
        "character_net", "skybox", "vehicle", "smoke", null, null
    };

    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);

    // Unknown names add nothing to the mask.
    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames)
        {
            if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
        }
        return mask;
    }
}

public static class Physics
{
    public const int AllLayers = -1;
    private const int TerrainBit = 1 << 11;

    // The game's ground: the height at (x, z). It lies on the "terrain" layer.
    public static Func<float, float, float> TerrainHeight;

    private static HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();

    // The nearest hit among the colliders and the terrain (whose hits have no collider).
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        Vector3 dir = direction.normalized;
        bool hit = false;
        foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
        {
            c.Box(out Vector3 center, out Quaternion rot, out Vector3 half);
            if (dir != Vector3.zero && RayBox(origin, dir, center, rot, half, maxDistance, out float t, out Vector3 n))
            {
                hit = true;
                maxDistance = t;
                hitInfo = new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = c };
            }
        }
        if ((layerMask & TerrainBit) != 0 && RayTerrain(origin, dir, maxDistance, out float tt))
        {
            hit = true;
            Vector3 p = origin + dir * tt;
            const float e = 0.5f;
            Func<float, float, float> h = TerrainHeight;
            Vector3 n = new Vector3(h(p.x - e, p.z) - h(p.x + e, p.z), 2f * e, h(p.x, p.z - e) - h(p.x, p.z + e)).normalized;
            hitInfo = new RaycastHit { point = p, normal = n, distance = tt };
        }
        return hit;
    }

    public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        // An all-zero quaternion (the default argument) means no rotation.
        if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
        foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
        {
            c.Box(out Vector3 bc, out Quaternion br, out Vector3 bh);
            if (BoxesOverlap(center, orientation, halfExtents, bc, br, bh)) return true;
        }
        if ((layerMask & TerrainBit) == 0 || TerrainHeight == null) return false;
        // The box touches the ground if the ground under its centre or a footprint corner is above its bottom.
        Vector3 e = AxisExtents(orientation, halfExtents);
        for (int i = 0; i < 5; i++)
        {
            float x = i == 0 ? 0f : i % 2 == 0 ? e.x : -e.x, z = i == 0 ? 0f : i < 3 ? e.z : -e.z;
            if (TerrainHeight(center.x + x, center.z + z) > center.y - e.y) return true;
        }
        return false;
    }

    // Triggers are skipped unless the query asks to collide with them.
    private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
    {
        Engine.s_colliders.RemoveAll(c => c.destroyed);
        return Engine.s_colliders.FindAll(c => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0
            && (!c.isTrigger || q == QueryTriggerInteraction.Collide));
    }

    // Half sizes along the world axes of a turned box.
    internal static Vector3 AxisExtents(Quaternion r, Vector3 h) =>
        Collider.Abs(r * Vector3.right) * h.x + Collider.Abs(r * Vector3.up) * h.y + Collider.Abs(r * Vector3.forward) * h.z;

    // Slab test in the box's own frame; as in the engine, a ray that starts inside a box misses it.
    private static bool RayBox(Vector3 o, Vector3 d, Vector3 c, Quaternion r, Vector3 h, float max, out float t, out Vector3 normal)
    {
        Quaternion inv = Quaternion.Inverse(r);
        Vector3 lo = inv * (o - c), ld = inv * d, n = Vector3.zero;
        float tmax = max;
        bool entered = false;
        t = 0f;
        normal = Vector3.zero;
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(ld[i]) < 1e-8f)
            {
                if (Math.Abs(lo[i]) > h[i]) return false;
                continue;
            }
            float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i], side = t1 > t2 ? 1f : -1f;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > t)
            {
                // The ray enters through this face last, so this face is the one it hits.
                t = t1;
                entered = true;
                n = Vector3.zero;
                n[i] = side;
            }
            tmax = Math.Min(tmax, t2);
            if (t > tmax) return false;
        }
        normal = r * n;
        return entered;
    }

    // Separating axis test for two turned boxes.
    internal static bool BoxesOverlap(Vector3 ca, Quaternion ra, Vector3 ha, Vector3 cb, Quaternion rb, Vector3 hb)
    {
        Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
        Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
        var axes = new List<Vector3>(a);
        axes.AddRange(b);
        foreach (Vector3 x in a)
        {
            foreach (Vector3 y in b)
            {
                if (Vector3.Cross(x, y).sqrMagnitude > 1e-8f) axes.Add(Vector3.Cross(x, y).normalized);
            }
        }
        foreach (Vector3 l in axes)
        {
            float reach = 0f;
            for (int i = 0; i < 3; i++) reach += Math.Abs(Vector3.Dot(a[i], l)) * ha[i] + Math.Abs(Vector3.Dot(b[i], l)) * hb[i];
            if (Math.Abs(Vector3.Dot(cb - ca, l)) > reach) return false;
        }
        return true;
    }

    // Marches along the ray until it goes under the ground, then narrows the crossing down.
    private static bool RayTerrain(Vector3 o, Vector3 d, float max, out float t)
    {
        t = 0f;
        Func<float, float, float> h = TerrainHeight;
        float Above(float s) => o.y + d.y * s - h(o.x + d.x * s, o.z + d.z * s);
        if (h == null || d == Vector3.zero || Above(0f) < 0f) return false;
        if (d.x * d.x + d.z * d.z < 1e-12f)
        {
            t = Above(0f) / -d.y;
            return d.y < 0f && t <= max;
        }
        float limit = Math.Min(max, 100000f), step = Math.Max(0.25f, limit / 4000f), lo = 0f;
        for (float s = Math.Min(step, limit); ; s = Math.Min(s + step, limit))
        {
            if (Above(s) <= 0f)
            {
                for (int i = 0; i < 24; i++)
                {
                    float mid = (lo + s) * 0.5f;
                    if (Above(mid) > 0f) lo = mid;
                    else s = mid;
                }
                t = s;
                return true;
            }
            if (s >= limit) return false;
            lo = s;
        }
    }

    // Once a frame: a body's collider that starts to overlap a trigger sends it OnTriggerEnter.
    internal static void CheckTriggers()
    {
        Engine.s_colliders.RemoveAll(c => c.destroyed);
        var live = Engine.s_colliders.FindAll(c => c.Live).ConvertAll(c => (col: c, body: c.attachedRigidbody));
        var now = new HashSet<(Collider, Collider)>();
        foreach (var (trigger, triggerBody) in live)
        {
            if (!trigger.isTrigger) continue;
            trigger.Box(out Vector3 tc, out Quaternion tr, out Vector3 th);
            foreach (var (other, body) in live)
            {
                if (other == trigger || body == null || ReferenceEquals(body, triggerBody)) continue;
                other.Box(out Vector3 oc, out Quaternion or, out Vector3 oh);
                if (BoxesOverlap(tc, tr, th, oc, or, oh)) now.Add((trigger, other));
            }
        }
        HashSet<(Collider, Collider)> before = s_touching;
        s_touching = now;
        foreach (var (trigger, other) in now)
        {
            if (before.Contains((trigger, other))) continue;
            foreach (Component c in trigger.gameObject.comps.ToArray())
            {
                if (c is MonoBehaviour b && !b.destroyed && !trigger.destroyed) Engine.Send(b, "OnTriggerEnter", other);
            }
        }
    }
}
