using HarmonyLib;
using UnityEngine;

namespace TownPortal
{
    // Adds the Mysterious Tome to Haldor's stock.
    [HarmonyPatch(typeof(Trader), "Start")]
    internal static class TraderStock
    {
        private static void Postfix(Trader __instance)
        {
            if (__instance == null || __instance.m_items == null) { return; }
            // A trader counts as Haldor by object name, case ignored, or by its name token.
            if (__instance.name.IndexOf("Haldor", System.StringComparison.OrdinalIgnoreCase) < 0
                && __instance.m_name != "$npc_haldor") { return; }

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Content.MysteriousName) : null;
            if (prefab == null) { Plugin.Log.LogWarning("Mysterious Tome was not registered, so Haldor has nothing to sell."); return; }

            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) { return; }

            // A trader that already lists the tome gets no second row.
            for (var i = 0; i < __instance.m_items.Count; i++)
            {
                // Matched by prefab object name, the same test the refresh patch uses.
                if (__instance.m_items[i] != null && __instance.m_items[i].m_prefab != null
                    && __instance.m_items[i].m_prefab.gameObject.name == Content.MysteriousName) { return; }
            }

            var trade = new Trader.TradeItem
            {
                m_prefab = drop,
                m_stack = 1,
                m_price = Price(),
                m_requiredGlobalKey = RequiredKey(),
            };

            // Built from scratch, so the fields the shop window reads are filled in before it sees them.
            TradeItemGuard.Fill(trade);

            __instance.m_items.Add(trade);
        }

        // Never negative, and read from the config each time it is asked for.
        internal static int Price() { return Mathf.Max(0, Plugin.HaldorPrice.Value); }

        // Gated behind the Elder's defeat when the config asks for it.
        internal static string RequiredKey()
        {
            return Plugin.HaldorRequiresElder.Value ? "defeated_gdking" : "";
        }
    }

    // Keeps the tome's price and gate in step with the config whenever the stock is listed.
    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    internal static class TraderStockRefresh
    {
        private static void Prefix(Trader __instance)
        {
            if (__instance == null || __instance.m_items == null) { return; }
            for (var i = 0; i < __instance.m_items.Count; i++)
            {
                var item = __instance.m_items[i];
                if (item != null && item.m_prefab != null && item.m_prefab.gameObject.name == Content.MysteriousName)
                {
                    // Rewritten on every listing, so config changes reach a trader whose Start has
                    // already run.
                    item.m_price = TraderStock.Price();
                    item.m_requiredGlobalKey = TraderStock.RequiredKey();
                    TradeItemGuard.Fill(item);
                }
            }
        }
    }

    // Fills in a trade item's null strings and effect lists, which the shop window would otherwise trip over.
    internal static class TradeItemGuard
    {
        private static System.Reflection.FieldInfo[] _text;    // TradeItem's string fields
        private static System.Reflection.FieldInfo[] _effects; // its `EffectList` fields

        private static void Scan()
        {
            // _text is the cache flag and is assigned last, after _effects, so a scan is never
            // treated as done with _effects still null.
            if (_text != null) { return; }
            var text = new System.Collections.Generic.List<System.Reflection.FieldInfo>();
            var effects = new System.Collections.Generic.List<System.Reflection.FieldInfo>();
            var fields = typeof(Trader.TradeItem).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            for (var i = 0; i < fields.Length; i++)
            {
                if (fields[i].FieldType == typeof(string)) { text.Add(fields[i]); }
                else if (fields[i].FieldType == typeof(EffectList)) { effects.Add(fields[i]); }
            }
            _effects = effects.ToArray();
            _text = text.ToArray();
        }

        // Returns a comma-joined list of whatever was filled, or null if nothing needed filling.
        internal static string Fill(Trader.TradeItem item)
        {
            if (item == null) { return null; }
            Scan();
            string filled = null;
            for (var i = 0; i < _text.Length; i++)
            {
                var value = _text[i].GetValue(item) as string;
                // Only null is replaced; an empty string is left as it is.
                if (value == null) { _text[i].SetValue(item, ""); filled = filled == null ? _text[i].Name : filled + ", " + _text[i].Name; }
            }
            for (var i = 0; i < _effects.Length; i++)
            {
                var data = _effects[i].GetValue(item) as EffectList;
                if (data == null) { data = new EffectList(); _effects[i].SetValue(item, data); filled = filled == null ? _effects[i].Name : filled + ", " + _effects[i].Name; }
                // An existing list with a null prefab array is given an empty one, but that is not
                // reported in the returned names.
                if (data.m_effectPrefabs == null) { data.m_effectPrefabs = new EffectList.EffectData[0]; }
            }
            return filled;
        }
    }

    // Guards the shop window's FillList: broken entries are filled in before it runs, and if it still throws, leftover rows are cleared, it is run once more and the shown prices are set from the trader's stock.
    [HarmonyPatch(typeof(StoreGui), "FillList")]
    internal static class StoreGuiFillListGuard
    {
        private static bool _retrying;
        private static bool _warnedRepair;
        private static bool _warnedThrow;

        private static void Prefix(StoreGui __instance)
        {
            var trader = __instance != null ? __instance.m_trader : null;
            if (trader == null || trader.m_items == null) { return; }
            for (var i = 0; i < trader.m_items.Count; i++)
            {
                var item = trader.m_items[i];
                var filled = TradeItemGuard.Fill(item);
                // The warning is logged once while the game runs; later repairs are silent.
                if (filled != null && !_warnedRepair)
                {
                    _warnedRepair = true;
                    Plugin.Log.LogWarning("A shop entry (" + (item.m_prefab != null ? item.m_prefab.gameObject.name : "(no item)") + ") had empty fields (" + filled + ") that would break the shop window. Filled them in.");
                }
            }
        }

        private static System.Exception Finalizer(StoreGui __instance, System.Exception __exception)
        {
            // A Harmony finalizer's return value replaces the exception: null swallows it,
            // anything else is rethrown.
            if (__exception == null) { return null; }
            if (!_warnedThrow)
            {
                _warnedThrow = true;
                Plugin.Log.LogWarning("The shop window threw " + __exception.GetType().Name + " while listing items (" + __exception.Message + "). Rebuilding the list and fixing the prices.");
            }

            var exception = __exception;
            if (!_retrying && __instance != null)
            {
                // The rerun passes through this finalizer again; the flag stops it from retrying a
                // second time inside itself.
                _retrying = true;
                try
                {
                    DestroyOrphanRows(__instance);
                    // Invoke runs the patched method, so Prefix fills entries again, and any throw
                    // comes back wrapped in TargetInvocationException, hence the catch restores
                    // the original exception.
                    AccessTools.Method(typeof(StoreGui), "FillList").Invoke(__instance, null);
                    exception = null;
                }
                catch (System.Exception)
                {
                    exception = __exception;
                }
                finally
                {
                    _retrying = false;
                }
            }

            // Prices are fixed whether the rerun succeeded, failed or was skipped.
            try { FixPrices(__instance); }
            catch (System.Exception error) { Plugin.Log.LogWarning("Could not fix the shop prices: " + error.Message); }

            return exception;
        }

        // Active rows under the list root that are neither the template nor listed are leftovers of an aborted pass.
        private static void DestroyOrphanRows(StoreGui gui)
        {
            if (gui.m_listRoot == null) { return; }
            // Walked from the end; the template and inactive children are kept.
            for (var i = gui.m_listRoot.childCount - 1; i >= 0; i--)
            {
                var child = gui.m_listRoot.GetChild(i).gameObject;
                if (child != gui.m_listElement && child.activeSelf && !gui.m_itemList.Contains(child)) { UnityEngine.Object.Destroy(child); }
            }
        }

        // Sets each listed row's price from the trader's current stock, in order.
        private static void FixPrices(StoreGui gui)
        {
            if (gui == null || gui.m_trader == null || gui.m_itemList == null) { return; }
            // Going through GetAvailableItems also runs the refresh prefix, so the tome's price is
            // current.
            var items = gui.m_trader.GetAvailableItems();
            // Rows and items are paired by index, which relies on the list having been filled in
            // stock order.
            for (var i = 0; i < gui.m_itemList.Count && i < items.Count; i++) { SetPrice(gui.m_itemList[i], items[i].m_price); }

            // And the one row left unlisted by an aborted pass.
            if (gui.m_listRoot != null && gui.m_itemList.Count < items.Count)
            {
                for (var i = gui.m_listRoot.childCount - 1; i >= 0; i--)
                {
                    var child = gui.m_listRoot.GetChild(i).gameObject;
                    if (child != gui.m_listElement && !gui.m_itemList.Contains(child)) { SetPrice(child, items[gui.m_itemList.Count].m_price); return; }
                }
            }
        }

        private static void SetPrice(GameObject row, int price)
        {
            if (row == null) { return; }

            // The price label is found by name, inactive children included.
            foreach (var text in row.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                // Only the first child named "price" is set.
                if (text.gameObject.name == "price") { text.text = price.ToString(); return; }
            }
        }
    }
}
