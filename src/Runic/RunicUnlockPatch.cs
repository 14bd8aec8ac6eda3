using HarmonyLib;
using UnityEngine;

namespace TownPortal.Runic
{
    /// <summary>
    ///     The totem piece only counts as known while the player knows the Tome of Town Portal.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    internal static class RunicUnlockPatch
    {
        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Blocks only the IsKnown check for this piece; other requirement modes and
            // already-failed results are left alone.
            if (!__result || mode != Player.RequirementMode.IsKnown) return;
            if (!RunicMod.IsOurPiece(piece) || !RunicMod.Active) return;
            if (!RunicMod.TomeKnown(__instance)) __result = false;
        }
    }

    /// <summary>
    ///     When the local profile is loaded, forgets a totem recipe learned earlier if the
    ///     character does not know the Tome of Town Portal.
    /// </summary>
    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.LoadPlayerData))]
    internal static class RunicForgetPatch
    {
        private static void Postfix(PlayerProfile __instance, Player player)
        {
            if (player == null || !RunicMod.Active) return;
            // Only the local profile is checked, so loading other profiles does not affect the
            // current character.
            if (Game.instance == null || Game.instance.GetPlayerProfile() != __instance) return;
            if (!player.m_knownRecipes.Contains("$piece_telrilio_boatspawn")) return;
            if (RunicMod.TomeKnown(player)) return;

            // Removes only the recipe that was learned; it comes back through normal discovery
            // once the tome is known.
            player.m_knownRecipes.Remove("$piece_telrilio_boatspawn");
            Plugin.Log.LogInfo("Runic Spawn Point is locked again for this character until the Tome of Town Portal is held.");
        }
    }
}
