/*
 * A Harmony postfix on Game.Start that calls Net.Ensure.
 */
using HarmonyLib;

namespace TownPortal
{
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartNet
    {
        private static void Postfix()
        {
            Net.Ensure();
        }
    }
}
