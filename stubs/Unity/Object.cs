// Stand-in for the Unity engine: UnityEngine.Object (names, identity, the engine's null for destroyed
// objects, Destroy, Instantiate with the engine's copy rules), ScriptableObject, GameObject, Component.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private static int s_nextId;
    private int _id = ++s_nextId;
    private string _name = "";
    internal bool destroyed, dying;

    public virtual string name { get => _name; set => _name = value ?? ""; }

    // A destroyed object keeps its C# reference but reads as null, as in the engine.
    internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
    public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !IsNull(o);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => _id;
    public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

    // Destroy waits for the end of the frame; DestroyImmediate acts at once.
    public static void Destroy(Object obj)
    {
        if (!IsNull(obj)) Engine.QueueDestroy(obj);
    }

    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Engine.DestroyNow(obj);

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, default);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Clone(original, null, position, rotation);

    private static Object Clone(Object original, Transform parent, Vector3? position, Quaternion rotation)
    {
        if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is GameObject || original is Component)
        {
            var src = original as GameObject ?? ((Component)original).gameObject;
            GameObject root = CloneTree(src, parent, position, rotation);
            return original is Component c ? root.comps[src.comps.IndexOf(c)] : root;
        }
        if (original is Material m) return new Material(m) { name = m.name + "(Clone)" };
        // Any other asset (a status effect, a mesh) is copied field by field.
        var o = (Object)original.MemberwiseClone();
        o._id = ++s_nextId;
        o.name = original.name + "(Clone)";
        Copier.CopyFields(original, o, typeof(Object), Copier.NewMap());
        return o;
    }

    private static GameObject CloneTree(GameObject src, Transform parent, Vector3? position, Quaternion rotation)
    {
        Dictionary<object, object> map = Copier.NewMap();
        var pairs = new List<(Component, Component)>();
        GameObject root = CopyObjects(src, map, pairs);
        // Fields are copied once every copy exists, so references into the hierarchy can point at the copies.
        foreach (var (from, to) in pairs) Copier.CopyComponent(from, to, map);
        root.name = src.name + "(Clone)";
        if (parent != null) root.transform.Reparent(parent);
        if (position.HasValue) root.transform.SetPositionAndRotation(position.Value, rotation);
        if (root.activeInHierarchy) Engine.ActiveChanged(root, true);
        return root;
    }

    // Builds the copied objects and components without waking anything yet.
    private static GameObject CopyObjects(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
    {
        var go = new GameObject(src.name);
        go.layer = src.layer;
        go._active = src._active;
        Transform from = src.transform, to = go.transform;
        to.localPosition = from.localPosition;
        to.localRotation = from.localRotation;
        to.localScale = from.localScale;
        map[src] = go;
        map[from] = to;
        foreach (Component c in src.comps)
        {
            if (c is Transform) continue;
            var copy = (Component)Activator.CreateInstance(c.GetType(), true);
            go.Attach(copy, false);
            map[c] = copy;
            pairs.Add((c, copy));
        }
        foreach (Transform child in from.children) CopyObjects(child.gameObject, map, pairs).transform.Reparent(to);
        return go;
    }
}

// Copies field values the way the engine's serializer does on Instantiate: objects inside the copied
// hierarchy are remapped to their copies, others kept; serializable data is duplicated.
internal static class Copier
{
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static readonly MethodInfo Cloner = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();

    internal static Dictionary<object, object> NewMap() => new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

    internal static void CopyComponent(Component from, Component to, Dictionary<object, object> map)
    {
        CopyFields(from, to, null, map);
        to.AfterClone();
    }

    // Walks the type and its bases, stopping at the engine's base classes, which hold no game data.
    internal static void CopyFields(object from, object to, Type stop, Dictionary<object, object> map)
    {
        for (Type t = from.GetType(); t != stop && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(Fields))
            {
                object value = f.GetValue(from), copy = Copy(value, map);
                // A kept reference gives way to a value the copy's own initialiser made, so that
                // the copy does not share, say, a dictionary with the original.
                bool kept = ReferenceEquals(copy, value) && value != null && !(value is Object) && !(value is string) && !value.GetType().IsValueType;
                if (!kept || f.GetValue(to) == null) f.SetValue(to, copy);
            }
        }
    }

    internal static object Copy(object value, Dictionary<object, object> map)
    {
        if (value == null || value is string || value is Delegate) return value;
        if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
        Type t = value.GetType();
        if (IsPlain(t)) return value;
        if (t.IsValueType)
        {
            // The boxed value is already a private copy; only its inner references need work.
            foreach (FieldInfo f in t.GetFields(Fields))
            {
                if (!IsPlain(f.FieldType)) f.SetValue(value, Copy(f.GetValue(value), map));
            }
            return value;
        }
        if (map.TryGetValue(value, out object done)) return done;
        if (value is Array a && a.Rank == 1)
        {
            if (IsPlain(t.GetElementType())) return map[value] = a.Clone();
            var arr = Array.CreateInstance(t.GetElementType(), a.Length);
            map[value] = arr;
            for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), map), i);
            return arr;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(t);
            map[value] = list;
            foreach (object e in (IList)value) list.Add(Copy(e, map));
            return list;
        }
        if (!t.IsDefined(typeof(SerializableAttribute), false) || t.Assembly == typeof(object).Assembly) return value;
        object copy = Cloner.Invoke(value, null);
        map[value] = copy;
        for (Type b = t; b != null; b = b.BaseType)
        {
            foreach (FieldInfo f in b.GetFields(Fields)) f.SetValue(copy, Copy(f.GetValue(value), map));
        }
        return copy;
    }

    // Numbers and structs made only of numbers copy by plain assignment.
    private static bool IsPlain(Type t)
    {
        if (t.IsPrimitive || t.IsEnum) return true;
        if (!t.IsValueType) return false;
        if (!s_plain.TryGetValue(t, out bool plain))
        {
            s_plain[t] = plain = Array.TrueForAll(t.GetFields(Fields), f => IsPlain(f.FieldType));
        }
        return plain;
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        var so = (T)Activator.CreateInstance(typeof(T), true);
        Engine.Send(so, "Awake");
        return so;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new List<Component>();
    internal bool _active = true;
    private readonly Transform _transform;
    public int layer;

    public GameObject(string name)
    {
        this.name = name;
        _transform = new Transform { m_gameObject = this };
        comps.Add(_transform);
    }

    public Transform transform => _transform;
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (_active == value || destroyed) return;
        bool before = activeInHierarchy;
        _active = value;
        if (before != activeInHierarchy) Engine.ActiveChanged(this, !before);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        // The one transform an object has is all it can have.
        if (componentType.IsInstanceOfType(_transform)) return _transform;
        if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType) || typeof(Transform).IsAssignableFrom(componentType))
        {
            throw new ArgumentException("Cannot add a component of type " + componentType);
        }
        var c = (Component)Activator.CreateInstance(componentType, true);
        Attach(c, true);
        return c;
    }

    internal void Attach(Component c, bool wake)
    {
        c.m_gameObject = this;
        comps.Add(c);
        Engine.Register(c);
        if (wake && c is MonoBehaviour b && activeInHierarchy) Engine.Wake(b);
    }

    public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        (includeInactive || activeInHierarchy ? Tree(includeInactive) : new GameObject[0]).SelectMany(g => g.comps.OfType<T>()).ToArray();

    // This object and those under it, parents first; inactive ones (and all under them) only when asked.
    private IEnumerable<GameObject> Tree(bool includeInactive) => new[] { this }.Concat(_transform.children
        .Where(c => includeInactive || c.gameObject._active).SelectMany(c => c.gameObject.Tree(includeInactive)));

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = _transform; t != null; t = t.parent)
        {
            T c = includeInactive || t.gameObject.activeInHierarchy ? t.gameObject.GetComponent<T>() : default;
            if (c != null) return c;
        }
        return default;
    }
}

public class Component : Object
{
    internal GameObject m_gameObject;

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.transform;

    // A component shares its GameObject's name.
    public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);

    // Lets an engine component drop state that must not follow it into a copy.
    internal virtual void AfterClone()
    {
    }
}
