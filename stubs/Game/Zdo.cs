// Stand-in for the host game's world objects: ZDOID, ZDO (+ObjectType), ZDOVars, ZDOMan and the
// StringExtensionMethods.GetStableHashCode hash that names keys and prefabs.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // Unlike string.GetHashCode, the same text gives the same number in every process.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1)
                {
                    break;
                }
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ (int)ID * 397;
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}

// Values are kept per type, as in the game, so an int and a long of one name do not clash.
public class ZDO
{
    public enum ObjectType
    {
        Default
    }

    public ZDOID m_uid;

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    private bool m_destroyed;
    private readonly Dictionary<(System.Type, int), object> m_values = new Dictionary<(System.Type, int), object>();

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid()
    {
        return !m_destroyed;
    }

    internal void MarkDestroyed()
    {
        m_destroyed = true;
    }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    private T Read<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue((typeof(T), hash), out object value) ? (T)value : defaultValue;
    }

    private void Write<T>(int hash, T value)
    {
        m_values[(typeof(T), hash)] = value;
    }

    public void Set(int hash, long value) => Write(hash, value);
    public void Set(int hash, int value) => Write(hash, value);
    public void Set(int hash, float value) => Write(hash, value);
    // The game keeps a bool as the int 1 or 0.
    public void Set(int hash, bool value) => Write(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Write(hash, value);
    public void Set(int hash, Vector3 value) => Write(hash, value);
    public void Set(int hash, Quaternion value) => Write(hash, value);

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public long GetLong(int hash, long defaultValue = 0L) => Read(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Read(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Read(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Read(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Read(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Read(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Read(hash, defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public override string ToString()
    {
        return "ZDO " + m_uid;
    }
}

// Keeps every ZDO of the world by id. The host's session id is fixed so runs repeat exactly.
public class ZDOMan
{
    public static ZDOMan instance;

    private const long SessionID = 1000001L;

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    public bool DirtyPortalObjects;

    private uint m_nextUid;

    public ZDOMan(int width = 512)
    {
        // The width argument is ignored in this stub, while the game's ZDOMan sizes its grid of
        // sectors from it.
        instance = this;
    }

    public static long GetSessionID()
    {
        return SessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(SessionID, ++m_nextUid), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(SessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Only the owner may destroy a ZDO, as in the game; the others ask the owner to.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid))
        {
            return;
        }
        zdo.MarkDestroyed();
    }

    // Nothing is saved and no peer holds copies of ZDOs here, so there is nothing to mark or to send.
    public void SetDirtySector(ZDO zdo)
    {
    }

    public void SendDestroyed()
    {
    }

    // What a peer does when told that a ZDO is gone: drop it, whoever owns it.
    public void HandleDestroyedZDO(ZDOID id)
    {
        if (m_objectsByID.TryGetValue(id, out ZDO zdo))
        {
            m_objectsByID.Remove(id);
            zdo.MarkDestroyed();
        }
    }
}
