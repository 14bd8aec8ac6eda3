/*
 * Carries the town portal feature over the game's routed remote calls. Client methods run local
 * checks and send open, traverse and return requests to the server peer. Server handlers work out
 * who the sender really is and hand the work to PortalService. The answers come back as opened,
 * go, closed, reset, deny and pin messages, which client handlers apply to the local player. The
 * static fields hold shared state: the call instance the handlers are registered on, the serial
 * that pairs an open request with its answer and its timeout, the spawn point lookup flag, and a
 * travel throttle. Ensure must run before any send, so the handlers exist on the current
 * connection.
 */
using System.Collections;
using UnityEngine;

namespace TownPortal
{
    internal static class Net
    {
        /// <summary>
        /// The routed call instance the handlers were registered on. A different instance means a
        /// new connection, so registration is repeated and all pending state is dropped.
        /// </summary>
        private static ZRoutedRpc _hooked;
        /// <summary>
        /// Seconds to wait for an open answer. It is used both by the double press check on
        /// Time.time and by the real-time wait in OpenTimeout.
        /// </summary>
        private const float AnswerTimeout = 12f;
        /// <summary>
        /// Set while the spawn point lookup is out. RequestOpen stops blocking new presses once the
        /// lookup is 75 seconds old.
        /// </summary>
        private static bool _totemPending;
        private static float _totemPendingSince;
        /// <summary>
        /// Serial of the open request still waiting for an answer, or 0 when none is. _openSerial
        /// is pre-incremented from 0, so the first real serial is 1 and 0 never names a request.
        /// </summary>
        private static int _openPending;
        private static float _openPendingSince;
        private static int _openSerial;
        /// <summary>
        /// Time.time before which traverse and return presses are ignored. It is set to 2 seconds
        /// after a local refusal at a door and 3 seconds after a request is sent.
        /// </summary>
        private static float _travelPendingUntil;

        public static void Ensure()
        {
            var rpc = ZRoutedRpc.instance;
            // The comparison is by reference, so repeated calls on the same connection return at
            // once without registering twice.
            if (rpc == null || _hooked == rpc) return;
            _hooked = rpc;
            _totemPending = false; // the connection was re-made; any pending answer can no longer come back
            _openPending = 0;
            _travelPendingUntil = 0f;

            // Each name is registered on clients and on the server alike. Every handler checks its
            // own role, through FromServer or IsServer, before doing anything.
            rpc.Register<ZPackage>("TownPortal_Request", OnRequest);
            rpc.Register<ZPackage>("TownPortal_Opened", OnOpened);
            rpc.Register<ZPackage>("TownPortal_Traverse", OnTraverse);
            rpc.Register<ZPackage>("TownPortal_Return", OnReturn);
            rpc.Register<ZPackage>("TownPortal_Closed", OnClosed);
            rpc.Register<ZPackage>("TownPortal_Reset", OnReset);
            rpc.Register<ZPackage>("TownPortal_Deny", OnDeny);
            rpc.Register<ZPackage>("TownPortal_Go", OnGo);
            rpc.Register<ZPackage>("TownPortal_Clear", OnClear);
            rpc.Register<ZPackage>("TownPortal_Pin", OnPin);
            rpc.Register<ZPackage>("TownPortal_Unpin", OnUnpin);
            rpc.Register<ZPackage>("TownPortal_PinClear", OnPinClear);
            rpc.Register<ZPackage>("TownPortal_PinSync", OnPinSync);
            rpc.Register<ZPackage>("TownPortal_PinList", OnPinList);

            // The spawn point command shares this instance, so it is registered again whenever the
            // connection changes.
            Runic.SpawnPointCommand.Register(rpc);
        }

        /// <summary>True when routed calls can be made right now.</summary>
        internal static bool EnsureReady()
        {
            Ensure();
            // Ensure does nothing when there is no instance, so this check is what tells callers
            // whether a send can go out.
            return ZRoutedRpc.instance != null;
        }

        private static long ServerPeer() => ZRoutedRpc.instance.GetServerPeerID();

        /// <summary>True when a routed call came from the server (or from the host over its own local routing).</summary>
        private static bool FromServer(long sender)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return false;
            // Any other sender is rejected. A client therefore cannot make another client run the
            // opened, go, closed, reset or pin handlers.
            if (sender == rpc.GetServerPeerID()) return true;
            // On a listening host, messages the host routes to itself carry its own session id
            // rather than the server peer id.
            return ZNet.instance != null && ZNet.instance.IsServer() && sender == ZDOMan.GetSessionID();
        }

        // ---- requesting ----

        /// <summary>
        /// Client-side checks before the open request goes to the server; the server makes its own
        /// decision about everything that matters.
        /// </summary>
        public static void RequestOpen()
        {
            if (!EnsureReady()) { Refuse("You are not connected to a world."); return; }

            // A double press while the first request is still in flight must not open two doors.
            if (_openPending != 0 && Time.time - _openPendingSince < AnswerTimeout)
            {
                Feedback.ShowLocal("The door is already opening...", false);
                Plugin.Log.LogInfo("Town portal: open ignored, the server has not answered the last request yet.");
                return;
            }
            if (_totemPending && Time.time - _totemPendingSince < 75f)
            {
                Feedback.ShowLocal("Still looking for your Runic Spawn Point...", false);
                Plugin.Log.LogInfo("Town portal: open ignored, still waiting for the Runic Spawn Point lookup.");
                return;
            }
            // Past both windows, leftover pending state is dropped, so a lost answer cannot block
            // the tome for good.
            _totemPending = false;
            _openPending = 0;

            // When the spawn point helper is present, the open waits for its lookup answer. The
            // onVehicle value from the answer is not used.
            if (Runic.RunicApi.HasSpawnPoint)
            {
                _totemPending = true;
                _totemPendingSince = Time.time;
                Plugin.Log.LogInfo("Town portal: open requested, asking the server where the Runic Spawn Point is.");
                Runic.RunicApi.RequestSpawnPointInfo((found, pos, key, id, onVehicle) => OnTotemAnswer(found, pos, key, id));
            }
            else
            {
                SendOpen(Player.m_localPlayer, null, ZDOID.None, Vector3.zero);
            }
        }

        private static void OnTotemAnswer(bool found, Vector3 pos, string key, ZDOID id)
        {
            // An answer that arrives after the flag was cleared, for example by Ensure on a new
            // connection, is dropped.
            if (!_totemPending) return;
            _totemPending = false;
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                Plugin.Log.LogInfo("Town portal: open dropped, the player died or left while the spawn point was looked up.");
                return;
            }
            if (!EnsureReady()) { Refuse("You are not connected to a world."); return; }

            // A tome that disappeared mid-lookup cannot be used.
            if (!PortalService.HasTome(player)) { Refuse("The Tome of Town Portal has to be in your inventory."); return; }

            // A missing spawn point falls back to the bed or the world start. Destination is
            // called here only to choose the message wording, and SendOpen works it out again.
            if (!found || string.IsNullOrEmpty(key))
            {
                Rules.Destination(player, out bool worldStart);
                player.Message(MessageHud.MessageType.TopLeft,
                    worldStart
                        ? "Couldn't find your Runic Spawn Point. The door opens toward the starting stones."
                        : "Couldn't find your Runic Spawn Point. The door opens to your bed instead.");
                SendOpen(player, null, ZDOID.None, Vector3.zero);
                return;
            }
            SendOpen(player, key, id, pos);
        }

        private static void SendOpen(Player player, string totemKey, ZDOID totemId, Vector3 totemPos)
        {
            if (player == null || player.IsDead()) { Plugin.Log.LogInfo("Town portal: open dropped, no living local player."); return; }
            if (player.InPlaceMode()) { Refuse("Put away your build tool first."); return; }
            // SeRest is the cooldown added when a door opens (see OnOpened). While it is active,
            // no request is sent.
            if (player.GetSEMan().HaveStatusEffect(Content.SeRest.GetStableHashCode()))
            {
                Refuse("The tome is not ready.");
                return;
            }
            if (!Rules.PortalsAllowed(out string reason)) { Refuse(reason); return; }

            // The config entries may not be bound yet, so the defaults are no yaw offset and a 6 m
            // search. Placement clamps the radius to the range 2 to 16.
            float yawOffset = Plugin.PortalYawOffset != null ? Plugin.PortalYawOffset.Value : 0f;
            float radius = Plugin.SearchRadius != null ? Plugin.SearchRadius.Value : 6f;
            if (!Placement.TryFind(player, radius, yawOffset, out Vector3 doorPos, out Quaternion doorRot))
            {
                Refuse("The door has nowhere to open.");
                return;
            }

            // The arrival point is 1.8 m out along the door's forward direction, snapped to the
            // floor near the door's own height.
            Vector3 stand = doorPos + doorRot * Vector3.forward * 1.8f;
            stand.y = Rules.FloorNear(stand, doorPos.y);
            Vector3 dest = Rules.Destination(player, out bool worldStart);

            bool hasTotem = !string.IsNullOrEmpty(totemKey);
            // The write order must match the reads in OnRequest exactly: serial, player id, name,
            // door position, door rotation, stand point, stand yaw, destination, world-start flag,
            // totem flag, then the three totem fields only when the flag is 1.
            var pkg = new ZPackage();
            pkg.Write(++_openSerial); // echoed back so a stale answer can never cast for the wrong request
            pkg.Write(player.GetPlayerID());
            pkg.Write(player.GetPlayerName() ?? "");
            pkg.Write(doorPos);
            pkg.Write(doorRot);
            pkg.Write(stand);
            // The arrival yaw is the door's yaw turned half around. For example, a door at yaw 90
            // gives 270.
            pkg.Write(doorRot.eulerAngles.y + 180f);
            pkg.Write(dest);
            pkg.Write(worldStart);
            // The totem's presence is written as an int, because the server tests it with
            // ReadInt() == 1.
            pkg.Write(hasTotem ? 1 : 0);
            if (hasTotem)
            {
                pkg.Write(totemKey);
                pkg.Write(totemId);
                pkg.Write(totemPos);
            }

            // The pending serial is recorded before the call. If the answer is handled during the
            // call itself, it clears the entry first, the check below fails, and no timeout
            // starts.
            _openPending = _openSerial;
            _openPendingSince = Time.time;
            Plugin.Log.LogInfo($"Town portal: open request sent to the server. Door at {Fmt(doorPos)}, leads to {(hasTotem ? "the Runic Spawn Point" : worldStart ? "the starting stones" : "the bed")}.");
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer(), "TownPortal_Request", pkg);

            // The coroutine needs the plugin instance to run on. Without it, the pending entry
            // only lapses through the 12 second check in RequestOpen.
            if (_openPending == _openSerial && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(OpenTimeout(_openSerial));
        }

        private static IEnumerator OpenTimeout(int serial)
        {
            yield return new WaitForSecondsRealtime(AnswerTimeout);
            // Any answer with this serial zeroes the entry, and any newer send replaces it. Either
            // way the serial no longer matches, so only a truly unanswered request is refused.
            if (_openPending != serial) yield break; // answered, or superseded by a newer request

            _openPending = 0;
            Refuse("The server did not answer. Try again in a moment.");
        }

        /// <summary>
        /// Shows the message as an error and logs it. It is internal so that other classes can
        /// refuse with the same wording.
        /// </summary>
        internal static void Refuse(string message)
        {
            Feedback.ShowLocal(message, true);
            Plugin.Log.LogInfo("Town portal: open refused: " + message);
        }

        private static void OnOpened(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            // The read order mirrors AnswerOpen: serial, success flag, message, door id.
            int serial = pkg.ReadInt();
            bool ok = pkg.ReadBool();
            string message = pkg.ReadString();
            ZDOID door = pkg.ReadZDOID();
            // Only the matching serial clears the entry, so an answer to an older request leaves a
            // newer pending request waiting.
            if (_openPending == serial) _openPending = 0;

            var player = Player.m_localPlayer;
            if (!ok) { Feedback.ShowLocal(message, true); Plugin.Log.LogInfo("Town portal: the server refused the door: " + message); return; }

            // A retired gate left behind on this client would still answer the traverse prompt if the
            // slots and the statuses ever fell out of step; make sure only the new door is live.
            if (player != null && player.m_nview != null && player.m_nview.IsValid())
            {
                // The new door goes in the door slot and any gate slot is emptied. Both status
                // effects are then removed and added again, so earlier instances are replaced
                // rather than kept.
                PortalService.Remember(player, "door", door);
                PortalService.ClearSlot(player, "gate");
                var seman = player.GetSEMan();
                seman.RemoveStatusEffect(Content.SeHome.GetStableHashCode(), false);
                seman.RemoveStatusEffect(Content.SeRest.GetStableHashCode(), false);
                seman.AddStatusEffect(Content.SeHome.GetStableHashCode(), false, 0, 0f, -1);
                seman.AddStatusEffect(Content.SeRest.GetStableHashCode(), false, 0, 0f, -1);
            }
            Feedback.ShowLocal(message, false);
            Plugin.Log.LogInfo($"Town portal: the door opened ({door}). {message}");
        }

        private static void OnRequest(long sender, ZPackage pkg)
        {
            // Only the server acts on open requests.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // These defaults let the catch block still answer. If the serial cannot be read, the
            // answer carries 0, which matches no pending request.
            int serial = 0;
            string claimedName = "?";
            try
            {
                var req = new PortalService.OpenRequest();
                serial = pkg.ReadInt();
                long playerId = pkg.ReadLong();
                string name = pkg.ReadString();
                req.DoorPos = pkg.ReadVector3();
                req.DoorRot = pkg.ReadQuaternion();
                req.Stand = pkg.ReadVector3();
                req.StandYaw = pkg.ReadSingle();
                req.Home = pkg.ReadVector3();
                req.HomeIsWorldStart = pkg.ReadBool();
                if (pkg.ReadInt() == 1)
                {
                    req.TotemKey = pkg.ReadString();
                    req.TotemId = pkg.ReadZDOID();
                    req.TotemPos = pkg.ReadVector3();
                }

                // The claimed identity is checked against the sender's routed id.
                req.PlayerId = PlayerIdOf(sender, playerId);
                // The peer's own name is preferred over the name in the packet. The packet name is
                // used only as a fallback.
                req.PlayerName = PlayerNameOf(sender, name);
                claimedName = req.PlayerName + " (peer " + sender + ")";

                // A null result means refusal, and the reason comes back in why.
                ZDO door = PortalService.OpenOnServer(req, out string why);
                if (door == null)
                {
                    Plugin.Log.LogInfo($"Town portal: refused a door for {claimedName}: {why}");
                    AnswerOpen(sender, serial, false, why, ZDOID.None);
                    return;
                }
                string msg = !string.IsNullOrEmpty(req.TotemKey)
                    ? "A door opens toward your spawn point."
                    : req.HomeIsWorldStart ? "A door opens toward the starting stones." : "A door opens.";
                Plugin.Log.LogInfo($"Town portal: opened a door for {claimedName} at {Fmt(req.DoorPos)} toward {Fmt(PortalService.DestOf(door))}.");
                // The created door's id goes back to the client, which stores it in the player's
                // door slot.
                AnswerOpen(sender, serial, true, msg, door.m_uid);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Town portal: an open request from " + claimedName + " failed: " + ex);
                AnswerOpen(sender, serial, false, "The door failed to open.", ZDOID.None);
            }
        }

        private static void AnswerOpen(long peer, int serial, bool ok, string message, ZDOID door)
        {
            var pkg = new ZPackage();
            pkg.Write(serial);
            pkg.Write(ok);
            pkg.Write(message ?? "");
            pkg.Write(door);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "TownPortal_Opened", pkg);
        }

        // ---- traversing ----

        /// <summary>
        /// Client-side pre-checks, so a refused prompt costs nothing. Anything missed here is judged on the
        /// server as well; this is about not teleporting a player just to send them back.
        /// </summary>
        public static void RequestTraverse(ZNetView door)
        {
            var player = Player.m_localPlayer;
            // These cases are ignored silently, because they depend on state the player cannot act
            // on at the prompt.
            if (door == null || !door.IsValid() || player == null || player.IsDead() || player.IsTeleporting()) return;
            if (!EnsureReady()) return;
            if (Time.time < _travelPendingUntil) return; // already on its way

            ZDO zdo = door.GetZDO();
            if (PortalService.Expired(zdo))
            {
                Feedback.ShowLocal("The door has closed.", true);
                // The 2 second throttle keeps an expired door from repeating its message on every
                // press.
                _travelPendingUntil = Time.time + 2f;
                return;
            }
            if (!Rules.CanPass(player, out string why))
            {
                Feedback.ShowLocal(why, true);
                _travelPendingUntil = Time.time + 2f; // a row of blocked doors otherwise costs a message and a remote call every frame
                return;
            }

            // Three seconds blocks repeat presses while the request is out. Nothing clears it
            // early; it simply runs out.
            _travelPendingUntil = Time.time + 3f;
            var pkg = new ZPackage();
            // The door id is written as a whole ZDOID here. RequestReturn instead splits its id
            // into two longs, and each handler reads its own layout.
            pkg.Write(zdo.m_uid);
            pkg.Write(player.GetPlayerID());
            Plugin.Log.LogInfo($"Town portal: stepping through door {zdo.m_uid}.");
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer(), "TownPortal_Traverse", pkg);
        }

        private static void OnTraverse(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZDOID id = pkg.ReadZDOID();
            long claimed = pkg.ReadLong();
            // The claimed id is replaced by the sender's resolved id whenever PlayerIdOf can find
            // one.
            try { PortalService.TraverseOnServer(sender, PlayerIdOf(sender, claimed), id); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Town portal: a step through door {id} failed: {ex}");
                Feedback.ToPeer(sender, "The door failed to take you.", true);
            }
        }

        public static void RequestReturn(ZNetView gate)
        {
            var player = Player.m_localPlayer;
            if (gate == null || !gate.IsValid() || player == null || player.IsDead()) return;
            if (!EnsureReady()) { Feedback.ShowLocal("You are not connected to a world.", true); return; }
            if (Time.time < _travelPendingUntil) return;

            ZDO zdo = gate.GetZDO();
            // Unlike RequestTraverse, these refusals set no throttle, so each press shows its
            // message again.
            if (PortalService.Expired(zdo)) { Feedback.ShowLocal("The way back is gone.", true); return; }
            if (!Rules.CanPass(player, out string why)) { Feedback.ShowLocal(why, true); return; }

            _travelPendingUntil = Time.time + 3f;
            var pkg = new ZPackage();
            // The id is sent as its user part and its number widened to long. OnReturn narrows the
            // number back to uint to rebuild the ZDOID.
            pkg.Write(zdo.m_uid.UserID);
            pkg.Write((long)zdo.m_uid.ID);
            pkg.Write(player.GetPlayerID());
            Plugin.Log.LogInfo($"Town portal: using return gate {zdo.m_uid}.");
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer(), "TownPortal_Return", pkg);
        }

        private static void OnReturn(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long userID = pkg.ReadLong();
            long idNum = pkg.ReadLong();
            // Without the trailing value, claimed is 0. PlayerIdOf still returns the sender's own
            // id when it can resolve it.
            long claimed = pkg.GetPos() < pkg.Size() ? pkg.ReadLong() : 0; // an older client does not send it
            var id = new ZDOID(userID, (uint)idNum);
            try { PortalService.ReturnOnServer(sender, PlayerIdOf(sender, claimed), id); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Town portal: a return through gate {id} failed: {ex}");
                Feedback.ToPeer(sender, "The way back failed.", true);
            }
        }

        private static void OnClosed(long sender, ZPackage pkg)
        {
            // Only the server may close doors on this client. The door and gate slots are emptied
            // and the home effect is removed.
            if (!FromServer(sender)) return;
            var player = Player.m_localPlayer;
            if (player != null && player.m_nview != null && player.m_nview.IsValid())
            {
                PortalService.ClearSlot(player, "door");
                PortalService.ClearSlot(player, "gate");
                // The cooldown is deliberately not touched.
                player.GetSEMan().RemoveStatusEffect(Content.SeHome.GetStableHashCode(), false);
            }
            Feedback.ShowLocal("The door closes behind you.", false);
        }

        private static void OnReset(long sender, ZPackage pkg)
        {
            // This arrives as a broadcast, and every client clears its own slots and both status
            // effects.
            if (!FromServer(sender)) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (player.m_nview != null && player.m_nview.IsValid())
            {
                PortalService.ClearSlot(player, "door");
                PortalService.ClearSlot(player, "gate");
            }
            // The server no longer knows these portals exist, so the cooldown must not survive either.
            var seman = player.GetSEMan();
            // The status effects are cleared even when the net view is invalid, since only the
            // slots need it.
            if (seman != null)
            {
                seman.RemoveStatusEffect(Content.SeRest.GetStableHashCode(), false);
                seman.RemoveStatusEffect(Content.SeHome.GetStableHashCode(), false);
            }
        }

        public static void SendGo(long peer, Vector3 pos, float yaw, string totemKey)
        {
            var pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write(yaw);
            // The totem key is appended only when present. OnGo detects it by checking for bytes
            // left in the package.
            if (!string.IsNullOrEmpty(totemKey)) pkg.Write(totemKey);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "TownPortal_Go", pkg);
        }
        public static void SendClosed(long peer) => ZRoutedRpc.instance.InvokeRoutedRPC(peer, "TownPortal_Closed", new ZPackage());
        /// <summary>
        /// Target 0 sends the reset to every peer.
        /// </summary>
        public static void BroadcastReset() => ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TownPortal_Reset", new ZPackage());

        // ---- map pins ----

        private static void OnPin(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            long creator = pkg.ReadLong();
            // The pin id travels as a long and is narrowed to uint, matching what MapPin expects.
            uint id = (uint)pkg.ReadLong();
            Vector3 pos = pkg.ReadVector3();
            string text = pkg.ReadString();
            MapPin.Show(creator, id, pos, text);
        }

        private static void OnUnpin(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            long creator = pkg.ReadLong();
            uint id = (uint)pkg.ReadLong();
            MapPin.Hide(creator, id);
        }

        private static void OnPinClear(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            MapPin.HideAll();
        }

        private static void OnPinSync(long sender, ZPackage pkg)
        {
            // A client sends this to the server to ask for the pin list. The server answers only
            // the sender, with every pin packed by MapPin.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TownPortal_PinList", MapPin.PackAll());
        }

        private static void OnPinList(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            // ApplyList takes the whole list the server sent back.
            MapPin.ApplyList(pkg);
        }

        private static void OnClear(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Only admins may clear. A refused peer is told why, and the count of removed objects
            // goes back to an admin.
            if (!IsAdmin(sender))
            {
                Plugin.Log.LogInfo($"Town portal: townportal_clear from peer {sender} ignored, not an admin.");
                Feedback.ToPeer(sender, "Only server admins can clear town portals.", true);
                return;
            }
            int n = PortalService.ClearWorld();
            Plugin.Log.LogInfo($"townportal_clear removed {n} objects.");
            Feedback.ToPeer(sender, $"The server cleared {n} town portal objects.", false);
        }

        private static void OnDeny(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            // The flag chooses between error and normal styling for the server's message.
            bool denied = pkg.ReadBool();
            string message = pkg.ReadString();
            Feedback.ShowLocal(message, denied);
            Plugin.Log.LogInfo("Town portal: server says: " + message);
        }

        private static void OnGo(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            Vector3 pos = pkg.ReadVector3();
            float yaw = pkg.ReadSingle();
            string totemKey = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : null; // older servers do not send it
            Arrive(pos, yaw, totemKey);
        }

        private static void Arrive(Vector3 pos, float yaw, string totemKey)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Teleports to the server's chosen point and yaw. An ArrivalGuard is added once per
            // player object and armed again on each arrival with the new target.
            player.TeleportTo(pos, Quaternion.Euler(0f, yaw, 0f), true);
            var guard = player.GetComponent<ArrivalGuard>();
            if (guard == null) guard = player.gameObject.AddComponent<ArrivalGuard>();
            guard.Arm(pos, yaw, totemKey);
        }

        // ---- identity ----

        /// <summary>
        /// The claimed player id is ignored whenever the routed sender can be resolved: a forged packet
        /// must not open doors on another player's account. Host-local routing has no proper peer entry,
        /// so the host's own profile id is the only honest source there.
        /// </summary>
        internal static long PlayerIdOf(long sender, long claimed)
        {
            // Without a network object there is nothing to check against, so the claim stands.
            if (ZNet.instance == null) return claimed;
            // On a listening host, its own session id has no peer entry. The id comes from the
            // local player, then from the profile, and only then from the claim.
            if (sender == ZDOMan.GetSessionID() && !ZNet.instance.IsDedicated())
                return Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() != 0
                    ? Player.m_localPlayer.GetPlayerID()
                    : (Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID() : claimed);

            // Otherwise the id stored on the sender's character object wins. For example, a peer
            // whose character holds 42 but claims 99 gets 42. The claim is used only when that id
            // is 0 or cannot be found.
            var peer = ZNet.instance.GetPeer(sender);
            var character = peer != null && !peer.m_characterID.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            long own = character != null ? character.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            return own != 0 ? own : claimed;
        }

        private static string PlayerNameOf(long sender, string claimed)
        {
            // The peer entry's name wins over the packet's name. The host's own session skips the
            // lookup, and an empty claim becomes "Someone".
            if (ZNet.instance != null && sender != ZDOMan.GetSessionID())
            {
                var peer = ZNet.instance.GetPeer(sender);
                if (peer != null && !string.IsNullOrEmpty(peer.m_playerName)) return peer.m_playerName;
            }
            return string.IsNullOrEmpty(claimed) ? "Someone" : claimed;
        }

        /// <summary>The live routed id of the player with this save id, or 0 when they are not on this server.</summary>
        internal static long PeerOfPlayer(long playerId)
        {
            // 0 stands for "not on this server", including for a player id of 0.
            if (playerId == 0 || ZNet.instance == null) return 0L;
            // On a listening host, the local player is matched first and mapped to the host's
            // session id.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId)
                return ZDOMan.GetSessionID();
            if (ZDOMan.instance == null) return 0L;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                // Peers that are not ready or have no character yet are skipped, because their
                // player id cannot be read.
                if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) continue;
                var character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character != null && character.GetLong(ZDOVars.s_playerID, 0L) == playerId) return peer.m_uid;
            }
            return 0L;
        }

        internal static bool IsAdmin(long sender)
        {
            if (ZNet.instance == null) return false;
            // The host's own routed calls always count as admin.
            if (sender == ZDOMan.GetSessionID()) return true; // the host over its own local routing
            var peer = ZNet.instance.GetPeer(sender);
            // A missing peer or socket counts as not admin. Otherwise the admin list is checked
            // against the socket's host name.
            if (peer == null || peer.m_socket == null) return false;
            return ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        /// <summary>
        /// Rounds each axis to a whole number for logs. For example, (12.6, 3.2, 40.4) prints as
        /// "(13, 3, 40)".
        /// </summary>
        internal static string Fmt(Vector3 v) => $"({v.x:0}, {v.y:0}, {v.z:0})";
    }
}
