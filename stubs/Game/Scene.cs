// Stand-in for the host game's scene side of networking: ZNetView (an object's link to its ZDO and
// its RPCs) and ZNetScene (prefabs by name, and the loaded instance of every ZDO near the player).
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // ZNetScene sets this just before it instantiates a prefab for an existing ZDO.
    public static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private Dictionary<string, System.Delegate> m_functions = new Dictionary<string, System.Delegate>();

    private void Awake()
    {
        // Instantiate copied the original's ZDO and handlers; neither belongs to the clone.
        m_functions = new Dictionary<string, System.Delegate>();
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (m_zdo != null && IsAttachedHere(m_zdo))
        {
            // ZNetScene already gave this instance its ZDO while the object was inactive.
        }
        else if (ZDOMan.instance != null)
        {
            // A plain Instantiate: the object is new to the world and gets a new ZDO.
            string prefabName = name.Replace("(Clone)", "").Trim();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabName.GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
        }
        else
        {
            m_zdo = null;
        }
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.m_instances[m_zdo] = this;
        }
    }

    private bool IsAttachedHere(ZDO zdo)
    {
        return ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(zdo, out ZNetView view)
            && ReferenceEquals(view, this);
    }

    internal void Attach(ZDO zdo)
    {
        m_zdo = zdo;
    }

    // A non-persistent object's ZDO goes with it, else the scene would raise it again (a dead body, say).
    private void OnDestroy()
    {
        if (m_zdo != null)
        {
            Release(!m_zdo.Persistent);
        }
    }

    // Unlinks this instance from the scene, and destroys the ZDO too when asked (only its owner can).
    internal void Release(bool destroyZdo)
    {
        if (IsAttachedHere(m_zdo))
        {
            ZNetScene.instance.m_instances.Remove(m_zdo);
        }
        if (destroyZdo && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
        }
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public void Register<T1, T2, T3>(string name, System.Action<long, T1, T2, T3> f) => m_functions[name] = f;

    // The call goes to whoever owns the ZDO: the host runs it at once, a peer's call is routed.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        long owner = m_zdo.GetOwner();
        long self = ZDOMan.GetSessionID();
        if (owner == self || ZRoutedRpc.instance == null)
        {
            HandleRoutedRPC(method, self, parameters);
            return;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(owner, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(string method, long sender, object[] parameters)
    {
        if (m_functions != null && m_functions.TryGetValue(method, out System.Delegate f))
        {
            ZRoutedRpc.Call(f, method, sender, parameters);
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    // The gap between the ranges keeps an object at the edge from coming and going every frame.
    private const float CreateRange = 64f;
    private const float RemoveRange = 80f;
    private const float ReadyRange = 32f;

    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private Vector3 m_lastReference;
    private bool m_updated;

    private void Awake()
    {
        instance = this;
    }

    // Stand-in extra: the game fills its lists in the editor; here prefabs are added at boot.
    public void AddPrefab(GameObject prefab)
    {
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;
    }

    // Removes an object; the host's own objects take their ZDO with them.
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            view.Release(true);
        }
        UnityEngine.Object.Destroy(go);
    }

    public bool IsAreaReady(Vector3 point)
    {
        return m_updated && Flat(m_lastReference, point) <= ReadyRange;
    }

    private static float Flat(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    private void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null)
        {
            return;
        }
        Vector3 reference = ZNet.instance.GetReferencePosition();
        SyncOwned();
        RemoveObjects(reference);
        CreateObjects(reference);
        m_lastReference = reference;
        m_updated = true;
    }

    // Where an owned object has moved, its ZDO follows, as the game's transform sync does.
    private void SyncOwned()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Value != null && pair.Key.IsValid() && pair.Key.IsOwner())
            {
                pair.Key.SetPosition(pair.Value.transform.position);
                pair.Key.SetRotation(pair.Value.transform.rotation);
            }
        }
    }

    private void RemoveObjects(Vector3 reference)
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            ZNetView view = pair.Value;
            if (view == null)
            {
                m_instances.Remove(pair.Key);
            }
            else if (!pair.Key.IsValid() || Flat(pair.Key.GetPosition(), reference) > RemoveRange)
            {
                m_instances.Remove(pair.Key);
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
    }

    private void CreateObjects(Vector3 reference)
    {
        foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.m_objectsByID.Values))
        {
            if (!zdo.IsValid() || zdo.GetPrefab() == 0 || m_instances.ContainsKey(zdo)
                || Flat(zdo.GetPosition(), reference) > CreateRange)
            {
                continue;
            }
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null)
            {
                continue;
            }
            ZNetView.m_initZDO = zdo;
            GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.m_initZDO = null;
            // An inactive prefab gives a copy that has not woken; linking it now stops a second copy.
            ZNetView view = go.GetComponent<ZNetView>();
            if (!m_instances.ContainsKey(zdo) && view != null)
            {
                view.Attach(zdo);
                m_instances[zdo] = view;
            }
        }
    }
}
