// Stand-in for the Unity engine: Transform (the hierarchy, local and world position, rotation and
// scale).
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Keeps a parent link and a child list, and derives world position, rotation and scale by walking
/// up the parents on every read. The setters turn world values back into local ones through the
/// parent. SetParent reads the world values before Reparent, so they can be restored under the new
/// parent.
/// </summary>
public class Transform : Component
{
    internal Transform m_parent;
    internal readonly List<Transform> children = new List<Transform>();

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent => m_parent;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    public Vector3 position
    {
        get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
        set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
        set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    // Scales multiply per axis; the skew of turned, unevenly scaled parents is ignored.
    public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

    public Vector3 TransformPoint(Vector3 point)
    {
        Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
        return m_parent == null ? p : m_parent.TransformPoint(p);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        if (m_parent != null) point = m_parent.InverseTransformPoint(point);
        return Vector3.SafeDivide(Quaternion.Inverse(localRotation) * (point - localPosition), localScale);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (ReferenceEquals(parent, m_parent) || (parent != null && parent.IsChildOf(this))) return;
        bool before = gameObject.activeInHierarchy;
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        Reparent(parent);
        if (worldPositionStays)
        {
            SetPositionAndRotation(pos, rot);
            localScale = parent == null ? scale : Vector3.SafeDivide(scale, parent.lossyScale);
        }
        // Moving under an active parent wakes what was asleep; moving under an inactive one stops it.
        if (before != gameObject.activeInHierarchy) Engine.ActiveChanged(gameObject, !before);
    }

    internal void Reparent(Transform parent)
    {
        m_parent?.children.Remove(this);
        m_parent = parent;
        parent?.children.Add(this);
    }

    // Finds a direct child by name; "a/b" walks down a path of names.
    public Transform Find(string n)
    {
        Transform t = this;
        foreach (string part in n.Split('/'))
        {
            t = t.children.Find(c => c.name == part);
            if (t == null) return null;
        }
        return t;
    }

    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t != null; t = t.m_parent)
        {
            if (t == parent) return true;
        }
        return false;
    }
}
