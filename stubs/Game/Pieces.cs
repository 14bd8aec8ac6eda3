// Stand-in for the host game's build pieces and world effects: Piece, PieceTable, CraftingStation,
// Container (its Inventory kept in its ZDO) with DropTable loot, WearNTear, HoverText, TeleportWorld,
// EffectList, EffectFade and EffectArea.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    protected virtual void Awake()
    {
        s_allStations.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in s_allStations)
        {
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild)
            {
                return station;
            }
        }
        return null;
    }
}

/// <summary>
/// This stub has an empty body, unlike the game's WearNTear, which tracks a piece's health, damage
/// and structural support.
/// </summary>
public class WearNTear : MonoBehaviour
{
}

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverText() { return Localization.instance.Localize(m_text); }

    public string GetHoverName() { return Localization.instance.Localize(m_text); }
}

[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    [Serializable]
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
    }
}

// Its items live in its ZDO, so a chest loaded again keeps them; the default loot comes once.
public class Container : MonoBehaviour, Hoverable
{
    private const string AddedDefaultItems = "addedDefaultItems";

    public string m_name = "$piece_chest_wood";
    public int m_width = 4;
    public int m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_nview;
    public Inventory m_inventory;
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(AddedDefaultItems, false))
        {
            foreach (DropTable.DropData drop in m_defaultItems.m_drops)
            {
                // Every entry is always added here, with a stack drawn from m_stackMin to
                // m_stackMax inclusive. The game's drop table also has a drop chance and a count
                // of how many entries to pick.
                m_inventory.AddItem(drop.m_item, UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1));
            }
            m_nview.GetZDO().Set(AddedDefaultItems, true);
            Save();
        }
        else
        {
            Load();
        }
    }

    public Inventory GetInventory() { return m_inventory; }

    private void OnContainerChanged()
    {
        if (!m_loading)
        {
            Save();
        }
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, Convert.ToBase64String(pkg.GetArray()));
    }

    private void Load()
    {
        string data = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        if (string.IsNullOrEmpty(data))
        {
            return;
        }
        m_loading = true;
        m_inventory.Load(new ZPackage(Convert.FromBase64String(data)));
        m_loading = false;
    }

    public string GetHoverName() { return m_name; }

    public string GetHoverText()
    {
        return m_inventory.ToString();
    }
}

public class TeleportWorld : MonoBehaviour, Hoverable
{
    public float m_activationRange = 5f;
    public EffectFade m_target_found;
    public EffectList m_connected = new EffectList();
    public MeshRenderer m_model;
    public Transform m_proximityRoot;

    // The stand-in's portals have no partner, so the glow only shows that a player is close.
    protected virtual void Update()
    {
        Vector3 center = m_proximityRoot != null ? m_proximityRoot.position : transform.position;
        if (m_target_found != null)
        {
            m_target_found.SetActive(Player.GetClosestPlayer(center, m_activationRange) != null);
        }
    }

    public string GetHoverText() { return Localization.instance.Localize("$piece_portal"); }

    public string GetHoverName() { return Localization.instance.Localize("$piece_portal"); }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null)
            {
                continue;
            }
            GameObject copy = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null)
            {
                copy.transform.SetParent(baseParent, true);
            }
            if (scale != 1f)
            {
                copy.transform.localScale = copy.transform.localScale * scale;
            }
            made.Add(copy);
        }
        return made.ToArray();
    }
}

// Fades a visual effect in or out; here it shows or hides the renderers under it at once.
public class EffectFade : MonoBehaviour
{
    public bool m_active = true;

    public void SetActive(bool active)
    {
        if (m_active == active)
        {
            return;
        }
        m_active = active;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = active;
        }
    }
}

public class EffectArea : MonoBehaviour
{
    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    [Flags]
    public enum Type
    {
        None = 0, PlayerBase = 4
    }

    protected virtual void Awake()
    {
        s_allAreas.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    // The area is the sphere trigger on the same object, sized by its radius and scale.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            SphereCollider sphere = area.GetComponent<SphereCollider>();
            if ((area.m_type & type) == 0 || sphere == null || !sphere.enabled || !area.gameObject.activeInHierarchy)
            {
                continue;
            }
            float reach = sphere.radius * area.transform.lossyScale.x + radius;
            if (Vector3.Distance(area.transform.position, p) <= reach)
            {
                return area;
            }
        }
        return null;
    }
}
