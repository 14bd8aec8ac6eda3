using HarmonyLib;
using UnityEngine;

namespace TownPortal.Runic
{
    /// <summary>
    ///     The respawn patches of the Runic Spawn Point.
    /// </summary>
    [HarmonyPatch]
    internal static class RunicPatches
    {
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        [HarmonyPostfix]
        private static void GameStart()
        {
            // These resets run for each new game session, so records, retries and loaded totems
            // from an earlier world do not carry over.
            if (!RunicMod.Active) return;
            SpawnRecord.ResetSession();
            RespawnController.Reset();
            SpawnTotem.Loaded.Clear();
            ServerLookup.Register();
        }

        [HarmonyPatch(typeof(Game), nameof(Game.RequestRespawn))]
        [HarmonyPostfix]
        private static void RequestRespawn()
        {
            if (!RunicMod.Active) return;
            // A new death cancels the retry from the previous one.
            RespawnController.Reset();
        }

        [HarmonyPatch(typeof(Game), nameof(Game.FindSpawnPoint))]
        [HarmonyPrefix]
        [HarmonyPriority(600)]
        private static bool FindSpawnPoint(Game __instance, ref Vector3 point, ref bool usedLogoutPoint, float dt,
            ref bool __result, bool ___m_respawnAfterDeath, ref float ___m_respawnWait, float ___m_respawnLoadDuration)
        {
            if (!RunicMod.Active) return true;
            PlayerProfile prof = __instance.GetPlayerProfile();
            if (prof == null || ZNet.instance == null || ZNetScene.instance == null) return true;

            // Logging in at a saved logout point takes precedence; only a death respawn or a
            // missing logout point goes to the totem.
            bool wantsLogout = !___m_respawnAfterDeath && prof.HaveLogoutPoint();

            // The logout choice is recorded only at the start of a respawn, not on every frame
            // while it waits.
            if (RespawnController.State == RespawnController.Phase.Idle)
                RespawnController.LastWasLogoutPath = wantsLogout;

            // The logout point wins when not respawning after a death.
            if (wantsLogout) return true;

            // Once in Fallback, the game's own bed or world-spawn search takes over.
            if (RespawnController.State == RespawnController.Phase.Fallback || !SpawnRecord.Has)
                return true;

            bool done = RespawnController.Tick(__instance, dt, ___m_respawnLoadDuration,
                out Vector3 found, out bool resetLoadTimer);
            if (resetLoadTimer)
            {
                // Restarting the game's load wait lets the area around the totem finish loading
                // before it is placed.
                ___m_respawnWait = 0f;
                return true;
            }

            usedLogoutPoint = false;
            point = found;
            __result = done;
            // Never fall through to the original method once we have been asked.
            return false;
        }

        [HarmonyPatch(typeof(Game), nameof(Game.SpawnPlayer))]
        [HarmonyPostfix]
        private static void SpawnPlayer(Player __result, bool ___m_respawnAfterDeath)
        {
            // Runs before the Active check, because the warning is only needed while the embedded
            // copy is off.
            RunicMod.OnLocalSpawn(__result);
            if (!RunicMod.Active) return;
            RespawnController.AfterSpawn(__result, ___m_respawnAfterDeath);
        }

        // Reads the spawn record whenever the local profile's player data is loaded.
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.LoadPlayerData))]
        [HarmonyPostfix]
        private static void LoadPlayerData(PlayerProfile __instance, Player player)
        {
            if (!RunicMod.Active) return;
            // Only the profile that belongs to the running game is read, so other loaded profiles
            // never replace the record.
            if (Game.instance == null || Game.instance.GetPlayerProfile() != __instance) return;
            SpawnRecord.ReadFromPlayer(player);
        }

        // Your bed takes over from the totem the moment you pick it as your spawn point.
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SetCustomSpawnPoint))]
        [HarmonyPostfix]
        private static void SetCustomSpawnPoint(PlayerProfile __instance)
        {
            if (!RunicMod.Active) return;
            if (Game.instance == null || Game.instance.GetPlayerProfile() != __instance) return;
            // Picking a bed always clears the totem record, even one placed on a boat.
            SpawnRecord.Clear("a bed was picked as spawn point");
        }
    }
}
