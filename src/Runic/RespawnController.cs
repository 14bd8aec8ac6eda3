/*
 * Runs a client-side respawn at the player's totem as a state machine that the caller ticks every
 * frame. Idle asks the server, through ServerLookup, about the key held in SpawnRecord. WaitServer
 * waits for that answer or a timeout. Loading keeps the reference position on the target until the
 * area and the local totem are ready, and then Tick returns a landing point from SafePoint. A
 * failure moves to Fallback, which tells the caller to let the game's own spawn run. AfterSpawn
 * then reads the final phase, resets the shared static state, and starts Resnap or LateTeleport as
 * a coroutine.
 */
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TownPortal.Runic
{
    internal static class RespawnController
    {
        /// <summary>
        /// Tick has no case for Done or Fallback, so another Tick in either phase goes through Fall
        /// and reports fallback.
        /// </summary>
        internal enum Phase { Idle, WaitServer, Loading, Done, Fallback }
        internal static Phase State = Phase.Idle;
        /// <summary>
        /// Read only by AfterSpawn, where true stops LateTeleport from starting.
        /// </summary>
        internal static bool LastWasLogoutPath;

        // Ground masks used to land the player after the totem has loaded.
        private static readonly int GroundMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

        /// <summary>
        /// Seconds spent in the current phase, since Enter sets it back to zero.
        /// </summary>
        private static float _timer;
        /// <summary>
        /// Id of the outstanding lookup, or 0 when there is none. The callback in Ask compares its
        /// own id against this field to drop stale answers.
        /// </summary>
        private static int _request;
        private static bool _answered;
        private static ServerLookup.Result _answer;
        private static Vector3 _target;
        private static bool _expectVehicle;
        /// <summary>
        /// The record path sets this to 99, so the re-ask branch in Loading (which needs fewer than
        /// 2) never runs and that path fails straight to Fall.
        /// </summary>
        private static int _retries;
        /// <summary>
        /// The _timer value when the totem was first found during Loading, or -1 until then.
        /// </summary>
        private static float _liveSeenAt = -1f;
        // The key the current respawn asks about.
        private static string _key;

        /// <summary>
        /// Cancels any pending lookup before clearing its id. _answer, _target and _expectVehicle
        /// are left as they are because each is written before it is read.
        /// </summary>
        internal static void Reset()
        {
            if (_request != 0) ServerLookup.Cancel(_request);
            State = Phase.Idle;
            _timer = 0f;
            _request = 0;
            _answered = false;
            _retries = 0;
            _liveSeenAt = -1f;
            _key = null;
        }

        // Returns true when `point` should be used (either totem spawn on
        // the first frame of Done, or the last-known record fallback);
        // fallback=true when Player.OnSpawned should take over.
        internal static bool Tick(Game game, float dt, float loadDuration,
            out Vector3 point, out bool fallback)
        {
            point = Vector3.zero;
            fallback = false;
            _timer += dt;
            var profile = game.GetPlayerProfile();

            switch (State)
            {
                case Phase.Idle:
                    // Ask the server about the key the client holds.
                    _key = SpawnRecord.CurrentKey;
                    Ask(profile.GetPlayerID());
                    return false;

                case Phase.WaitServer:
                    if (_answered)
                    {
                        // A server answer of not found is final: the record is dropped instead of
                        // retried.
                        if (!_answer.Found)
                        {
                            SpawnRecord.Clear("totem no longer exists or was claimed by someone else");
                            ShowMessage("Your Runic Spawn Point is gone");
                            return Fall(out fallback);
                        }
                        _target = _answer.Position;
                        _expectVehicle = _answer.OnVehicle;
                        // Keep the record's breadcrumb in step while away.
                        SpawnRecord.UpdatePosition(_target);
                        Enter(Phase.Loading);
                        return false;
                    }
                    // The timeout counts from Ask, because Ask goes through Enter and resets
                    // _timer.
                    if (_timer > RunicMod.LookupTimeout.Value)
                    {
                        Plugin.Log.LogWarning(
                            "Server did not answer the spawn point lookup " +
                            "(does the server have Runic Spawn Point installed?)");
                        // Record fallback: the player's last-known spot, with
                        // a bounded retry budget (one attempt).
                        if (SpawnRecord.HasLastKnownPosition && _retries == 0)
                        {
                            _target = SpawnRecord.LastKnownPosition;
                            _expectVehicle = false;
                            // Uses up the retry budget so this branch and the re-ask in Loading
                            // cannot repeat.
                            _retries = 99;
                            Enter(Phase.Loading);
                            return false;
                        }
                        return Fall(out fallback);
                    }
                    return false;

                case Phase.Loading:
                    // When the client already has the totem, its own spawn point replaces the
                    // position from the server.
                    var live = FindLive(profile.GetPlayerID());
                    if (live != null) _target = live.RawSpawnPoint;

                    // Keep the game's reference position on the totem while it
                    // waits, so the target's surroundings are what arrives.
                    ZNet.instance.SetReferencePosition(_target);

                    if (_timer > RunicMod.LoadTimeout.Value)
                    {
                        Plugin.Log.LogWarning("Timed out loading the area around the spawn point");
                        return Fall(out fallback);
                    }
                    // Loading lasts at least loadDuration seconds and also waits for the game to
                    // report the target area ready.
                    if (_timer < loadDuration || !ZNetScene.instance.IsAreaReady(_target))
                        return false;

                    if (live == null)
                    {
                        // The request answered but the totem never streamed in.
                        if (_timer - loadDuration > 6f)
                        {
                            if (_retries < 2)
                            {
                                _retries++;
                                Ask(profile.GetPlayerID());
                                return false;
                            }
                            return Fall(out fallback);
                        }
                        return false;
                    }

                    // Example: the totem first appears at timer 4, so the player lands at 5.5 or
                    // later. If a vehicle was expected, the wait lasts until the totem has a
                    // parent or until timer 12.
                    if (_liveSeenAt < 0f) _liveSeenAt = _timer;
                    var onVehicle = live.transform.parent != null;
                    if (_expectVehicle && !onVehicle && _timer - _liveSeenAt < 8f)
                        return false;
                    if (_timer - _liveSeenAt < 1.5f) return false; // let physics settle

                    point = SafePoint(live);
                    SpawnRecord.UpdatePosition(live.RawSpawnPoint);
                    // Set directly instead of through Enter, so _timer keeps the total shown in
                    // the log.
                    State = Phase.Done;
                    Plugin.Log.LogInfo(
                        $"Respawning at Runic Spawn Point {point} after {_timer:0.0}s");
                    return true;
            }
            return Fall(out fallback);
        }

        /// <summary>
        /// Always returns false and sets fallback to true. It logs only when first moving into
        /// Fallback.
        /// </summary>
        private static bool Fall(out bool fallback)
        {
            fallback = true;
            if (State != Phase.Fallback) RunicMod.Debug("Totem respawn falling back to vanilla");
            if (_request != 0) ServerLookup.Cancel(_request);
            _request = 0;
            State = Phase.Fallback;
            return false;
        }

        /// <summary>
        /// Every phase change resets the phase clock and clears the first-seen mark.
        /// </summary>
        private static void Enter(Phase p)
        {
            State = p;
            _timer = 0f;
            _liveSeenAt = -1f;
        }

        private static void Ask(long playerId)
        {
            // Enter comes first so that the lookup timeout counts from this request.
            Enter(Phase.WaitServer);
            _answered = false;
            if (_request != 0) ServerLookup.Cancel(_request);
            // An answer is only good for the request that started it.
            var mine = 0;
            mine = _request = ServerLookup.Request(playerId, _key, r =>
            {
                if (_request != mine) return;
                _request = 0;
                _answer = r;
                _answered = true;
            });
        }

        // Client's copy of our own totem, if it is already here.
        internal static SpawnTotem FindLive(long playerId)
        {
            var key = SpawnRecord.CurrentKey;
            if (string.IsNullOrEmpty(key)) return null;
            // Returns null unless the totem is loaded under the current key, is valid, and is
            // owned by this player.
            if (!SpawnTotem.Loaded.TryGetValue(key, out var t) || t == null || !t.IsValid)
                return null;
            if (t.GetOwner() != playerId) return null;
            return t;
        }

        // Landing spot from the totem's surroundings: a small raycast around
        // the spawn marker so the player is not dropped onto the totem itself.
        internal static Vector3 SafePoint(SpawnTotem t)
        {
            var xf = t.transform;
            // Offsets in the totem's local space, tried in order. The first one is the spawn
            // marker itself.
            var candidates = new[]
            {
                SpawnTotem.LocalSpawnOffset,
                new Vector3(0f, 0.05f, -0.85f),
                new Vector3(0.95f, 0.05f, 0f),
                new Vector3(-0.95f, 0.05f, 0f),
                new Vector3(0f, 0.05f, 1.5f),
                new Vector3(0f, 0.05f, -1.5f),
            };
            // A water level of 30 is used when no ZoneSystem exists.
            var water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            foreach (var c in candidates)
            {
                var world = xf.TransformPoint(c);
                // The ray starts 1.8 m above the candidate and travels 4 m, so it finds ground
                // from 1.8 m above down to 2.2 m below.
                if (!Physics.Raycast(world + Vector3.up * 1.8f, Vector3.down,
                        out var hit, 4f, GroundMask, QueryTriggerInteraction.Ignore))
                    continue;
                // Skips hits on the totem's own colliders.
                if (hit.collider != null && hit.collider.transform.IsChildOf(xf))
                    continue;
                // Rejects surfaces steeper than about 53 degrees, where the normal's y is below
                // 0.6.
                if (hit.normal.y < 0.6f) continue;
                // Points below the water line are rejected only when the totem has no parent.
                if (hit.point.y < water - 0.2f && xf.parent == null) continue;
                return hit.point + Vector3.up * 0.15f;
            }
            // Nothing solid under any candidate: lift just above the marker,
            // and never below the water line.
            var fallback = xf.TransformPoint(new Vector3(0f, 0.3f, 0.85f));
            // Example: with water at 30, the fallback point is raised to at least 30.5.
            if (fallback.y < water + 0.5f) fallback.y = water + 0.5f;
            return fallback;
        }

        internal static void ShowMessage(string msg)
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg);
        }

        internal static void AfterSpawn(Player player, bool wasAfterDeath)
        {
            // The phase is copied before Reset sets State back to Idle.
            var phase = State;   // keep Done/Fallback for the snap step
            Reset();
            if (player == null || Plugin.Instance == null) return;
            if (phase == Phase.Done)
            {
                Plugin.Instance.StartCoroutine(Resnap(player));
                return;
            }
            // The totem respawn never ran but a record exists: try once to
            // move the player there after spawning.
            if (phase == Phase.Idle && !LastWasLogoutPath && SpawnRecord.Has)
                Plugin.Instance.StartCoroutine(LateTeleport(player));
        }

        private static IEnumerator Resnap(Player player)
        {
            // Checks every 0.25 s until ResnapSeconds have passed or three snaps have been made.
            // It stops early if the player is gone, is no longer the local player, or is dead.
            var end = Time.time + RunicMod.ResnapSeconds.Value;
            var snaps = 0;
            var me = player.GetPlayerID();
            while (Time.time < end && snaps < 3)
            {
                yield return new WaitForSeconds(0.25f);
                if (player == null || player != Player.m_localPlayer || player.IsDead())
                    yield break;
                if (player.IsTeleporting()) continue;
                var t = FindLive(me);
                if (t == null) continue; // nothing to correct against
                var target = t.RawSpawnPoint;
                var pos = player.transform.position;
                var horiz = new Vector2(pos.x - target.x, pos.z - target.z);
                // Example: with the totem base at y 50, a player at y 48 within 15 m horizontally
                // counts as having fallen below.
                var fellBelow = pos.y < t.transform.position.y - 1.5f && horiz.magnitude < 15f;
                if (player.InWater() || fellBelow)
                {
                    var safe = SafePoint(t);
                    player.transform.position = safe;
                    var rb = player.GetComponent<Rigidbody>();
                    // Clears the velocity so the player does not keep the fall speed at the new
                    // spot.
                    if (rb != null) rb.linearVelocity = Vector3.zero;
                    snaps++;
                    RunicMod.Debug($"Resnapped onto the deck ({snaps})");
                }
            }
        }

        // Record-fallback late teleport: the player already spawned at their
        // bed, so ask the server for the totem, pull them there, land them and
        // resnap.
        private static IEnumerator LateTeleport(Player player)
        {
            ServerLookup.Result answer = default;
            var answered = false;
            var me = player.GetPlayerID();
            // This request is not stored in _request, so Reset and Cancel do not affect it.
            ServerLookup.Request(me, SpawnRecord.CurrentKey, r =>
            {
                answer = r;
                answered = true;
            });
            var t0 = Time.time;
            while (!answered && Time.time - t0 < RunicMod.LookupTimeout.Value)
                yield return null;
            if (!answered || player == null) yield break;
            if (!answer.Found)
            {
                SpawnRecord.Clear("totem no longer exists");
                ShowMessage("Your Runic Spawn Point is gone");
                yield break;
            }
            var target = answer.Position;

            // Move toward it unless the bed landing is already close enough.
            if (Vector3.Distance(player.transform.position, target) > 12f)
            {
                t0 = Time.time;
                // TeleportTo is retried every 0.5 s and given up after 15 s. After that the
                // coroutine waits until the teleport has finished.
                while (player != null && !player.TeleportTo(
                           target + Vector3.up, player.transform.rotation, true))
                {
                    if (Time.time - t0 > 15f) yield break;
                    yield return new WaitForSeconds(0.5f);
                }
                yield return new WaitForSeconds(0.5f);
                while (player != null && player.IsTeleporting()) yield return null;
            }
            if (player == null) yield break;

            // Let the totem stream in.
            t0 = Time.time;
            SpawnTotem live = null;
            // Polls for up to 20 s. When the answer says the totem is on a vehicle, it also waits
            // for the totem to have a parent.
            while (Time.time - t0 < 20f)
            {
                live = FindLive(me);
                if (live != null && (!answer.OnVehicle || live.transform.parent != null))
                    break;
                yield return new WaitForSeconds(0.25f);
            }
            // After a timeout it continues with whatever FindLive returned last, and stops only if
            // that is null.
            if (player == null || live == null) yield break;
            yield return new WaitForSeconds(1f); // let it settle
            if (player == null || live == null) yield break;
            player.transform.position = SafePoint(live);
            var rb = player.GetComponent<Rigidbody>();
            if (rb != null) rb.linearVelocity = Vector3.zero;
            SpawnRecord.UpdatePosition(live.RawSpawnPoint);
            // Starts the same follow-up correction used after a respawn that finished in Done.
            Plugin.Instance.StartCoroutine(Resnap(player));
        }
    }
}
