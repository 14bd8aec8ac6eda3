using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using TownPortal.Runic;
using UnityEngine;

namespace TownPortal
{
    /// <summary>
    /// Every player must run this mod with a matching patch version, and server admins alone may
    /// change the synced values.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [SynchronizationMode(AdminOnlyStrictness.IfOnServer)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.townportal.mod";
        public const string ModName = "Town Portal";
        public const string ModVersion = "1.0.42";

        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Valid only after Awake has set Instance; any earlier use throws.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log => Instance.Logger;

        // --- config ---
        public static ConfigEntry<KeyboardShortcut> OpenKey { get; private set; }
        public static ConfigEntry<float> CooldownSeconds { get; private set; }
        public static ConfigEntry<float> DurationSeconds { get; private set; }
        public static ConfigEntry<float> DropChance { get; private set; }
        public static ConfigEntry<int> HaldorPrice { get; private set; }
        public static ConfigEntry<bool> HaldorRequiresElder { get; private set; }
        public static ConfigEntry<float> SearchRadius { get; private set; }
        public static ConfigEntry<float> PortalYawOffset { get; private set; }
        public static ConfigEntry<bool> LogChests { get; private set; }
        public static ConfigEntry<bool> ShowGateNames { get; private set; }
        public static ConfigEntry<bool> ShowSpawnPointPin { get; private set; }
        public static ConfigEntry<bool> RunicSpawnPointIsBase { get; private set; }
        public static ConfigEntry<float> RunicSpawnPointBaseRadius { get; private set; }

        // Every "Server" entry is handed from the server to the other machines
        // at connect; IsAdminOnly stops a client from pushing a value back.
        private static ConfigDescription Synced(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text + " Synced from the server.", range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        private void Awake()
        {
            Instance = this;

            // Bound before the retired-key check so that a saved binding from an older default is
            // read and then rewritten.
            OpenKey = Config.Bind("Client", "Open", new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt),
                "Opens a town portal while the Tome of Town Portal is in your inventory. Default is Left Alt + H. " +
                "A controller can also hold L2 and click the right stick (LT + R3). Only affects this PC.");
            // Rewriting Value saves the new default to the config file, so the check triggers only
            // once per saved binding.
            if (IsRetiredOpenKey(OpenKey.Value)) OpenKey.Value = new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt);
            CooldownSeconds = Config.Bind("Server", "CooldownSeconds", 300f,
                Synced("Seconds the tome rests after opening a portal before the same player can open another one.", new AcceptableValueRange<float>(1f, 86400f)));
            DurationSeconds = Config.Bind("Server", "DurationSeconds", 900f,
                Synced("How long a town portal and its return gate stay open, in real seconds.", new AcceptableValueRange<float>(1f, 86400f)));
            DropChance = Config.Bind("Server", "MysteriousTomeDropChance", 0.25f,
                Synced("Extra chance, from 0 to 1, that a Meadows or Black Forest loot chest also contains one Mysterious Tome. " +
                       "Does not replace any other loot. Each chest rolls once, the first time it loads with this mod.",
                    new AcceptableValueRange<float>(0f, 1f)));
            HaldorPrice = Config.Bind("Server", "HaldorPrice", 250,
                Synced("Coins Haldor charges for one Mysterious Tome.", new AcceptableValueRange<int>(0, 100000)));
            HaldorRequiresElder = Config.Bind("Server", "HaldorRequiresElder", true,
                Synced("If true, Haldor stocks the tome only after the Elder is dead."));
            SearchRadius = Config.Bind("Server", "SearchRadius", 6f,
                Synced("Meters to search for a clear spot beside the caster.", new AcceptableValueRange<float>(1f, 30f)));
            PortalYawOffset = Config.Bind("Server", "PortalYawOffset", 0f,
                Synced("Extra yaw, in degrees, if the wood portal's opening does not face the caster. Try 180 if the frame is backwards.",
                    new AcceptableValueRange<float>(-360f, 360f)));
            RunicSpawnPointIsBase = Config.Bind("Server", "RunicSpawnPointIsBase", false,
                Synced("If true, every Runic Spawn Point counts as a player base, like a workbench does, so monsters do not spawn close to it. It gives no comfort."));
            RunicSpawnPointBaseRadius = Config.Bind("Server", "RunicSpawnPointBaseRadius", 10f,
                Synced("Radius in meters of the base area around a Runic Spawn Point when RunicSpawnPointIsBase is on.",
                    new AcceptableValueRange<float>(2f, 50f)));
            ShowGateNames = Config.Bind("Client", "ShowGateNames", true,
                "Show the owner's name floating above each return gate when you are close to it. Only changes what you see.");
            ShowSpawnPointPin = Config.Bind("Client", "ShowSpawnPointPin", true,
                "Show your claimed Runic Spawn Point on the map, labeled \"Your spawn point\". Only you see it, and it is not saved with your map.");
            LogChests = Config.Bind("Debug", "LogChestPrefabs", false,
                "Log each loot container the tome roll looks at, once per prefab name. Only affects this PC's log.");

            // A local edit to the timers takes effect without a restart; the synced path below
            // does the same for server values.
            CooldownSeconds.SettingChanged += (sender, e) => Content.ApplyTimers();
            DurationSeconds.SettingChanged += (sender, e) => Content.ApplyTimers();
            OpenKey.SettingChanged += (sender, e) => Content.ApplyTomeText();
            RunicSpawnPointIsBase.SettingChanged += (sender, e) => TownPortal.Runic.SpawnTotem.RefreshAllBaseAreas();
            RunicSpawnPointBaseRadius.SettingChanged += (sender, e) => TownPortal.Runic.SpawnTotem.RefreshAllBaseAreas();

            SynchronizationManager.OnConfigurationSynchronized += (sender, args) =>
            {
                // A null list is taken to mean that every plugin may have changed, so the settings
                // are applied then as well.
                if (args.UpdatedPluginGUIDs == null || args.UpdatedPluginGUIDs.Contains(ModGuid))
                {
                    Content.ApplyTimers();
                    TownPortal.Runic.SpawnTotem.RefreshAllBaseAreas();
                    Log.LogInfo(args.InitialSynchronization
                        ? "Using the server's Town Portal settings."
                        : "The server changed Town Portal settings.");
                }
            };

            // Runic.* must start before any prefab is built.
            RunicMod.Init(Config);
            // Patches go in after the config entries exist, because the patches read them.
            new Harmony(ModGuid).PatchAll();
            // Prefabs are built only once the game's own prefabs are loaded, since the portal
            // copies the wood portal.
            PrefabManager.OnVanillaPrefabsAvailable += Content.Build;
        }

        // An older default was T with a single Alt or Shift modifier; such a
        // binding is moved to the current default.
        private static bool IsRetiredOpenKey(KeyboardShortcut key)
        {
            // Only T with exactly one modifier counts as retired; a bare T or any other key is
            // left untouched.
            if (key.MainKey != KeyCode.T) return false;
            int count = 0;
            foreach (KeyCode modifier in key.Modifiers)
            {
                count++;
                if (modifier != KeyCode.LeftAlt && modifier != KeyCode.RightAlt &&
                    modifier != KeyCode.LeftShift && modifier != KeyCode.RightShift) return false;
            }
            // With no modifiers the loop never runs and count stays 0, so a plain T is kept.
            return count == 1;
        }
        private float _expireTick;

        private void Update()
        {
            Hotkey.Poll();

            // Once a second, on the server only: spend expired portals, sweep
            // leftovers and make sure the gates exist.
            _expireTick += Time.unscaledDeltaTime;
            // Resetting to zero rather than subtracting drops the leftover time, so each tick
            // comes a little over a second after the last one.
            if (_expireTick >= 1f)
            {
                _expireTick = 0f;
                // Clients skip this work, so portal lifetimes and gates are decided only by the
                // server.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    PortalService.ExpireLoaded(); PortalService.SweepLeftovers(); PortalService.EnsureGates();

                    // The follow motion runs on every second of these ticks.
                    _followTick = !_followTick;
                    // Because the flag flips every tick, totems are followed about every two
                    // seconds.
                    if (_followTick) PortalService.FollowTotems();
                }
            }

            MapPin.Tick();
            SpawnPin.Tick();
        }
        private bool _followTick;
    }

    // While the controller holds both the left trigger and crouch, the
    // character does not crouch.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class PortalChord
    {
        private static void Prefix(ref bool crouch)
        {
            // Holding the left trigger with crouch is the portal chord, so this keeps the player
            // from crouching while it is pressed.
            if (crouch && ZInput.instance != null && ZInput.GetButton("JoyLTrigger") && ZInput.GetButton("JoyCrouch")) crouch = false;
        }
    }
}
