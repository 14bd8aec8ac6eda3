using System;
using HarmonyLib;
using UnityEngine;

namespace TownPortal
{
    // Rolls a Mysterious Tome into a Meadows or Black Forest loot chest, once per chest.
    internal static class Loot
    {
        // Marks a chest's ZDO once it has rolled, so it never rolls again when it loads later.
        private const string RolledKey = "TownPortal_TomeRolled";

        // False while the chest cannot roll yet; true once it is settled.
        public static bool TryRoll(Container container)
        {
            ZDO zdo = container.m_nview.GetZDO();
            if (zdo.GetBool(RolledKey, false))
            {
                return true;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab == null)
            {
                return false;
            }
            // Only the game's loot chests carry these names, so a player's chest never counts.
            bool loot = prefab.name.StartsWith("TreasureChest_meadows", StringComparison.OrdinalIgnoreCase)
                || prefab.name.StartsWith("TreasureChest_blackforest", StringComparison.OrdinalIgnoreCase);
            if (Plugin.LogChests.Value && Content.FirstChestLog(prefab.name, loot))
            {
                Plugin.Log.LogInfo("Tome roll: " + prefab.name + (loot ? " may hold a Mysterious Tome." : " never holds a Mysterious Tome."));
            }
            if (!loot)
            {
                return true;
            }
            GameObject tome = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Content.MysteriousName) : null;
            if (tome == null)
            {
                return false;
            }
            if (UnityEngine.Random.value < Plugin.DropChance.Value)
            {
                container.GetInventory().AddItem(tome, 1);
            }
            zdo.Set(RolledKey, true);
            return true;
        }
    }

    // Every container gets a roller as it loads; the roller removes itself once the chest is settled.
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class LootChestRoller
    {
        private static void Postfix(Container __instance)
        {
            if (__instance.GetComponent<TomeRoller>() == null)
            {
                __instance.gameObject.AddComponent<TomeRoller>();
            }
        }
    }
}
