// Stand-in for the host game's world zones: ZoneSystem (the terrain, the water level, global keys
// and placed locations, with its nested LocationInstance and SectorIndex) and the GlobalKeys enum.
using System.Collections.Generic;
using UnityEngine;

// The world settings a server can switch on; stored as their lower-case names.
public enum GlobalKeys
{
    NoPortals,
    NoBossPortals,
    TeleportAll
}

public class ZoneSystem : MonoBehaviour
{
    public struct SectorIndex : System.IEquatable<SectorIndex>
    {
        public int x;
        public int y;

        public bool Equals(SectorIndex other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => x * 92821 ^ y;
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public struct LocationInstance
    {
        public string m_name;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;

    // A plain with a lake east of m_lakeStartX, so both dry and drowned spots exist.
    public float m_groundHeight = 32f;
    public float m_lakeStartX = 400f;
    public float m_lakeHeight = 20f;

    public List<LocationInstance> m_locationInstances = new List<LocationInstance>
    {
        new LocationInstance { m_name = "StartTemple", m_position = new Vector3(0f, 32f, 0f) }
    };

    // Key name (lower case, without a value) to the whole key text, e.g. "playerdamage 50".
    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>();

    private void Awake()
    {
        instance = this;
        Physics.TerrainHeight = TerrainHeight;
    }

    private float TerrainHeight(float x, float z)
    {
        return x > m_lakeStartX ? m_lakeHeight : m_groundHeight;
    }

    public float GetGroundHeight(Vector3 p)
    {
        return TerrainHeight(p.x, p.z);
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = TerrainHeight(p.x, p.z);
        return true;
    }

    // The highest floor, rock or ground under a point, seen from heightMargin above it.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        Vector3 from = new Vector3(p.x, p.y + heightMargin, p.z);
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, heightMargin * 2f, mask))
        {
            height = hit.point.y;
            return true;
        }
        height = GetGroundHeight(p);
        return true;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (LocationInstance location in m_locationInstances)
        {
            float distance = Vector3.Distance(location.m_position, point);
            if (location.m_name == name && distance < best)
            {
                best = distance;
                closest = location;
            }
        }
        return best < float.MaxValue;
    }

    private static string KeyName(string key)
    {
        string text = key.Trim().ToLowerInvariant();
        int space = text.IndexOf(' ');
        return space < 0 ? text : text.Substring(0, space);
    }

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.ContainsKey(KeyName(name));
    public void SetGlobalKey(string name) => m_globalKeys[KeyName(name)] = name.Trim().ToLowerInvariant();
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(KeyName(name));

    public List<string> GetGlobalKeys()
    {
        return new List<string>(m_globalKeys.Values);
    }
}
