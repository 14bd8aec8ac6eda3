using System;
using UnityEngine;

namespace TownPortal
{
    // Every Town Portal doorway, both sides. Only the server destroys an
    // expired portal.
    public class TownDoor : MonoBehaviour
    {
        private ZNetView _net;

        private void Awake()
        {
            _net = GetComponent<ZNetView>();
        }

        private void Start()
        {
            if (_net == null || !_net.IsValid()) return;
            // Registered before the expiry check, so a destroyed expired portal still passes
            // through Forget.
            PortalService.Watch(_net);

            if (ZNet.instance != null && ZNet.instance.IsServer() &&
                PortalService.Expired(_net.GetZDO()))
            {
                // Only the server removes an already expired portal, through ZNetScene.
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            // Also runs when Start returned early, so _net may be null or never watched.
            PortalService.Forget(_net);
        }

        // Hover text is the name and how long it has left, both sides.
        public string HoverText() => HoverName() + "\n" + PortalService.Countdown(_net);

        public string HoverName()
        {
            var name =
                _net != null && _net.IsValid() ? GateNames.TownPortal(_net.GetZDO()) : null;
            return name ?? "Town Portal";
        }
    }

    // Haldor gets the tome beside his other goods. A repeat run finds the tome
    // already in stock and adds nothing.
    [HarmonyLib.HarmonyPatch(typeof(Trader), "Start")]
    internal static class TraderStock
    {
        private static void Postfix(Trader __instance)
        {
            if (__instance == null || __instance.m_items == null) return;
            var name = __instance.gameObject.name;
            // Matches either the object name (case-insensitive) or the trader's name token.
            if (name.IndexOf("Haldor", StringComparison.OrdinalIgnoreCase) < 0 &&
                __instance.m_name != "$npc_haldor")
            {
                return;
            }

            var prefabObject = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("TownPortal_MysteriousTome")
                : null;
            if (prefabObject == null)
            {
                Plugin.Log.LogWarning("Mysterious Tome was not registered, so Haldor has nothing to sell.");
                return;
            }
            var drop = prefabObject.GetComponent<ItemDrop>();
            if (drop == null) return;

            // An existing tome entry ends the patch, which keeps repeated Start calls from adding
            // duplicates.
            for (var i = 0; i < __instance.m_items.Count; i++)
            {
                var e = __instance.m_items[i];
                if (e != null && e.m_prefab != null &&
                    e.m_prefab.gameObject.name == "TownPortal_MysteriousTome") return;
            }

            __instance.m_items.Add(new Trader.TradeItem
            {
                m_prefab = drop,
                m_stack = 1,
                m_price = Price(),
                m_requiredGlobalKey = RequiredKey()
            });
        }

        /// <summary>
        /// A negative configured price is clamped to 0.
        /// </summary>
        internal static int Price() =>
            Math.Max(0, Plugin.HaldorPrice.Value);

        /// <summary>
        /// With the Elder option on, the tome needs the defeated_gdking key.
        /// </summary>
        internal static string RequiredKey() =>
            Plugin.HaldorRequiresElder.Value ? "defeated_gdking" : "";
    }

    // Keeps every stock entry the tome has in step with the configs.
    [HarmonyLib.HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    internal static class TraderStockRefresh
    {
        /// <summary>
        /// Runs before each stock listing, so config changes apply to every tome entry without
        /// restarting the trader.
        /// </summary>
        private static void Prefix(Trader __instance)
        {
            if (__instance == null || __instance.m_items == null) return;
            for (var i = 0; i < __instance.m_items.Count; i++)
            {
                var e = __instance.m_items[i];
                if (e != null && e.m_prefab != null &&
                    e.m_prefab.gameObject.name == "TownPortal_MysteriousTome")
                {
                    e.m_price = TraderStock.Price();
                    e.m_requiredGlobalKey = TraderStock.RequiredKey();
                }
            }
        }
    }
}
