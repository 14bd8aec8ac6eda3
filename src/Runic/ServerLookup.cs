/*
 * Works out on the server where a player's totem object currently is, and sends that answer back
 * to the asking client through two routed RPCs. A client calls Request, which stores its callback
 * in Pending under a fresh number and sends that number with the player ID and key to the server.
 * RPC_Find runs Find and replies every time, and RPC_Found looks the number up and runs the
 * callback at most once. Cancel drops a pending entry so a late reply is ignored. Find matches a
 * totem by prefab, key and owner, and Describe converts a totem on a boat into world space using
 * the boat's object, located through VesselCache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TownPortal.Runic
{
    /// <summary>
    ///     Asks the server where the player's totem is, also while the area around it is not loaded.
    /// </summary>
    internal static class ServerLookup
    {
        private const string RpcFind = "TelriLio_BoatSpawn_Find";
        private const string RpcFound = "TelriLio_BoatSpawn_Found";

        /// <summary>
        /// Register runs on every Request, and this reference makes repeat calls do nothing until
        /// ZRoutedRpc.instance is replaced by a new one.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || _registeredOn == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcFind, RPC_Find);
            ZRoutedRpc.instance.Register<ZPackage>(RpcFound, RPC_Found);
            _registeredOn = ZRoutedRpc.instance;
            // A new ZRoutedRpc means a new ZNet session. Requests that were alive in the old one
            // must not sit around forever waiting for an answer that can no longer arrive.
            Pending.Clear();
            VesselCache.Clear();
            RunicMod.Debug("Routed RPCs registered");
        }

        internal struct Result
        {
            public bool Found;
            public ZDOID Id;
            public Vector3 Position;
            public bool OnVehicle;
        }

        /// <summary>
        /// Field keys read from ZDOs below: the MB fields hold the parent's persistent ID and the
        /// totem's position and rotation relative to that parent.
        /// </summary>
        private static readonly int PersistentIdHash = StringExtensionMethods.GetStableHashCode("PersistentID");
        private static readonly int MBParentIdHash = StringExtensionMethods.GetStableHashCode("MBParentId");
        private static readonly int MBPositionHash = StringExtensionMethods.GetStableHashCode("MBPosition");
        private static readonly int MBRotationHash = StringExtensionMethods.GetStableHashCode("MBRotation");

        private static readonly Dictionary<int, Action<Result>> Pending = new Dictionary<int, Action<Result>>();
        /// <summary>
        /// Request numbers are never reset, not even when Register clears Pending, so a number is
        /// not handed out twice while the counter keeps growing.
        /// </summary>
        private static int _nextRequest = 1;

        // Remembers which object each parent (boat) was, so a scan of the whole world only has
        // to happen when the entry is missing or stale.
        private static readonly Dictionary<int, ZDOID> VesselCache = new Dictionary<int, ZDOID>();

        internal static int Request(long playerId, string key, Action<Result> callback)
        {
            // Calling Register here makes sure the reply handler exists on the current ZRoutedRpc
            // before the request goes out.
            Register();
            int req = _nextRequest++;
            Pending[req] = callback;
            ZPackage pkg = new ZPackage();
            pkg.Write(req);
            pkg.Write(playerId);
            // A null key is sent as an empty string, for which Find returns a not-found result
            // that RPC_Find still sends back.
            pkg.Write(key ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), RpcFind, pkg);
            RunicMod.Debug("Asked server for totem " + key + " (req " + req + ")");
            return req;
        }

        private static long ServerPeerId()
        {
            // On a host, or with no ZNet, the request is addressed to this session's own ID.
            if (ZNet.instance == null || ZNet.instance.IsServer())
                return ZDOMan.GetSessionID(); // addressing yourself just loops back
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // Gives 0 when there is no server peer.
            return server != null ? server.m_uid : 0L;
        }

        internal static void Cancel(int req)
        {
            Pending.Remove(req);
        }

        // --- Server side ---

        private static void RPC_Find(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            int req = pkg.ReadInt();
            long playerId = pkg.ReadLong();
            string key = pkg.ReadString();

            Result r = Find(playerId, key);
            ZPackage reply = new ZPackage();
            reply.Write(req);
            reply.Write(r.Found);
            reply.Write(r.Id);
            reply.Write(r.Position);
            reply.Write(r.OnVehicle);
            // Always answer, even when nothing was found, so the client stops waiting straight away.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcFound, reply);
        }

        internal static Result Find(long playerId, string key)
        {
            return Find(playerId, key, ZDOID.None);
        }

        /// <summary>
        /// Tries the hinted ID first, then scans all objects for the owner's totem with that key.
        /// </summary>
        internal static Result Find(long playerId, string key, ZDOID hint)
        {
            var none = new Result();
            if (string.IsNullOrEmpty(key) || ZDOMan.instance == null) return none;
            var all = ZDOMan.instance.m_objectsByID;
            int prefab = TotemPrefab.PrefabHash;
            ZDO hit = null;

            // The hint is used only if that ZDO still passes the same prefab, key and owner test.
            // Otherwise a full scan runs and stops at the first match.
            if (hint != ZDOID.None && all.TryGetValue(hint, out ZDO fast) && IsTotem(fast, prefab, playerId, key))
                hit = fast;
            if (hit == null)
                foreach (var z in all.Values)
                    if (IsTotem(z, prefab, playerId, key)) { hit = z; break; }
            if (hit == null) return none;
            return Describe(all, hit);
        }

        internal static Result Describe(Dictionary<ZDOID, ZDO> all, ZDO hit)
        {
            var result = new Result();
            if (hit == null) return result;
            result.Found = true;
            result.Id = hit.m_uid;
            var pos = hit.GetPosition();
            var rot = hit.GetRotation();
            // Zero means no parent is recorded, so the ZDO's own stored position and rotation are
            // used.
            int parent = hit.GetInt(MBParentIdHash, 0);
            if (parent != 0)
            {
                ZDO vessel = FindVessel(all, parent, hit);
                // When no vessel is found, the totem's own ZDO position is kept and OnVehicle
                // stays false.
                if (vessel != null)
                {
                    var vr = vessel.GetRotation();
                    Vector3 local = hit.GetVec3(MBPositionHash, Vector3.zero);
                    Quaternion lr = hit.GetQuaternion(MBRotationHash, Quaternion.identity);
                    // Example: a boat at (100,0,50) turned 90° about Y with the totem at local
                    // (2,1,0) gives vr*local = (0,1,-2), so pos = (100,1,48). The world rotation
                    // is the boat rotation times the local rotation.
                    pos = vessel.GetPosition() + vr * local;
                    rot = vr * lr;
                    result.OnVehicle = true;
                }
            }
            // The spawn offset is applied in the totem's rotated frame, for attached and free
            // totems alike.
            result.Position = pos + rot * SpawnTotem.LocalSpawnOffset;
            return result;
        }

        private static bool IsTotem(ZDO zdo, int prefab, long playerId, string key)
        {
            return zdo != null && zdo.GetPrefab() == prefab
                && zdo.GetString(SpawnTotem.KeyHash, "") == key
                && zdo.GetLong(ZDOVars.s_owner, 0L) == playerId;
        }

        private static ZDO FindVessel(Dictionary<ZDOID, ZDO> all, int parent, ZDO totem)
        {
            // A cached entry is used only if that ZDO still exists, is not the totem itself, and
            // still carries the same persistent ID.
            if (VesselCache.TryGetValue(parent, out ZDOID cachedId) &&
                all.TryGetValue(cachedId, out ZDO cached) &&
                cached != null && cached != totem && cached.GetInt(PersistentIdHash, 0) == parent)
                return cached;
            VesselCache.Remove(parent); // stale entry: the ZDO is gone or its hash changed
            foreach (var z in all.Values)
                if (z != null && z != totem && z.GetInt(PersistentIdHash, 0) == parent)
                {
                    VesselCache[parent] = z.m_uid;
                    return z;
                }
            return null;
        }

        // --- Client side ---

        private static void RPC_Found(long sender, ZPackage pkg)
        {
            // Fields must be read in the same order RPC_Find writes them: request number, found
            // flag, ID, position, vehicle flag.
            int req = pkg.ReadInt();
            Result r = new Result
            {
                Found = pkg.ReadBool(),
                Id = pkg.ReadZDOID(),
                Position = pkg.ReadVector3(),
                OnVehicle = pkg.ReadBool()
            };
            // The whole reply is read first, then the callback is removed before it runs, so a
            // duplicate reply for the same number is ignored.
            if (!Pending.TryGetValue(req, out Action<Result> cb)) return; // timed out and gone
            Pending.Remove(req);
            RunicMod.Debug("Server answered req " + req + ": found=" + r.Found + " pos=" + r.Position + " vehicle=" + r.OnVehicle);
            // Exceptions from the callback are logged here rather than passed on to the RPC
            // dispatch.
            try { cb(r); }
            catch (Exception e) { Plugin.Log.LogError("BoatSpawn lookup callback failed: " + e); }
        }
    }
}
