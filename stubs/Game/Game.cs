// Stand-in for the host game's session: Game (spawning and respawning the local player) and
// PlayerProfile (the player's id, name, bed, logout point and saved player data).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Drives the local player's spawn: Start and RequestRespawn arm a request, and while one is
/// pending each Update asks FindSpawnPoint, then SpawnPlayer builds the body. A delayed respawn
/// counts m_respawnDelayLeft down from its idle value of -1 before raising the request.
/// FindSpawnPoint takes a logout point unless after a death, else a custom point, else the start
/// location, and succeeds once m_respawnLoadDuration has passed and the area is ready.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    public GameObject m_playerPrefab;
    public PlayerProfile m_playerProfile;
    public bool m_requestRespawn;
    public bool m_respawnAfterDeath;
    public float m_respawnWait;
    public float m_respawnLoadDuration = 1f;
    public float m_respawnDelay = 3f;
    public string m_StartLocation = "StartTemple";
    private float m_respawnDelayLeft = -1f;

    protected virtual void Awake() { instance = this; }

    // The first spawn is a respawn that is not after a death, so a logout point wins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_respawnAfterDeath = false;
        m_respawnWait = 0f;
        m_requestRespawn = true;
    }

    protected virtual void Update()
    {
        if (m_respawnDelayLeft >= 0f)
        {
            m_respawnDelayLeft -= Time.deltaTime;
            if (m_respawnDelayLeft < 0f)
            {
                m_respawnWait = 0f;
                m_requestRespawn = true;
            }
        }
        if (!m_requestRespawn)
        {
            return;
        }
        Vector3 point;
        bool usedLogoutPoint;
        if (FindSpawnPoint(out point, out usedLogoutPoint, Time.deltaTime))
        {
            m_requestRespawn = false;
            SpawnPlayer(point);
        }
    }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestRespawn(float delay, bool afterDeath)
    {
        m_respawnAfterDeath = afterDeath;
        // A delay of 0 still waits one Update, when the countdown first drops below zero.
        m_respawnDelayLeft = Mathf.Max(0f, delay);
    }

    // Asked every frame of a respawn until the chosen point has waited the load time and its area is ready.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        m_respawnWait += dt;
        usedLogoutPoint = false;
        point = Vector3.zero;
        Vector3 target;
        if (!m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint())
        {
            target = m_playerProfile.GetLogoutPoint();
            usedLogoutPoint = true;
        }
        else if (m_playerProfile.HaveCustomSpawnPoint())
        {
            target = m_playerProfile.GetCustomSpawnPoint();
        }
        else
        {
            ZoneSystem.LocationInstance location;
            if (!ZoneSystem.instance.FindClosestLocation(m_StartLocation, Vector3.zero, out location))
            {
                return false;
            }
            target = location.m_position;
            target.y = ZoneSystem.instance.GetGroundHeight(target);
        }
        ZNet.instance.SetReferencePosition(target);
        if (m_respawnWait <= m_respawnLoadDuration || !ZNetScene.instance.IsAreaReady(target))
        {
            return false;
        }
        if (usedLogoutPoint)
        {
            m_playerProfile.ClearLogoutPoint();
        }
        point = target;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject body = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = body.GetComponent<Player>();
        player.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(player);
        return player;
    }
}

public class PlayerProfile
{
    public long m_playerID;
    public string m_playerName;
    public List<Minimap.PinData> m_mapPins = new List<Minimap.PinData>();

    private bool m_haveCustomSpawnPoint;
    private Vector3 m_customSpawnPoint;
    private bool m_haveLogoutPoint;
    private Vector3 m_logoutPoint;
    private readonly Dictionary<string, string> m_savedCustomData = new Dictionary<string, string>();
    private readonly HashSet<string> m_savedMaterials = new HashSet<string>();
    private readonly HashSet<string> m_savedRecipes = new HashSet<string>();
    private readonly List<ItemDrop.ItemData> m_savedItems = new List<ItemDrop.ItemData>();

    public PlayerProfile(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() { return m_playerID; }

    public string GetName() { return m_playerName; }

    public bool HaveCustomSpawnPoint() { return m_haveCustomSpawnPoint; }

    public Vector3 GetCustomSpawnPoint() { return m_customSpawnPoint; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_haveCustomSpawnPoint = true;
        m_customSpawnPoint = point;
    }

    public void ClearCustomSpawnPoint() { m_haveCustomSpawnPoint = false; }

    public bool HaveLogoutPoint() { return m_haveLogoutPoint; }

    public Vector3 GetLogoutPoint() { return m_logoutPoint; }

    public void SetLogoutPoint(Vector3 point)
    {
        m_haveLogoutPoint = true;
        m_logoutPoint = point;
    }

    public void ClearLogoutPoint() { m_haveLogoutPoint = false; }

    // Keeps copies, so what the next body is given does not change with the old one.
    public void SavePlayerData(Player player)
    {
        m_savedCustomData.Clear();
        foreach (KeyValuePair<string, string> pair in player.m_customData)
        {
            m_savedCustomData[pair.Key] = pair.Value;
        }
        m_savedMaterials.Clear();
        m_savedMaterials.UnionWith(player.m_knownMaterial);
        m_savedRecipes.Clear();
        m_savedRecipes.UnionWith(player.m_knownRecipes);
        m_savedItems.Clear();
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            m_savedItems.Add(item.Clone());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        player.m_customData = new Dictionary<string, string>(m_savedCustomData);
        player.m_knownMaterial = new HashSet<string>(m_savedMaterials);
        player.m_knownRecipes = new HashSet<string>(m_savedRecipes);
        Inventory inventory = player.GetInventory();
        inventory.m_inventory.Clear();
        foreach (ItemDrop.ItemData item in m_savedItems)
        {
            inventory.m_inventory.Add(item.Clone());
        }
        inventory.Changed();
    }
}
