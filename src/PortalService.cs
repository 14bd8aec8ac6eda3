/*
 * Keeps town portal doors and their return gates as persistent ZDO records, and finds the player's
 * tome item. Opening a door first destroys every door and gate the player owns, then writes owner,
 * expiry ticks, stand point and destination onto a new door. The first trip through that door
 * raises a gate at the destination, and the owner's return through the gate destroys both ends.
 * Most lookups rebuild the newest live door or gate per owner by walking ZDOMan's whole object
 * table, and each walk is counted in FullScans. Loaded views tracked in Live expire on their
 * owning peer, while server sweeps remove stale records and keep totem-linked ends following the
 * totem.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using TownPortal.Runic;

namespace TownPortal
{
    /// <summary>
    /// Finds the tome in a player's inventory and runs the server side of opening, using, following and removing portals.
    /// </summary>
    internal static class PortalService
    {
        /// <summary>Is there a working tome on this player, prefab or not?</summary>
        public static bool HasTome(Player player)
        {
            // FindTome skips mysterious items, so a player who carries only a ruined tome gets
            // false here; HasMysteriousTome covers that case.
            return FindTome(player) != null;
        }

        /// <summary>Does the player carry a ruined (mysterious) tome?</summary>
        public static bool HasMysteriousTome(Player player)
        {
            // A missing player or inventory counts as carrying no mysterious tome.
            if (player == null || player.GetInventory() == null) return false;

            // The scan stops at the first item IsMysterious accepts.
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                if (IsMysterious(items[i])) return true;
            }
            return false;
        }

        /// <summary>Links the player's tome back to the registered prefab and marks it, telling the inventory when anything changed.</summary>
        public static void RepairTomes(Player player)
        {
            // Only the first matching item in inventory order is repaired; any further tomes in
            // the same inventory are left as they are.
            ItemDrop.ItemData tome = FindTome(player);
            if (tome == null) return;

            // When the object database is not ready or the prefab is unknown, the prefab link is
            // left alone, but the custom-data mark below is still written.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Content.TomeName) : null;
            bool changed = false;
            if (prefab != null && tome.m_dropPrefab != prefab)
            {
                tome.m_dropPrefab = prefab;
                changed = true;
            }

            // IsTome checks this mark first, so after one repair the item is recognized by the
            // mark alone, even if its prefab or shared data later stop matching.
            if (tome.m_customData == null) tome.m_customData = new Dictionary<string, string>();
            string mark;
            if (!tome.m_customData.TryGetValue("TownPortal", out mark) || mark != "tome")
            {
                tome.m_customData["TownPortal"] = "tome";
                changed = true;
            }

            // Changed is raised only when one of the two writes actually happened. Calling this
            // repeatedly on an already repaired tome therefore signals no inventory change.
            if (changed)
            {
                player.GetInventory().Changed(false, false);
            }
        }

        /// <summary>
        /// Returns the first item in inventory order that IsTome accepts, or null when the player
        /// or inventory is missing or nothing matches.
        /// </summary>
        private static ItemDrop.ItemData FindTome(Player player)
        {
            if (player == null || player.GetInventory() == null) return null;

            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                if (IsTome(items[i])) return items[i];
            }
            return null;
        }

        /// <summary>Any one of these is proof on its own: the custom data mark, the prefab name, the registered shared data or its icon, the name, or the description. The mysterious tome never counts.</summary>
        private static bool IsTome(ItemDrop.ItemData item)
        {
            // The mysterious test runs first. An item marked "ruined" is rejected here even if its
            // name or description would pass the text tests further down.
            if (item == null || IsMysterious(item)) return false;

            string value;
            if (item.m_customData != null && item.m_customData.TryGetValue("TownPortal", out value) && value == "tome")
            {
                return true;
            }

            // PrefabName strips a parenthesised suffix, so an instance named "Name(Clone)" still
            // equals the registered name.
            if (item.m_dropPrefab != null && PrefabName(item.m_dropPrefab) == Content.TomeName) return true;

            ItemDrop.ItemData.SharedData shared = item.m_shared;
            ItemDrop.ItemData.SharedData registered = RegisteredShared(Content.TomeName);
            // The same reference means the item was built from the registered prefab. The icon
            // test below also accepts a copy whose shared data is a different object but has the
            // same first icon.
            if (shared != null && registered != null && shared == registered) return true;
            if (shared != null && registered != null &&
                shared.m_icons != null && registered.m_icons != null &&
                shared.m_icons.Length > 0 && registered.m_icons.Length > 0 &&
                shared.m_icons[0] == registered.m_icons[0])
            {
                return true;
            }

            // The name and description tests are case-insensitive substring matches on the raw
            // shared strings. A name held as a token rather than readable text only passes if the
            // token itself contains the phrase.
            string name = shared != null ? shared.m_name : null;
            if (!string.IsNullOrEmpty(name) && name.IndexOf("Town Portal", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            string description = shared != null ? shared.m_description : null;
            if (!string.IsNullOrEmpty(description) && description.IndexOf("opens a door", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same three tiers as IsTome: custom-data mark, then prefab name, then shared
        /// name. Here, though, the name must equal one of three exact strings rather than contain a
        /// phrase.
        /// </summary>
        private static bool IsMysterious(ItemDrop.ItemData item)
        {
            if (item == null) return false;

            string value;
            if (item.m_customData != null && item.m_customData.TryGetValue("TownPortal", out value) && value == "ruined")
            {
                return true;
            }

            if (item.m_dropPrefab != null && PrefabName(item.m_dropPrefab) == Content.MysteriousName) return true;

            string name = item.m_shared != null ? item.m_shared.m_name : null;
            return name == "Mysterious Tome" || name == "TownPortal_MysteriousTome" || name == "$TownPortal_MysteriousTome";
        }

        /// <summary>
        /// Returns null when the object database is not ready, the prefab is unknown, or the prefab
        /// has no ItemDrop component.
        /// </summary>
        private static ItemDrop.ItemData.SharedData RegisteredShared(string prefabName)
        {
            if (ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) return null;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            return drop != null ? drop.m_itemData.m_shared : null;
        }

        /// <summary>
        /// Keeps everything before the first '(' and trims spaces, so "Tome (Clone)" becomes
        /// "Tome". A name that starts with '(' gives an empty string, which matches no registered
        /// name.
        /// </summary>
        private static string PrefabName(GameObject prefab)
        {
            if (prefab == null) return null;
            string name = prefab.name;
            int paren = name.IndexOf('(');
            if (paren >= 0) name = name.Substring(0, paren);
            return name.Trim();
        }

        /// <summary>Where a door's far end puts the player.</summary>
        internal static Vector3 DestOf(ZDO door)
        {
            // ReadVec returns 0 for any missing component, so a door with no "dest" keys yields
            // the world origin.
            return ReadVec(door, "dest");
        }

        /// <summary>
        /// Opens a door for the player on the server, replacing any door and gate they already own.
        /// The door leads to the totem when one is given, otherwise to the player's home outside any dungeon.
        /// </summary>
        internal static ZDO OpenOnServer(OpenRequest req, out string deny)
        {
            // deny stays null on success. Every failure below fills it, and Rules.PortalsAllowed
            // fills it through its own out parameter.
            deny = null;

            // Opening only runs on the server with the ZDO, network and scene managers all
            // present; otherwise the client gets a generic refusal.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                deny = "The door failed to open.";
                return null;
            }

            // Owner 0 means "no owner" everywhere else: NewestDoors, NewestGates and DestroyOwned
            // all skip it. A door opened with it could never be found or replaced.
            if (req.PlayerId == 0)
            {
                deny = "The server could not tell who you are yet. Try again in a moment.";
                return null;
            }

            if (!Rules.PortalsAllowed(out deny)) return null;

            // One door, one gate, one home total. Whoever opens another one takes the old one's place — nobody ends up with two sets of portals to keep track of.
            DestroyOwned(req.PlayerId);

            // DestroyOwned has already run, so the new door can never be swept up as this player's
            // old record. If creation fails, the player is left with no door or gate at all.
            ZDO door = CreateZdo(Content.DoorName, req.DoorPos, req.DoorRot);
            if (door == null)
            {
                deny = "The door failed to open.";
                return null;
            }

            // Expiry is stored as absolute UTC ticks at least one second ahead. A DurationSeconds
            // of 0 or less still gives one second; 300 puts expiry five minutes past now.
            long ticks = DateTime.UtcNow.AddSeconds(Mathf.Max(1f, Plugin.DurationSeconds.Value)).Ticks;
            door.Set("expireTicks", ticks);
            door.Set("owner", req.PlayerId);
            door.Set("owner_name", req.PlayerName);
            // "stand" is where the player goes back to. SpawnGateFor copies it onto the gate, and
            // ReturnOnServer reads it from there.
            WriteVec(door, "stand", req.Stand);

            // Without a totem key the request's home is used, moved outside any dungeon by
            // Rules.OutsideDungeon in the else branch.
            Vector3 away = req.Home;
            string totemKey = req.TotemKey;
            if (!string.IsNullOrEmpty(totemKey))
            {
                // Linked to a totem: the door leads there, and the bed is recorded as the fallback for when the totem is gone.
                away = req.TotemPos;
                // The position and id sent in the request are used as they are, unless the server
                // resolves the key itself; in that case the resolved position and id replace them.
                ZDOID totemId = req.TotemId;

                Vector3 pos;
                ZDOID id;
                if (RunicApi.TryResolveOnServer(req.PlayerId, totemKey, totemId, out pos, out id))
                {
                    away = pos;
                    totemId = id;
                }

                // The bed is stored already moved outside dungeons, because RefreshTotem copies it
                // straight into "dest" once the totem disappears. "bed_ws" picks which message the
                // owner then gets.
                door.Set("totem_key", totemKey);
                WriteId(door, "totem", totemId);
                WriteVec(door, "bed", Rules.OutsideDungeon(req.Home));
                door.Set("bed_ws", req.HomeIsWorldStart);
            }
            else
            {
                away = Rules.OutsideDungeon(away);
            }

            // Both branches arrive here with the final destination. TraverseOnServer, RefreshTotem
            // and SpawnGateFor all read "dest" back later.
            WriteVec(door, "dest", away);
            door.Set("stand_yaw", req.StandYaw);

            // Named for the player, so every pin reads as "Name's town portal" across the whole party.
            string pinName = req.PlayerName + "'s town portal";
            // The same pinName is reused in the server's log lines whenever a door is named.
            door.Set("pinName", pinName);

            // Tell every client to show the door's pin.
            MapPin.BroadcastShow(door.m_uid, req.DoorPos, pinName);
            // The caller receives the new door's ZDO. Its return gate does not exist yet; it is
            // raised on the first trip through the door.
            return door;
        }

        /// <summary>Sends the player through a live door to its destination, raising the owner's return gate if it is missing.</summary>
        internal static void TraverseOnServer(long sender, long playerId, ZDOID doorId)
        {
            // Off the server this returns silently, and the sender gets no feedback.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;

            // ZDOID.None skips the lookup. A stale id that is no longer in the table also yields
            // null.
            ZDO door = doorId == ZDOID.None ? null : ZDOMan.instance.GetZDO(doorId);
            // A trip is refused when the id resolves to nothing, to a record that is not a door,
            // or to a door past its expiry.
            if (door == null || door.GetPrefab() != StringExtensionMethods.GetStableHashCode(Content.DoorName) || Expired(door))
            {
                Plugin.Log.LogInfo("Town portal: refused a trip for peer " + sender + ": door " + doorId + " is closed.");

                // Only a record that is a door is destroyed here, which at this point means an
                // expired one. An id that points at some other prefab is never touched.
                if (door != null && door.GetPrefab() == StringExtensionMethods.GetStableHashCode(Content.DoorName))
                {
                    DestroyId(doorId);
                }
                Feedback.ToPeer(sender, "The door has closed.", true);
                return;
            }

            // The gate is found by whoever owns the door, not by proximity.
            long owner = door.GetLong("owner", 0L);
            ZDO gate;
            // The gate is looked up by the door's owner, so a non-owner walking through gets the
            // owner's gate moved or raised. NewestGates and HasLiveGate each walk the full object
            // table, so every trip costs at least two scans.
            ZDO current = NewestGates().TryGetValue(owner, out gate) ? gate : null;
            // This runs before the gate check. If the totem moved, the door's "dest" and the
            // current gate follow it, with the gate moving only when it is more than 7 units away.
            // If the totem is gone, the gate is destroyed and "dest" becomes the bed, so the next
            // line raises a fresh gate there.
            bool pointOk = RefreshTotem(door, current, 7f);
            if (!HasLiveGate(owner)) SpawnGateFor(door);

            // Without a working totem link, the trip ends at the door's destination outside any dungeon.
            string usedKey = pointOk ? TotemKey(door) : null;
            // pointOk is false for a door with no totem key or one whose totem just vanished. Then
            // the destination goes through OutsideDungeon, no key is sent, and for a key-less door
            // this repeats what opening already did.
            Vector3 at = pointOk ? ReadVec(door, "dest") : Rules.OutsideDungeon(ReadVec(door, "dest"));

            // The landing spot is offset 0.8 along x and 0.35 along z from the destination, with
            // its height snapped to the floor near the destination's height.
            Vector3 where = at + new Vector3(0.8f, 0f, 0.35f);
            where.y = Rules.FloorNear(where, at.y);
            // Turns the player to face the destination point. With the fixed offset this is always
            // Atan2(-0.8, -0.35), about -113.6 degrees.
            float yaw = Mathf.Atan2(at.x - where.x, at.z - where.z) * Mathf.Rad2Deg;

            Plugin.Log.LogInfo("Town portal: sending peer " + sender + " through " + door.GetString("pinName", "") + " to " + Net.Fmt(where) + ".");
            // The server only sends the target position, yaw and key; the move itself happens on
            // the receiving client.
            Net.SendGo(sender, where, yaw, usedKey);
        }

        /// <summary>Sends the player back through a return gate. When the gate's owner goes back, their door and gate close.</summary>
        internal static void ReturnOnServer(long sender, long playerId, ZDOID gateId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;

            // Looks the gate up the same way a trip looks up a door. Unlike a closed door, a gone
            // gate is not destroyed here; the sweeps handle it.
            ZDO gate = gateId == ZDOID.None ? null : ZDOMan.instance.GetZDO(gateId);
            if (gate == null || gate.GetPrefab() != StringExtensionMethods.GetStableHashCode(Content.GateName) || Expired(gate))
            {
                Plugin.Log.LogInfo("Town portal: refused a return for peer " + sender + ": gate " + gateId + " is gone.");
                Feedback.ToPeer(sender, "The way back is gone.", true);
                return;
            }

            // The way back is the door's stand point copied onto the gate, with its height
            // re-snapped to the floor and the recorded yaw.
            Vector3 home = ReadVec(gate, "stand");
            home.y = Rules.FloorNear(home, home.y);
            // The player is sent home before any closing, so the return happens even if the door
            // cleanup below finds nothing to destroy.
            Net.SendGo(sender, home, gate.GetFloat("stand_yaw", 0f), null);

            long owner = gate.GetLong("owner", 0L);
            // Only the owner's return closes the portals; anyone else uses the gate and leaves
            // both ends standing. A player id of 0 never closes anything.
            bool closeIt = playerId != 0 && playerId == owner;
            Plugin.Log.LogInfo("Town portal: sending peer " + sender + " back to " + Net.Fmt(home) + (closeIt ? " and closing their door." : "."));

            if (closeIt)
            {
                ZDOID doorId = ReadId(gate, "door");
                ZDO door = doorId == ZDOID.None ? null : ZDOMan.instance.GetZDO(doorId);
                // If the gate's stored door link is missing or points at something other than a
                // door, the owner's newest live door is used instead. With none, DestroyId gets
                // ZDOID.None and returns at once.
                if (door == null || door.GetPrefab() != StringExtensionMethods.GetStableHashCode(Content.DoorName))
                {
                    doorId = DoorForOwner(owner)?.m_uid ?? ZDOID.None;
                }

                DestroyId(doorId);
                DestroyId(gateId);
                // Only the returning peer is told the portals closed. The door pin was already
                // hidden for everyone inside DestroyId.
                Net.SendClosed(sender);
            }
        }

        /// <summary>
        /// Returns -1 off the server, otherwise the number of door and gate records matched. Live
        /// or expired, and whatever their owner, all of them go.
        /// </summary>
        public static int ClearWorld()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return -1;

            int doorPrefab = StringExtensionMethods.GetStableHashCode(Content.DoorName);
            int gatePrefab = StringExtensionMethods.GetStableHashCode(Content.GateName);
            // Ids are collected first and destroyed after the loop, because DestroyId removes
            // entries from the very table being enumerated.
            List<ZDOID> matches = new List<ZDOID>();
            FullScans++;
            foreach (KeyValuePair<ZDOID, ZDO> entry in ZDOMan.instance.m_objectsByID)
            {
                ZDO zdo = entry.Value;
                if (zdo == null) continue;
                int prefab = zdo.GetPrefab();
                if (prefab == doorPrefab || prefab == gatePrefab) matches.Add(entry.Key);
            }

            for (int i = 0; i < matches.Count; i++) DestroyId(matches[i]);
            // Every tracked view belonged to a door or gate just destroyed, so the whole list is
            // dropped rather than pruned one view at a time.
            Live.Clear();

            // Tell every client to drop the pins too.
            MapPin.BroadcastClear();

            // Say so when records are still left in the world.
            int left = CountRecords();
            // A non-zero recount means some records survived DestroyId. It is only logged; the
            // return value still counts matches, not removals.
            if (left > 0) Plugin.Log.LogWarning("townportal_clear left " + left + " portal records in the world.");

            // Tell every client to reset.
            Net.BroadcastReset();
            return matches.Count;
        }

        // --- lifetime: who destroys a door zone ---

        private static readonly List<ZNetView> Live = new List<ZNetView>();

        /// <summary>How many times the world's whole object table has been walked, for the tick timing log.</summary>
        public static int FullScans;

        /// <summary>Starts tracking a loaded portal view so it can expire.</summary>
        public static void Watch(ZNetView view)
        {
            // Each view is tracked at most once. Contains is a linear search, so the cost grows
            // with the number of loaded portals.
            if (view != null && !Live.Contains(view)) Live.Add(view);
        }

        /// <summary>Stops tracking a portal view.</summary>
        public static void Forget(ZNetView view)
        {
            // A null or untracked view leaves the list unchanged.
            Live.Remove(view);
        }

        /// <summary>
        /// Destroys every tracked portal this peer owns once it has expired, hiding a door's pin first.
        /// Views that are gone are dropped from the list.
        /// </summary>
        public static void ExpireLoaded()
        {
            // Walks backwards so that RemoveAt does not shift entries still waiting to be visited.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                ZNetView view = Live[i];
                if (view == null || !view.IsValid())
                {
                    Live.RemoveAt(i);
                    continue;
                }

                // Only the peer that owns the view destroys it, so an expiry is not acted on by
                // every peer that has the portal loaded.
                if (!view.IsOwner()) continue;
                // Expired treats missing or zero expiry ticks as expired, so a tracked view
                // without "expireTicks" is removed on its first pass.
                if (!Expired(view.GetZDO())) continue;

                ZDO expired = view.GetZDO();
                if (expired != null && expired.GetPrefab() == StringExtensionMethods.GetStableHashCode(Content.DoorName))
                {
                    // Gates have no pin, so only a door's expiry hides one.
                    MapPin.BroadcastHide(expired.m_uid);
                }

                // The entry leaves the list before the object is destroyed, so the list never
                // holds a view that is being torn down.
                Live.RemoveAt(i);
                ZNetScene.instance.Destroy(view.gameObject);
            }
        }

        /// <summary>Whether the portal's owner is connected.</summary>
        public static bool OwnerOnline(ZDO zdo)
        {
            // Owner 0, or an owner with no connected peer, both count as offline.
            if (zdo == null) return false;
            long owner = zdo.GetLong("owner", 0L);
            return owner != 0 && Net.PeerOfPlayer(owner) != 0;
        }

        /// <summary>The newest live door of every online player.</summary>
        public static List<ZDO> LiveDoors()
        {
            // At most one door per online owner, the one with the latest expiry.
            List<ZDO> doors = new List<ZDO>();
            foreach (ZDO door in NewestDoors(true).Values) doors.Add(door);
            return doors;
        }

        // --- upkeep: the store closes doors that were walked away from, loads or not ---

        /// <summary>
        /// Removes every door that is not its owner's newest live door, and every gate that is not the newest live gate of an owner with such a door.
        /// </summary>
        public static void SweepLeftovers()
        {
            // Runs only on the server, and together with its helpers walks the object table three
            // times per call.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;

            int doorPrefab = StringExtensionMethods.GetStableHashCode(Content.DoorName);
            int gatePrefab = StringExtensionMethods.GetStableHashCode(Content.GateName);

            // NewestDoors(false) ignores whether owners are online, so a door survives its owner
            // logging off. Only superseded and expired doors become leftovers.
            Dictionary<long, ZDO> newestDoors = NewestDoors(false);
            HashSet<ZDOID> keptDoors = new HashSet<ZDOID>();
            HashSet<long> ownersWithDoor = new HashSet<long>();
            foreach (ZDO door in newestDoors.Values)
            {
                keptDoors.Add(door.m_uid);
                long owner = door.GetLong("owner", 0L);
                if (owner != 0) ownersWithDoor.Add(owner);
            }

            Dictionary<long, ZDO> newestGates = NewestGates();
            HashSet<ZDOID> keptGates = new HashSet<ZDOID>();
            // A gate is kept only when its owner also has a live door. A gate whose door expired
            // or was replaced is removed even if the gate itself has not expired.
            foreach (KeyValuePair<long, ZDO> entry in newestGates)
            {
                if (ownersWithDoor.Contains(entry.Key)) keptGates.Add(entry.Value.m_uid);
            }

            List<ZDOID> leftovers = new List<ZDOID>();
            FullScans++;
            // Expired doors are never in keptDoors, so they are caught here even though
            // NewestDoors skipped them.
            foreach (KeyValuePair<ZDOID, ZDO> entry in ZDOMan.instance.m_objectsByID)
            {
                ZDO zdo = entry.Value;
                if (zdo == null) continue;
                int prefab = zdo.GetPrefab();
                if (prefab == doorPrefab && !keptDoors.Contains(zdo.m_uid)) leftovers.Add(entry.Key);
                else if (prefab == gatePrefab && !keptGates.Contains(zdo.m_uid)) leftovers.Add(entry.Key);
            }

            for (int i = 0; i < leftovers.Count; i++) DestroyId(leftovers[i]);
            // Nothing is logged when there was nothing to remove.
            if (leftovers.Count > 0) Plugin.Log.LogInfo("Removed " + leftovers.Count + " leftover town portal records.");
        }

        /// <summary>
        /// Raises the return gate again for every door that once had one and has lost it.
        /// </summary>
        public static void EnsureGates()
        {
            // Server only. This is how a gate comes back after RefreshTotem destroyed it when a
            // totem vanished: gateSpawned stays true on the door, so the new gate is raised at the
            // bed the door now leads to.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;

            Dictionary<long, ZDO> gates = NewestGates();
            foreach (ZDO door in NewestDoors(false).Values)
            {
                // Only a door that already had a gate gets one back.
                if (!door.GetBool("gateSpawned", false)) continue;

                long owner = door.GetLong("owner", 0L);
                // Any live gate for the owner counts, even one not linked to this door, so a door
                // is never given a second gate.
                if (owner != 0 && gates.ContainsKey(owner)) continue;
                if (SpawnGateFor(door) != null) Plugin.Log.LogInfo("Restored the return gate for " + door.GetString("pinName", "") + ".");
            }
        }

        /// <summary>
        /// For each owner this keeps the live gate with the latest expiry; on equal expiry the one
        /// met later in the table wins because of &gt;=. Expired gates and owner-0 gates are
        /// skipped.
        /// </summary>
        private static Dictionary<long, ZDO> NewestGates()
        {
            Dictionary<long, ZDO> newest = new Dictionary<long, ZDO>();
            if (ZDOMan.instance == null) return newest;

            int prefab = StringExtensionMethods.GetStableHashCode(Content.GateName);
            FullScans++;
            foreach (KeyValuePair<ZDOID, ZDO> entry in ZDOMan.instance.m_objectsByID)
            {
                ZDO zdo = entry.Value;
                if (zdo == null || zdo.GetPrefab() != prefab || Expired(zdo)) continue;

                long owner = zdo.GetLong("owner", 0L);
                if (owner == 0) continue;

                ZDO current;
                if (!newest.TryGetValue(owner, out current) || zdo.GetLong("expireTicks", 0L) >= current.GetLong("expireTicks", 0L))
                {
                    newest[owner] = zdo;
                }
            }
            return newest;
        }

        private static bool HasLiveGate(long owner)
        {
            // Owner 0 never has a gate. Otherwise this is a full scan of the object table on every
            // call.
            return owner != 0 && NewestGates().ContainsKey(owner);
        }

        private static ZDO DoorForOwner(long owner)
        {
            // Returns the owner's live door with the latest expiry, or null when there is none or
            // the owner is 0.
            if (owner == 0) return null;
            ZDO door;
            NewestDoors(false).TryGetValue(owner, out door);
            return door;
        }

        /// <summary>
        /// Creates a return gate at the door's destination, with the door's expiry, owner, way home and totem key, and links door and gate to each other.
        /// </summary>
        private static ZDO SpawnGateFor(ZDO door)
        {
            // Does nothing when given no door, and returns null without touching the door when
            // gate creation fails.
            if (door == null) return null;

            Vector3 dest = ReadVec(door, "dest");
            // The gate stands exactly at the door's current destination, with no rotation.
            ZDO gate = CreateZdo(Content.GateName, dest, Quaternion.identity);
            if (gate == null) return null;

            // Take the door so its link fields can be written.
            Claim(door);
            // The gate copies the door's expiry, so both ends lapse at the same moment for
            // ExpireLoaded and the sweeps.
            gate.Set("expireTicks", door.GetLong("expireTicks", 0L));
            gate.Set("owner", door.GetLong("owner", 0L));
            string who = GateNames.FromDoor(door);
            // When GateNames.FromDoor gives null, the gate is left without an owner_name.
            if (who != null) gate.Set("owner_name", who);
            WriteVec(gate, "stand", ReadVec(door, "stand"));
            gate.Set("stand_yaw", door.GetFloat("stand_yaw", 0f));

            // The gate carries the door's totem key so both ends follow the totem.
            string key = TotemKey(door);
            // Without the key, FollowTotems would skip this gate and it would stay where it was
            // raised.
            if (key != null) gate.Set("totem_key", key);
            // gateSpawned is what EnsureGates checks. The crossed links let ReturnOnServer find
            // the door from its gate.
            door.Set("gateSpawned", true);
            WriteId(door, "gate", gate.m_uid);
            WriteId(gate, "door", door.m_uid);
            return gate;
        }

        // --- the road: a portal follows the totem ---

        private static string TotemKey(ZDO zdo)
        {
            // A missing key and an empty key both become null. That is how RefreshTotem and
            // FollowTotems clear a link: by writing "".
            string key = zdo?.GetString("totem_key", "");
            return !string.IsNullOrEmpty(key) ? key : null;
        }

        /// <summary>
        /// Asks Runic where this door's totem is now and keeps the door's destination and the gate with it. If the totem is gone, the door falls back to the bed it recorded and the owner is told.
        /// Returns whether the totem link still holds; a door without one returns false.
        /// </summary>
        private static bool RefreshTotem(ZDO door, ZDO gate, float moveGateBeyond)
        {
            string key = TotemKey(door);
            if (key == null) return false;
            // With RunicMod inactive the link is reported as holding and nothing is changed, so
            // the door keeps its last known destination.
            if (!RunicMod.Active) return true;

            long owner = door.GetLong("owner", 0L);
            Vector3 pos;
            ZDOID id;
            // The stored totem id is passed along, but resolution is by owner and key. The id that
            // comes back replaces the stored one when it differs.
            if (RunicApi.TryResolveOnServer(owner, key, ReadId(door, "totem"), out pos, out id))
            {
                // The destination is rewritten only when the totem moved more than one unit
                // (squared distance above 1), so small differences cause no claim or write.
                if ((ReadVec(door, "dest") - pos).sqrMagnitude > 1f)
                {
                    Claim(door);
                    WriteVec(door, "dest", pos);
                }
                if (id != ReadId(door, "totem"))
                {
                    Claim(door);
                    WriteId(door, "totem", id);
                }
                // The gate moves only when it is farther than moveGateBeyond from the totem. With
                // TraverseOnServer's 7, a totem 5 units away leaves it in place; FollowTotems
                // passes 20.
                if (gate != null && (gate.GetPosition() - pos).sqrMagnitude > moveGateBeyond * moveGateBeyond) MoveGate(gate, pos);
                return true;
            }

            if (!RunicMod.Active) return true;

            // The Spawn Point is gone: the door leads to the recorded bed (or the starting stones), and the owner is told once.
            bool wasWs = door.GetBool("bed_ws", false);
            // Clearing the key makes this a plain bed door from now on. Later calls return false
            // at the key check, so the owner is told only once.
            Claim(door);
            door.Set("totem_key", "");
            WriteVec(door, "dest", ReadVec(door, "bed"));
            // The gate stood at the totem, so it is destroyed rather than moved. EnsureGates or
            // the next trip raises a new one at the bed.
            if (gate != null) DestroyId(gate.m_uid);

            // Feedback.ToPlayer is addressed by player id rather than peer, so the message goes to
            // the door's owner, not to whoever is walking through.
            Feedback.ToPlayer(owner, wasWs
                ? "Your Runic Spawn Point is gone. Your door now leads to the starting stones."
                : "Your Runic Spawn Point is gone. Your door now leads to your bed.", false);
            Plugin.Log.LogInfo("Runic Spawn Point for " + door.GetString("pinName", "") + " is gone. Door now leads to " + (wasWs ? "the starting stones." : "the bed."));
            return false;
        }

        /// <summary>
        /// Moves the gate's ZDO and, when it is loaded here, its object too.
        /// </summary>
        private static void MoveGate(ZDO gate, Vector3 pos)
        {
            // Ownership is taken for this session before the position is written, in the same way
            // Claim does for doors.
            if (!gate.IsOwner()) gate.SetOwner(ZDOMan.GetSessionID());
            gate.SetPosition(pos);
            if (ZNetScene.instance != null && ZNetScene.instance.m_instances != null)
            {
                ZNetView view;
                // The GameObject is moved as well only when the gate is loaded on this peer;
                // otherwise only the record changes.
                if (ZNetScene.instance.m_instances.TryGetValue(gate, out view) && view != null) view.transform.position = pos;
            }
        }

        /// <summary>
        /// Keeps every gate with a totem key following its totem. A gate whose door has lost its totem link drops the key too.
        /// </summary>
        public static void FollowTotems()
        {
            // Server only. NewestGates is one full scan; NewestDoors adds a second only when at
            // least one gate carries a key.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;

            Dictionary<long, ZDO> doors = null;
            foreach (KeyValuePair<long, ZDO> entry in NewestGates())
            {
                if (TotemKey(entry.Value) == null) continue;
                if (doors == null) doors = NewestDoors(false);

                ZDO door;
                // A keyed gate whose owner has no live door is left alone here; SweepLeftovers
                // removes it.
                if (!doors.TryGetValue(entry.Key, out door)) continue;
                // The door lost its totem link earlier, and RefreshTotem cleared only the door's
                // key. Clearing the gate's key keeps it from being visited again.
                if (TotemKey(door) == null)
                {
                    Claim(entry.Value);
                    entry.Value.Set("totem_key", "");
                    continue;
                }

                // The wider threshold of 20 lets a gate stay put through small totem moves. The
                // return value is not needed here.
                RefreshTotem(door, entry.Value, 20f);
            }
        }

        /// <summary>Newest live door per owner, loaded or not; optionally only for owners who are online.</summary>
        private static Dictionary<long, ZDO> NewestDoors(bool requireOnline)
        {
            // Same per-owner selection as NewestGates: latest expiry wins, ties go to the later
            // entry, and expired or owner-0 doors are skipped. requireOnline additionally drops
            // doors of owners with no connected peer.
            Dictionary<long, ZDO> newest = new Dictionary<long, ZDO>();
            if (ZDOMan.instance == null) return newest;

            int doorPrefab = StringExtensionMethods.GetStableHashCode(Content.DoorName);
            FullScans++;
            foreach (KeyValuePair<ZDOID, ZDO> entry in ZDOMan.instance.m_objectsByID)
            {
                ZDO zdo = entry.Value;
                if (zdo == null || zdo.GetPrefab() != doorPrefab || Expired(zdo)) continue;
                if (requireOnline && !OwnerOnline(zdo)) continue;

                long owner = zdo.GetLong("owner", 0L);
                if (owner == 0) continue;

                ZDO current;
                if (!newest.TryGetValue(owner, out current) || zdo.GetLong("expireTicks", 0L) >= current.GetLong("expireTicks", 0L))
                {
                    newest[owner] = zdo;
                }
            }
            return newest;
        }

        /// <summary>
        /// No record, or missing or non-positive ticks, counts as expired. Otherwise it compares
        /// against current UTC ticks, the same clock OpenOnServer used to set expiry.
        /// </summary>
        public static bool Expired(ZDO zdo)
        {
            if (zdo == null) return true;
            long ticks = zdo.GetLong("expireTicks", 0L);
            if (ticks <= 0) return true;
            return DateTime.UtcNow.Ticks >= ticks;
        }

        /// <summary>
        /// Minutes are total minutes, not capped at 59: 75 seconds left shows "1:15" and 3725
        /// seconds shows "62:05". Past expiry shows "0:00", and an invalid view shows "--:--".
        /// </summary>
        public static string Countdown(ZNetView view)
        {
            if (view == null || !view.IsValid()) return "--:--";
            TimeSpan left = TimeSpan.FromTicks(view.GetZDO().GetLong("expireTicks", 0L) - DateTime.UtcNow.Ticks);
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            return ((int)left.TotalMinutes).ToString() + ":" + left.Seconds.ToString("00");
        }

        // --- server-owned ZDO mutation ---

        private static ZDO CreateZdo(string prefabName, Vector3 pos, Quaternion rot)
        {
            // Logs and returns null when the scene is missing, the prefab is not registered, or
            // the prefab has no ZNetView.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null || ZDOMan.instance == null)
            {
                Plugin.Log.LogError("Missing prefab " + prefabName);
                return null;
            }

            int prefabHash = StringExtensionMethods.GetStableHashCode(prefabName);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, prefabHash);
            // Persistent so the record is saved with the world. Type and Distant are copied from
            // the prefab's view so the record loads like a normally spawned one.
            zdo.Persistent = true;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(prefabHash);
            zdo.SetRotation(rot);
            return zdo;
        }

        private static void Claim(ZDO zdo)
        {
            // Used before writing fields on a record this session may not own.
            if (zdo != null && !zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        }

        /// <summary>
        /// Unlike NewestDoors, this includes expired records and every older duplicate. Everything
        /// the player owns goes, live or not.
        /// </summary>
        private static void DestroyOwned(long playerId)
        {
            if (playerId == 0 || ZDOMan.instance == null) return;

            int doorPrefab = StringExtensionMethods.GetStableHashCode(Content.DoorName);
            int gatePrefab = StringExtensionMethods.GetStableHashCode(Content.GateName);
            List<ZDOID> matches = new List<ZDOID>();

            FullScans++;
            foreach (KeyValuePair<ZDOID, ZDO> entry in ZDOMan.instance.m_objectsByID)
            {
                ZDO zdo = entry.Value;
                if (zdo == null) continue;
                int prefab = zdo.GetPrefab();
                if (prefab != doorPrefab && prefab != gatePrefab) continue;
                if (zdo.GetLong("owner", 0L) != playerId) continue;
                matches.Add(entry.Key);
            }

            // Destroyed after the scan, since DestroyId changes the table being enumerated.
            for (int i = 0; i < matches.Count; i++) DestroyId(matches[i]);
        }

        /// <summary>Hides a door's pin, destroys the loaded object, and then, on the server, the ZDO itself.</summary>
        private static void DestroyId(ZDOID id)
        {
            // Both ZDOID.None and an all-zero user and id pair are rejected, covering ids built by
            // ReadId and ids built elsewhere.
            if (id == ZDOID.None || (id.UserID == 0 && id.ID == 0) || ZDOMan.instance == null) return;

            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // The pin is hidden first, while the record can still be identified as a door.
            if (zdo != null && zdo.GetPrefab() == StringExtensionMethods.GetStableHashCode(Content.DoorName))
            {
                MapPin.BroadcastHide(id);
            }

            // On the server the record is taken over before its loaded object is destroyed through
            // the scene.
            if (zdo != null && ZNet.instance != null && ZNet.instance.IsServer() && !zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());

            ZNetView view;
            if (zdo != null && ZNetScene.instance != null && ZNetScene.instance.m_instances != null && ZNetScene.instance.m_instances.TryGetValue(zdo, out view) && view != null)
            {
                // Destroy the loaded object through the scene.
                ZNetScene.instance.Destroy(view.gameObject);
            }

            // Looked up again because destroying the loaded object may already have removed the
            // record.
            zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Mark the sector dirty and drop the portal-list entry before the ZDO is destroyed.
                if (zdo.Persistent) ZDOMan.instance.SetDirtySector(zdo);
                // The record is pulled out of the sector portal lists before DestroyZDO, so no
                // list keeps a reference to a destroyed record.
                StripPortalList(zdo);
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                ZDOMan.instance.SendDestroyed();
                // If the record is still in the table after the destroy was sent, it is handled as
                // destroyed locally as well.
                if (ZDOMan.instance.GetZDO(id) != null) ZDOMan.instance.HandleDestroyedZDO(id);
            }
        }

        /// <summary>How many portal records are still sitting in the world. Doors and return gates both count — a stray return gate is exactly what a world left "clear" should not still have.</summary>
        private static int CountRecords()
        {
            // Counts every door and gate record, live or expired; used by ClearWorld to report
            // survivors.
            if (ZDOMan.instance == null) return 0;

            int doorPrefab = StringExtensionMethods.GetStableHashCode(Content.DoorName);
            int gatePrefab = StringExtensionMethods.GetStableHashCode(Content.GateName);
            int count = 0;
            FullScans++;
            foreach (KeyValuePair<ZDOID, ZDO> entry in ZDOMan.instance.m_objectsByID)
            {
                ZDO zdo = entry.Value;
                if (zdo == null) continue;
                int prefab = zdo.GetPrefab();
                if (prefab == doorPrefab || prefab == gatePrefab) count++;
            }
            return count;
        }

        /// <summary>
        /// Removes the ZDO from the world's portal object lists, dropping lists that end up empty.
        /// </summary>
        private static void StripPortalList(ZDO zdo)
        {
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> lists = ZDOMan.instance.m_portalObjects;
            if (lists == null || lists.Count == 0) return;

            List<ZoneSystem.SectorIndex> emptied = new List<ZoneSystem.SectorIndex>();
            bool touched = false;
            foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> entry in lists)
            {
                List<ZDO> list = entry.Value;
                // Remove returns false when the record is not in a list, so only the lists that
                // held it are touched.
                if (list == null || !list.Remove(zdo)) continue;

                touched = true;
                if (list.Count == 0) emptied.Add(entry.Key);
            }

            // Emptied sectors are removed after the loop, since the dictionary cannot change while
            // it is being enumerated.
            for (int i = 0; i < emptied.Count; i++) lists.Remove(emptied[i]);

            // Mark the lists as changed so the next save writes them.
            if (touched) ZDOMan.instance.DirtyPortalObjects = true;
        }

        // --- per-player link refs ---

        internal static void Remember(Player player, string slot, ZDOID id)
        {
            // Stores the id on the player's own ZDO under "<slot>_user" and "<slot>_id", the same
            // layout WriteId uses, so ReadId-style reads work on either.
            ZDO zdo = player.m_nview.GetZDO();
            zdo.Set(slot + "_user", id.UserID);
            zdo.Set(slot + "_id", (long)id.ID);
        }

        internal static void ClearSlot(Player player, string slot)
        {
            ZDO zdo = player.m_nview.GetZDO();
            // Writing a zero pair is what ReadId treats as ZDOID.None.
            zdo.Set(slot + "_user", 0L);
            zdo.Set(slot + "_id", 0L);
        }

        /// <summary>
        /// The uint part is widened to long for storage; ReadId casts it back.
        /// </summary>
        private static void WriteId(ZDO zdo, string slot, ZDOID id)
        {
            zdo.Set(slot + "_user", id.UserID);
            zdo.Set(slot + "_id", (long)id.ID);
        }

        /// <summary>
        /// Returns ZDOID.None for a null record or an all-zero pair. Otherwise the stored long id
        /// is cast back to uint.
        /// </summary>
        private static ZDOID ReadId(ZDO zdo, string slot)
        {
            if (zdo == null) return ZDOID.None;
            long user = zdo.GetLong(slot + "_user", 0L);
            long id = zdo.GetLong(slot + "_id", 0L);
            if (user == 0 && id == 0) return ZDOID.None;
            return new ZDOID(user, (uint)id);
        }

        /// <summary>
        /// A vector is kept as three float keys, "&lt;name&gt;_x", "&lt;name&gt;_y" and
        /// "&lt;name&gt;_z".
        /// </summary>
        private static void WriteVec(ZDO zdo, string name, Vector3 value)
        {
            zdo.Set(name + "_x", value.x);
            zdo.Set(name + "_y", value.y);
            zdo.Set(name + "_z", value.z);
        }

        /// <summary>
        /// Any missing key reads as 0, so an unset vector comes back as the origin.
        /// </summary>
        private static Vector3 ReadVec(ZDO zdo, string name)
        {
            return new Vector3(zdo.GetFloat(name + "_x", 0f), zdo.GetFloat(name + "_y", 0f), zdo.GetFloat(name + "_z", 0f));
        }

        /// <summary>
        /// Carries what OpenOnServer needs. Stand and StandYaw become the way back, and an empty
        /// TotemKey makes Home the destination.
        /// </summary>
        internal sealed class OpenRequest
        {
            public long PlayerId;
            public string PlayerName;
            public Vector3 DoorPos;
            public Quaternion DoorRot;
            public Vector3 Stand;
            public float StandYaw;

            /// <summary>Where the player's bed is.</summary>
            public Vector3 Home;

            /// <summary>The bed was the starting stones, not one anyone slept in.</summary>
            public bool HomeIsWorldStart;

            /// <summary>The totem link key. Empty = leads to the bed.</summary>
            public string TotemKey;

            /// <summary>Where the totem stands.</summary>
            public Vector3 TotemPos;

            /// <summary>Which totem object it is, or None.</summary>
            public ZDOID TotemId = ZDOID.None;
        }
    }
}
