// Stand-in for the host game's items: ItemDrop with its item data, Inventory, ObjectDB, Recipe,
// StatusEffect and SEMan (the status effects on a character).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // As in the game, copies share one SharedData with their registered prefab.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null
                ? new Dictionary<string, string>(m_customData)
                : new Dictionary<string, string>();
            return copy;
        }

        public enum ItemType
        {
            Material = 1, Misc = 16, Tool = 19
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

// Every change raises m_onChanged, so that a player learns materials and a container saves itself.
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public void Changed(bool updateWeight = true, bool updateSlots = true)
    {
        if (m_onChanged != null)
        {
            m_onChanged();
        }
    }

    // Fills stacks of the same item first, then free slots; nothing is added when it does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAdd(item))
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (left > 0 && Same(have, item) && have.m_stack < item.m_shared.m_maxStackSize)
            {
                int add = Math.Min(left, item.m_shared.m_maxStackSize - have.m_stack);
                have.m_stack += add;
                left -= add;
            }
        }
        while (left > 0)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = amount > 0 ? FromPrefab(prefab, amount) : null;
        return item != null && AddItem(item);
    }

    // A new stack of a registered item, which keeps its prefab so that it can be saved by name.
    private static ItemDrop.ItemData FromPrefab(GameObject prefab, int stack)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        return item;
    }

    private bool CanAdd(ItemDrop.ItemData item)
    {
        int room = 0;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (Same(have, item))
            {
                room += Math.Max(0, max - have.m_stack);
            }
        }
        // This stub keeps stacks in a flat list with no grid positions, unlike the game's
        // inventory, which puts each stack in its own grid slot. Here every stack counts as one
        // slot, so the free slots are width × height less the number of stacks. For example, a 4
        // by 2 chest holding 3 stacks of an item whose max stack is 50 has room for 5 × 50 = 250,
        // plus whatever still fits on the matching stacks.
        room += (m_width * m_height - m_inventory.Count) * max;
        return room >= item.m_stack;
    }

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name)
            {
                continue;
            }
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.RemoveAt(i);
            }
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    // Items are written by their prefab name, so loading finds the registered prefab again.
    public void Save(ZPackage pkg)
    {
        // For each item this stub writes only the prefab name, stack and quality, after the count.
        // The game's inventory also writes a version number and more fields per item.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = FromPrefab(ObjectDB.instance.GetItemPrefab(pkg.ReadString()), pkg.ReadInt());
            int quality = pkg.ReadInt();
            if (item != null)
            {
                item.m_quality = quality;
                m_inventory.Add(item);
            }
        }
        Changed();
    }

    public override string ToString()
    {
        List<string> parts = new List<string>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            parts.Add(Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack);
        }
        return parts.Count == 0 ? "(empty)" : string.Join(", ", parts);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    protected virtual void Awake() { instance = this; }

    // Looked up by name each time, so prefabs added to m_items by anyone are found.
    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash) { return StatusEffect.Find(m_StatusEffects, nameHash); }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return recipe;
            }
        }
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public bool m_cooldownIcon;
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public int NameHash() { return name.GetStableHashCode(); }

    public virtual void Setup(Character character) { m_character = character; }

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }

    // An effect without a time to live lasts until it is removed.
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }

    public float GetRemaningTime() { return m_ttl - m_time; }

    internal static StatusEffect Find(List<StatusEffect> effects, int nameHash)
    {
        foreach (StatusEffect effect in effects)
        {
            if (effect != null && effect.NameHash() == nameHash)
            {
                return effect;
            }
        }
        return null;
    }
}

// Each effect on a character is a copy of the ObjectDB one, so its timer is its own.
public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    /// <summary>
    /// This stub ignores nview. The game's SEMan keeps the view so that status effects are synced
    /// over the network.
    /// </summary>
    public SEMan(Character character, ZNetView nview) { m_character = character; }

    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    public StatusEffect GetStatusEffect(int nameHash) { return StatusEffect.Find(m_statusEffects, nameHash); }

    /// <summary>
    /// This stub ignores itemLevel and skillLevel. The game passes them on to the new effect so
    /// that it can set its level.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime)
            {
                have.m_time = 0f;
            }
            return have;
        }
        StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (prefab == null)
        {
            return null;
        }
        StatusEffect effect = UnityEngine.Object.Instantiate(prefab);
        effect.name = prefab.name;
        effect.m_time = 0f;
        effect.Setup(m_character);
        m_statusEffects.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return m_statusEffects.Remove(GetStatusEffect(nameHash));
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect effect = m_statusEffects[i];
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                m_statusEffects.RemoveAt(i);
            }
        }
    }
}
