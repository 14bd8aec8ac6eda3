using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TownPortal.Runic
{
    /// <summary>
    /// Registers the Runic Spawn Point stone, a hammer piece, and the words its hover text and
    /// messages use.
    /// </summary>
    internal static class TotemPrefab
    {
        internal const string PrefabName = "TelriLio_BoatSpawnTotem";
        internal static readonly int PrefabHash = PrefabName.GetStableHashCode();

        internal static void Init()
        {
            // The stone is built the way Content builds its prefabs: once the game's own exist.
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        private static void Build()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            // With the old standalone mod installed, its own stone of the same name is the one in
            // the world.
            if (!RunicMod.Active) return;

            GameObject stone = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            stone.layer = LayerMask.NameToLayer("piece");
            stone.GetComponent<ZNetView>().m_persistent = true;
            // The collider is raised to rest on the ground, so looks and rays meet the stone above it.
            stone.GetComponent<BoxCollider>().center = new Vector3(0f, 0.5f, 0f);
            GameObject spawn = new GameObject("spawnpoint");
            spawn.transform.SetParent(stone.transform, false);
            spawn.transform.localPosition = SpawnTotem.LocalSpawnOffset;
            stone.AddComponent<Piece>();
            stone.AddComponent<SpawnTotem>();

            PieceConfig config = new PieceConfig();
            config.Name = "$piece_telrilio_boatspawn";
            config.Description = "Claim it, and you come back here after you die.";
            config.PieceTable = PieceTables.Hammer;
            config.Requirements = new[]
            {
                new RequirementConfig("Stone", 10, 0, true),
                new RequirementConfig("Wood", 5, 0, true)
            };
            PieceManager.Instance.AddPiece(new CustomPiece(stone, false, config));

            LocalizationManager.Instance.GetLocalization().AddTranslation("English", new Dictionary<string, string>
            {
                { "piece_telrilio_boatspawn", "Runic Spawn Point" },
                { "telrilio_boatspawn_unclaimed", "unclaimed" },
                { "telrilio_boatspawn_set", "Make this your spawn point" },
                { "telrilio_boatspawn_current", "your spawn point" },
                { "telrilio_boatspawn_release", "Release it" },
                { "telrilio_boatspawn_owner", "Claimed by" },
                { "telrilio_boatspawn_msg_taken", "Another player has claimed this Runic Spawn Point." },
                { "telrilio_boatspawn_msg_released", "You released your Runic Spawn Point." },
                { "telrilio_boatspawn_msg_already", "This is already your spawn point." },
                { "telrilio_boatspawn_msg_set", "You will respawn at this Runic Spawn Point." }
            });
        }
    }
}
