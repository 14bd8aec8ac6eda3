/*
 * Keeps minimap markers for town-portal doors in step between the host and its clients. The server
 * side reads the live door list from PortalService, fingerprints it every two seconds and, only
 * when the set of doors changes, redraws its own pins and sends a full snapshot to each connected
 * peer over routed RPC. A client asks the server once for that snapshot after its player loads,
 * and ApplyList replaces its portal pins with what arrives. Single-door show, hide and clear calls
 * draw locally and fan out the same change. All state is static and shared, and Reset returns it
 * to the not-yet-synced start.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TownPortal
{
    internal static class MapPin
    {
        /// <summary>
        /// Maps a "user:id" key to the pin drawn for that door, so Show can replace a door's marker
        /// and Hide can find it; cleared whenever portal pins are stripped.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// Built once by Icon, then also used by IsTownPin to recognise this mod's pins by
        /// reference; null until the first Show.
        /// </summary>
        private static Sprite _icon;
        /// <summary>
        /// Set after the first sync for the current player; Reset clears it so the next login syncs
        /// again.
        /// </summary>
        private static bool _synced;
        /// <summary>
        /// Seconds accumulated toward the next two-second refresh, using unscaled time so pausing
        /// or time scaling does not stall it.
        /// </summary>
        private static float _refresh;
        /// <summary>
        /// Fingerprint of the last door set that Refresh acted on; Refresh rebuilds and sends only
        /// when a new fingerprint differs from it.
        /// </summary>
        private static string _signature = "";

        public static void Tick()
        {
            // A dedicated server has no minimap, but it holds the doors: every 2s it
            // re-checks the door list and pushes it when the set of doors changed.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                // Until Net.EnsureReady reports true nothing happens, and the timer does not
                // advance.
                if (!Net.EnsureReady())
                {
                    return;
                }
                _refresh += Time.unscaledDeltaTime;
                if (_refresh < 2f)
                {
                    return;
                }
                _refresh = 0f;
                Refresh();
                return;
            }

            // Without a local player, as on the menu or after logout, pins and sync state are
            // dropped once; the condition keeps this from repeating every frame.
            if (Player.m_localPlayer == null)
            {
                if (_synced || Pins.Count > 0)
                {
                    Reset();
                }
                return;
            }
            if (Minimap.instance == null || ZNet.instance == null || !Net.EnsureReady())
            {
                return;
            }

            // Once the player is loaded: strip leftover portal pins, then either build the
            // markers from the local door list (host) or ask the server for its list.
            if (!_synced)
            {
                RemoveSavedTownPins();
                _synced = true;
                // The host owns the doors and builds its pins directly; a plain client sends an
                // empty request to the server peer instead.
                if (ZNet.instance.IsServer())
                {
                    Refresh();
                }
                else
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(
                        ZRoutedRpc.instance.GetServerPeerID(), "TownPortal_PinSync",
                        new ZPackage());
                }
            }

            // Only the host keeps polling; clients change only through the RPCs and the calls
            // below.
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            _refresh += Time.unscaledDeltaTime;
            if (_refresh < 2f)
            {
                return;
            }
            _refresh = 0f;
            Refresh();
        }

        public static void Show(long user, uint id, Vector3 pos, string label)
        {
            if (Minimap.instance == null)
            {
                return;
            }

            string key = Key(user, id);
            // Removing any earlier pin first means a second Show for the same door replaces its
            // marker rather than stacking another.
            Hide(user, id);
            Minimap.PinData pin = Minimap.instance.AddPin(
                pos, Minimap.PinType.Icon0, label ?? "Town portal", false, false, 0L);
            pin.m_icon = Icon();
            Pins[key] = pin;
        }

        public static void Hide(long user, uint id)
        {
            string key = Key(user, id);
            // An unknown key is a no-op, so hiding a door twice is harmless.
            if (!Pins.TryGetValue(key, out Minimap.PinData pin))
            {
                return;
            }

            Pins.Remove(key);
            if (pin != null && Minimap.instance != null)
            {
                Minimap.instance.RemovePin(pin);
            }
        }

        public static void HideAll()
        {
            // The map data is written here even when no saved pin was removed, and
            // RemoveSavedTownPins may already have written it once.
            RemoveSavedTownPins();
            CommitMap();
        }

        // Removes every pin this mod drew from the minimap, including any that were
        // restored from disk; if a saved one was among them the map data is written
        // back. Returns how many were removed.
        public static int RemoveSavedTownPins()
        {
            Pins.Clear();
            if (Minimap.instance == null)
            {
                return 0;
            }

            List<Minimap.PinData> pins = Minimap.instance.m_pins;
            int removed = 0;
            bool hadSaved = false;
            // Walks backwards so removing the current pin from m_pins does not shift the entries
            // not yet visited.
            for (int index = pins.Count - 1; index >= 0; index--)
            {
                Minimap.PinData pin = pins[index];
                if (!IsTownPin(pin))
                {
                    continue;
                }
                // Only pins flagged for saving are part of stored map data, so the write below
                // happens only when one of those went.
                if (pin.m_save)
                {
                    hadSaved = true;
                }
                Minimap.instance.RemovePin(pin);
                removed++;
            }

            if (hadSaved)
            {
                CommitMap();
            }
            return removed;
        }

        private static void CommitMap()
        {
            if (Minimap.instance == null || Game.instance == null || ZNet.instance == null)
            {
                return;
            }
            if (ZNet.instance.GetWorldUID() == 0L)
            {
                return; // no world loaded yet.
            }
            Minimap.instance.SaveMapData();
        }

        public static void Reset()
        {
            HideAll();
            _synced = false;
            _refresh = 0f;
            _signature = "";
        }

        // Re-derive portal icons from the server world state. Driven off the door-list
        // signature, so the steady 2s pulse is a cheap string compare and the packet set
        // is only built and pushed when the set of doors actually changed.
        public static void Refresh()
        {
            List<ZDO> doors = Doors();
            string signature = Signature(doors);
            if (signature == _signature)
            {
                return;
            }
            _signature = signature;

            // Rebuilds from scratch, clearing every portal pin and then drawing one per door,
            // rather than diffing against the old set.
            RemoveSavedTownPins();
            for (int index = 0; index < doors.Count; index++)
            {
                ZDO zdo = doors[index];
                string label = zdo.GetString("pinName", "");
                if (string.IsNullOrEmpty(label))
                {
                    label = "Town portal";
                }
                Show(zdo.m_uid.UserID, zdo.m_uid.ID, zdo.GetPosition(), label);
            }

            // Each change sends the whole list, so a peer that missed a single-door update is
            // corrected by the next snapshot.
            Fanout("TownPortal_PinList", PackAll().GetArray());
        }

        public static void BroadcastShow(ZDOID id, Vector3 pos, string label)
        {
            Show(id.UserID, id.ID, pos, label);
            // Draws the pin locally at once, then sends the same door to every peer as a one-door
            // packet.
            Fanout("TownPortal_Pin", PackOne(id.UserID, id.ID, pos, label));
        }

        public static void BroadcastHide(ZDOID id)
        {
            Hide(id.UserID, id.ID);
            // Wire order is user, then id widened to long, matching PackOne and PackAll.
            ZPackage package = new ZPackage();
            package.Write(id.UserID);
            package.Write((long)id.ID);
            Fanout("TownPortal_Unpin", package.GetArray());
        }

        public static void BroadcastClear()
        {
            HideAll();
            // The clear message has an empty payload; the method name alone carries its meaning.
            Fanout("TownPortal_PinClear", new ZPackage().GetArray());
        }

        // Shows a pin for every live door known to this world.
        public static void ShowAllFromWorld()
        {
            List<ZDO> doors = Doors();
            for (int index = 0; index < doors.Count; index++)
            {
                ZDO zdo = doors[index];
                string label = zdo.GetString("pinName", "");
                if (string.IsNullOrEmpty(label))
                {
                    label = "Town portal";
                }
                Show(zdo.m_uid.UserID, zdo.m_uid.ID, zdo.GetPosition(), label);
            }
        }

        /// <summary>
        /// Layout: an int count, then for each door a long user, a long id, a Vector3 position and
        /// a string label. ApplyList reads exactly this order, so the two must change together.
        /// </summary>
        public static ZPackage PackAll()
        {
            List<ZDO> doors = Doors();
            ZPackage package = new ZPackage();
            package.Write(doors.Count);
            for (int index = 0; index < doors.Count; index++)
            {
                ZDO zdo = doors[index];
                string label = zdo.GetString("pinName", "");
                if (string.IsNullOrEmpty(label))
                {
                    label = "Town portal";
                }
                package.Write(zdo.m_uid.UserID);
                package.Write((long)zdo.m_uid.ID);
                package.Write(zdo.GetPosition());
                package.Write(label);
            }

            return package;
        }

        // Snapshot wins: drop every local portal pin, then show exactly what the server
        // sent. A malformed packet still leaves the list cleared; an empty one does the
        // same, repairing pins that drifted out of step with the real doors.
        public static void ApplyList(ZPackage pkg)
        {
            RemoveSavedTownPins();
            int total = pkg.ReadInt();
            for (int index = 0; index < total; index++)
            {
                long user = pkg.ReadLong();
                // The id travels as a long and is narrowed back to the uint the keys use.
                uint id = (uint)pkg.ReadLong();
                Vector3 pos = pkg.ReadVector3();
                string label = pkg.ReadString();
                Show(user, id, pos, label);
            }
        }

        private static List<ZDO> Doors()
        {
            return PortalService.LiveDoors();
        }

        private static byte[] PackOne(long user, uint id, Vector3 pos, string label)
        {
            ZPackage package = new ZPackage();
            package.Write(user);
            package.Write((long)id);
            package.Write(pos);
            package.Write(label ?? "Town portal");
            return package.GetArray();
        }

        private static void Fanout(string method, byte[] data)
        {
            // Sends nothing when networking is not up or the payload is missing.
            if (data == null || ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            List<ZNetPeer> peers = ZNet.instance.GetConnectedPeers();
            if (peers == null)
            {
                return;
            }

            for (int index = 0; index < peers.Count; index++)
            {
                if (peers[index] == null)
                {
                    continue;
                }
                // Each peer is addressed by its uid, and each gets its own ZPackage wrapped around
                // the same bytes.
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    peers[index].m_uid, method, new object[] { new ZPackage(data) });
            }
        }

        // Fingerprint of the door set: equal strings mean the derived pin set is equal,
        // because a door's id and position are immutable for its lifetime.
        private static string Signature(List<ZDO> doors)
        {
            // No doors gives an empty fingerprint, with no keys to build.
            if (doors.Count == 0)
            {
                return "";
            }

            string[] keys = new string[doors.Count];
            for (int index = 0; index < doors.Count; index++)
            {
                ZDOID id = doors[index].m_uid;
                // Uses the same "user:id" form as Key. For example, doors (5,12) and (3,7) give
                // keys "5:12" and "3:7", which sort ordinally to "3:7|5:12" in either list order.
                keys[index] = id.UserID + ":" + id.ID;
            }
            // Sorting makes the fingerprint independent of the order LiveDoors returns.
            System.Array.Sort(keys, System.StringComparer.Ordinal);
            return string.Join("|", keys);
        }

        // Recognise the pins this mod draws: its own icon by identity, or any pin whose
        // name contains "town portal".
        private static bool IsTownPin(Minimap.PinData pin)
        {
            if (pin == null)
            {
                return false;
            }
            // A reference match catches pins drawn in this session. The name test catches pins
            // that carry no such sprite reference, such as ones loaded with the map.
            if (_icon != null && pin.m_icon == _icon)
            {
                return true;
            }
            string name = pin.m_name;
            return !string.IsNullOrEmpty(name) &&
                   name.IndexOf("town portal", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Key(long user, uint id)
        {
            return user + ":" + id;
        }

        private static Sprite Icon()
        {
            if (_icon != null)
            {
                return _icon;
            }

            // Draws a 48-pixel disc: centre 23.5, radius 0.42 × 48 = 20.16 pixels. Pixels outside
            // the radius keep the default transparent colour.
            const int size = 48;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];
            float centre = size / 2f - 0.5f;
            float radius = size * 0.42f;
            Color edge = new Color(0.22f, 0.48f, 1f, 0.95f);
            Color core = new Color(0.78f, 0.9f, 1f, 1f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - centre;
                    float dy = y - centre;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    if (distance > radius)
                    {
                        continue;
                    }
                    float t = distance / radius;
                    // The outer 2.2-pixel ring is solid core colour. Inside it the colour blends
                    // from edge blue at the centre toward core by t squared. For example, a pixel
                    // 10 pixels out has t ≈ 0.50 and a blend of ≈ 0.25.
                    pixels[y * size + x] = distance > radius - 2.2f ? core : Color.Lerp(edge, core, t * t);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            // Pixels-per-unit equals the size, so the sprite is one unit wide and pivots on its
            // centre.
            _icon = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            return _icon;
        }
    }
}
