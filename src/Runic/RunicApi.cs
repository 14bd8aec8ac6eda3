using System.Collections;
using UnityEngine;

namespace TownPortal.Runic
{
    /// <summary>
    ///     Spawn point queries used by the rest of the mod.
    /// </summary>
    internal static class RunicApi
    {
        /// <summary>True when this character has a Boat Spawn totem placed somewhere.</summary>
        public static bool HasSpawnPoint
        {
            get { return RunicMod.Active && SpawnRecord.Has; }
        }

        /// <summary>
        ///     Calls the callback with the totem position, wherever it currently is.
        ///     found is false when this character has no Boat Spawn recorded, no server path could
        ///     be asked, or nobody had an answer for too long (see RunicMod.LookupTimeout).
        /// </summary>
        public static void RequestSpawnPointInfo(System.Action<bool, Vector3, string, ZDOID, bool> callback)
        {
            if (callback == null) return;
            // Answers right away with found=false instead of waiting for the timeout when the
            // lookup cannot even be sent.
            if (!HasSpawnPoint || Game.instance == null || ZRoutedRpc.instance == null || Plugin.Instance == null)
            {
                callback(false, Vector3.zero, null, ZDOID.None, false);
                return;
            }

            string askedKey = SpawnRecord.CurrentKey;
            // Set by whichever path finishes first, the server answer or the timeout, so the
            // callback runs exactly once.
            bool done = false;
            int req = ServerLookup.Request(Game.instance.GetPlayerProfile().GetPlayerID(), askedKey, r =>
            {
                if (done) return;
                done = true;
                // The record is changed only if it still refers to the same totem; a newer
                // placement made meanwhile is left alone.
                if (SpawnRecord.CurrentKey == askedKey)
                {
                    // A server reply of not-found clears the spawn point for this character.
                    if (!r.Found) SpawnRecord.Clear("spawn point no longer exists");
                    else SpawnRecord.UpdatePosition(r.Position);
                }
                callback(r.Found, r.Position, askedKey, r.Id, r.OnVehicle);
            });
            // Timeout cancels the pending request first, so a late server answer can no longer
            // reach this callback.
            Plugin.Instance.StartCoroutine(Timeout(req, delegate
            {
                if (done) return;
                done = true;
                Plugin.Log.LogWarning("The server did not answer where your Runic Spawn Point is. Is Town Portal 1.0.42 installed on the server?");
                callback(false, Vector3.zero, askedKey, ZDOID.None, false);
            }));
        }

        /// <summary>
        ///     Server only. Given who placed a totem and which totem it was, works out where that
        ///     totem currently is, also when it sits on a boat.
        /// </summary>
        public static bool TryResolveOnServer(long ownerId, string key, ZDOID hint, out Vector3 spawnPoint, out ZDOID totemId)
        {
            spawnPoint = Vector3.zero;
            totemId = ZDOID.None;
            // Resolves only on the server; clients do not search the full object table.
            if (!RunicMod.Active || ZNet.instance == null || !ZNet.instance.IsServer() || string.IsNullOrEmpty(key))
                return false;
            var r = ServerLookup.Find(ownerId, key, hint);
            if (!r.Found) return false;
            spawnPoint = r.Position;
            totemId = r.Id;
            return true;
        }

        /// <summary>
        ///     The totem for that exact key, only while it is loaded near you.
        /// </summary>
        public static bool TryGetLoadedTotem(string key, out Transform totem, out bool attached)
        {
            totem = null;
            attached = false;
            if (!RunicMod.Active || string.IsNullOrEmpty(key)) return false;
            if (!SpawnTotem.Loaded.TryGetValue(key, out SpawnTotem spawner) || spawner == null ||
                !spawner.IsValid || spawner.GetKey() != key) return false;
            totem = spawner.transform;
            // Attached means the totem has a parent transform, for example a boat.
            attached = totem.parent != null;
            return true;
        }

        /// <summary>A safe point on that exact totem, only while it is loaded near you.</summary>
        public static bool TryGetDeckPoint(string key, out Vector3 point)
        {
            point = Vector3.zero;
            if (!RunicMod.Active || string.IsNullOrEmpty(key)) return false;
            if (!SpawnTotem.Loaded.TryGetValue(key, out SpawnTotem spawner) || spawner == null ||
                !spawner.IsValid || spawner.GetKey() != key) return false;
            // While loaded, gives RespawnController's safe point instead of the raw totem
            // position.
            point = RespawnController.SafePoint(spawner);
            return true;
        }

        private static IEnumerator Timeout(int req, System.Action onTimeout)
        {
            // The value is read when the wait starts, so changing the config affects only later
            // requests.
            yield return new WaitForSeconds(RunicMod.LookupTimeout.Value);
            ServerLookup.Cancel(req);
            onTimeout();
        }
    }
}
