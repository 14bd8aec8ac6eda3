using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TownPortal.Runic
{
    /// <summary>Small helpers for TownPortal itself.</summary>
    internal static class RunicMod
    {
        /// <summary>
        ///     GUID of the old standalone mod whose code is embedded in TownPortal. Only one of the two
        ///     copies may run, so the embedded one turns itself off when this GUID is loaded.
        /// </summary>
        internal const string OldGuid = "telrilio.boatspawn";

        /// <summary>
        /// Config section name shared by every setting below, so all of them appear together in one
        /// block of the config file.
        /// </summary>
        internal const string Section = "Runic Spawn Point";

        internal static ConfigEntry<float> LookupTimeout;
        internal static ConfigEntry<float> LoadTimeout;
        internal static ConfigEntry<float> ResnapSeconds;
        internal static ConfigEntry<bool> VerboseLog;

        /// <summary>
        /// Binds the settings before the totem prefab is set up, so Debug() and the timeouts have
        /// values once the prefab code runs.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            // BepInEx clamps this to 3 through 60 seconds; RunicApi's Timeout waits this long
            // before answering found=false.
            LookupTimeout = config.Bind(Section, "ServerLookupTimeout", 10f,
                new ConfigDescription(
                    "Seconds to wait for the server to say where your spawn point is before falling back to your bed or the world spawn. Only affects this PC.",
                    new AcceptableValueRange<float>(3f, 60f)));
            LoadTimeout = config.Bind(Section, "AreaLoadTimeout", 45f,
                new ConfigDescription(
                    "Seconds to wait for the area (and the boat) around your spawn point to load before falling back. Only affects this PC.",
                    new AcceptableValueRange<float>(10f, 180f)));
            // A value of 0 is allowed and is the bottom of the accepted range.
            ResnapSeconds = config.Bind(Section, "ResnapSeconds", 5f,
                new ConfigDescription(
                    "For this many seconds after you respawn, you get put back on the deck if you end up in the water or fall through. Only affects this PC.",
                    new AcceptableValueRange<float>(0f, 20f)));
            VerboseLog = config.Bind(Section, "VerboseLog", false, "Log every respawn step. Only affects this PC's log.");

            TotemPrefab.Init();
        }

        /// <summary>
        /// Cached so the plugin table is looked up only once; 0 means Active has not been read yet.
        /// </summary>
        private static int _state; // 0 unknown, -1 off, 1 active

        /// <summary>
        ///     True when the embedded Runic Spawn Point service should run. If the old standalone mod is
        ///     also installed, Town Portal's own copy is turned off and town portals open to your bed only.
        /// </summary>
        internal static bool Active
        {
            get
            {
                // Decided on first read, so any check made before the plugins are loaded would
                // lock in the answer for the whole run.
                if (_state == 0)
                {
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(OldGuid))
                    {
                        // Set before the warning is logged, so the warning appears at most once
                        // per run.
                        _state = -1;
                        Plugin.Log.LogWarning(
                            "The old Runic Spawn Point mod (" + OldGuid +
                            ", TelriLio.BoatSpawn.dll) is still installed. Town Portal (since 1.0.38) already includes Runic Spawn Point, so Town Portal's own copy is turned off and town portals open to your bed only. Remove the old mod to fix this.");
                    }
                    else
                    {
                        _state = 1;
                    }
                }

                return _state == 1;
            }
        }

        internal static void Debug(string msg)
        {
            // VerboseLog is null until Init runs, so an early call logs nothing and does not
            // throw.
            if (VerboseLog != null && VerboseLog.Value)
            {
                Plugin.Log.LogInfo(msg);
            }
        }

        private static bool _warnedInGame;

        /// <summary>
        ///     Tells the player once, when the local character spawns, that the old mod should be removed.
        /// </summary>
        internal static void OnLocalSpawn(Player player)
        {
            // Shows the message only while the embedded copy is off, only for the local character,
            // and at most once per run.
            if (Active || _warnedInGame || player == null || player != Player.m_localPlayer) return;
            _warnedInGame = true;
            player.Message(MessageHud.MessageType.Center,
                "Remove the old Runic Spawn Point mod. Town Portal now includes it.");
        }

        /// <summary>
        ///     The Runic Spawn Point is gated behind the Tome of Town Portal: the tome must be a known
        ///     material or be held by the player.
        /// </summary>
        internal static bool TomeKnown(Player player)
        {
            if (player == null) return false;

            // Null when ObjectDB is not ready or the tome item is missing; the check then relies
            // on whether the tome is held.
            string tome = TomeSharedName();
            if (!string.IsNullOrEmpty(tome) && player.IsMaterialKnown(tome)) return true;

            return PortalService.HasTome(player);
        }

        private static string TomeSharedName()
        {
            if (ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Content.TomeName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_name
                : null;
        }

        /// <summary>
        /// Matches by piece name rather than prefab, so any piece sharing this name counts as ours.
        /// </summary>
        internal static bool IsOurPiece(Piece piece)
        {
            return piece != null && piece.m_name == "$piece_telrilio_boatspawn";
        }
    }
}
