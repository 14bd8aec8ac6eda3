/*
 * Sets up the mod and runs its per-frame work. Awake binds the client, server and debug settings,
 * hooks their change events to reapply timers, tome text and base areas, applies the Harmony
 * patches and defers content building until vanilla prefabs exist. Update polls the hotkey and the
 * map pins every frame, and on the server it also runs portal upkeep once a second, with optional
 * timing logs. A Harmony prefix stops the controller chord from also crouching. PortalLook fades a
 * gate's glow in, plays its connected effect once and removes those effects again when the gate is
 * destroyed.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TownPortal.Runic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TownPortal
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.townportal.mod";
        public const string ModName = "Town Portal";
        public const string ModVersion = "1.0.50";

        public static Plugin Instance { get; private set; }
        public static BepInEx.Logging.ManualLogSource Log => Instance.Logger;

        public static ConfigEntry<KeyboardShortcut> OpenKey { get; private set; }
        public static ConfigEntry<float> CooldownSeconds { get; private set; }
        public static ConfigEntry<float> DurationSeconds { get; private set; }
        public static ConfigEntry<float> DropChance { get; private set; }
        public static ConfigEntry<int> HaldorPrice { get; private set; }
        public static ConfigEntry<bool> HaldorRequiresElder { get; private set; }
        public static ConfigEntry<float> SearchRadius { get; private set; }
        public static ConfigEntry<float> PortalYawOffset { get; private set; }
        public static ConfigEntry<bool> LogChests { get; private set; }
        public static ConfigEntry<bool> LogTickTiming { get; private set; }
        public static ConfigEntry<bool> ShowGateNames { get; private set; }
        public static ConfigEntry<bool> ShowSpawnPointPin { get; private set; }
        public static ConfigEntry<bool> RunicSpawnPointIsBase { get; private set; }
        public static ConfigEntry<float> RunicSpawnPointBaseRadius { get; private set; }

        /// <summary>
        /// Each Server-section entry is built through here, so its description ends with the same
        /// sync note and carries the IsAdminOnly attribute that Jotunn's synchronization reads.
        /// </summary>
        private static ConfigDescription Synced(string text,
            AcceptableValueBase range = null)
        {
            return new ConfigDescription(text + " Synced from the server.",
                range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        private void Awake()
        {
            Instance = this;

            OpenKey = Config.Bind("Client", "Open",
                new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt),
                "Opens a town portal while the Tome of Town Portal is in your inventory. Default is Left Alt + H. A controller can also hold L2 and click the right stick (LT + R3). Only affects this PC.");
            // A saved shortcut of T with a single Alt or Shift modifier is reset to Left Alt + H.
            // For example, Left Shift + T is replaced, while Ctrl + T or Alt + Shift + T is kept.
            if (IsRetiredOpenKey(OpenKey.Value))
                OpenKey.Value = new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt);
            CooldownSeconds = Config.Bind("Server", "CooldownSeconds", 300f,
                Synced("Seconds the tome rests after opening a portal before the same player can open another one.",
                    new AcceptableValueRange<float>(1f, 86400f)));
            DurationSeconds = Config.Bind("Server", "DurationSeconds", 900f,
                Synced("How long a town portal and its return gate stay open, in real seconds.",
                    new AcceptableValueRange<float>(1f, 86400f)));
            DropChance = Config.Bind("Server", "MysteriousTomeDropChance", 0.25f,
                Synced("Extra chance, from 0 to 1, that a Meadows or Black Forest loot chest also contains one Mysterious Tome. Does not replace any other loot. Each chest rolls once, the first time it loads with this mod.",
                    new AcceptableValueRange<float>(0f, 1f)));
            HaldorPrice = Config.Bind("Server", "HaldorPrice", 500,
                Synced("Coins Haldor charges for one Mysterious Tome.",
                    new AcceptableValueRange<int>(0, 100000)));
            // This has to run right after HaldorPrice is bound, because it reads and may rewrite
            // that entry.
            MigrateHaldorPrice();
            HaldorRequiresElder = Config.Bind("Server", "HaldorRequiresElder", true,
                Synced("If true, Haldor stocks the tome only after the Elder is dead."));
            SearchRadius = Config.Bind("Server", "SearchRadius", 6f,
                Synced("Meters to search for a clear spot beside the caster.",
                    new AcceptableValueRange<float>(1f, 30f)));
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
            LogTickTiming = Config.Bind("Debug", "LogTickTiming", false,
                "Log how long the mod's once-a-second host work takes, at most once every 10 seconds. For troubleshooting stutter. Only affects this PC's log.");
            LogChests = Config.Bind("Debug", "LogChestPrefabs", false,
                "Log each loot container the tome roll looks at, once per prefab name. Only affects this PC's log.");

            // Any local or synced change to these values reruns the matching apply step, so the
            // new value takes effect at once.
            CooldownSeconds.SettingChanged += (_, __) => Content.ApplyTimers();
            DurationSeconds.SettingChanged += (_, __) => Content.ApplyTimers();
            OpenKey.SettingChanged += (_, __) => Content.ApplyTomeText();
            RunicSpawnPointIsBase.SettingChanged += (_, __) => SpawnTotem.RefreshAllBaseAreas();
            RunicSpawnPointBaseRadius.SettingChanged += (_, __) => SpawnTotem.RefreshAllBaseAreas();

            // A null list of updated GUIDs is treated as including this mod. Otherwise the handler
            // only reacts when this mod's GUID is in the list.
            SynchronizationManager.OnConfigurationSynchronized += (_, args) =>
            {
                if (args.UpdatedPluginGUIDs == null || args.UpdatedPluginGUIDs.Contains(ModGuid))
                {
                    Content.ApplyTimers();
                    SpawnTotem.RefreshAllBaseAreas();
                    Log.LogInfo(args.InitialSynchronization
                        ? "Using the server's Town Portal settings."
                        : "The server changed Town Portal settings.");
                }
            };

            // RunicMod gets the same config file before any patches are applied. Content.Build is
            // only subscribed here and runs later, once vanilla prefabs are available.
            RunicMod.Init(Config);
            new Harmony(ModGuid).PatchAll();
            PrefabManager.OnVanillaPrefabsAvailable += Content.Build;
        }

        /// <summary>
        /// This is a one-shot migration recorded in the config. On the first run it sets the flag
        /// and turns a price of exactly 250 into 500. Every later run returns early, so a player
        /// who sets 250 again afterwards keeps it.
        /// </summary>
        private void MigrateHaldorPrice()
        {
            var done = Config.Bind("Internal", "HaldorPriceMovedTo500", false,
                "Set by the mod. Records that an old default Haldor price of 250 was moved to 500. Leave it alone.");
            if (done.Value) return;
            done.Value = true;
            if (HaldorPrice.Value == 250) HaldorPrice.Value = 500;
        }

        /// <summary>
        /// Returns true only when the main key is T and there is exactly one modifier, which must
        /// be Alt or Shift on either side. T alone counts zero modifiers and returns false. Any
        /// other modifier returns false as soon as it is seen.
        /// </summary>
        private static bool IsRetiredOpenKey(KeyboardShortcut key)
        {
            if (key.MainKey != KeyCode.T)
                return false;
            int modifiers = 0;
            foreach (KeyCode modifier in key.Modifiers)
            {
                modifiers++;
                if (modifier != KeyCode.LeftAlt && modifier != KeyCode.RightAlt &&
                    modifier != KeyCode.LeftShift && modifier != KeyCode.RightShift)
                    return false;
            }
            return modifiers == 1;
        }

        /// <summary>
        /// _expireTick adds up unscaled seconds toward the one-second host tick. _followTick flips
        /// on each tick, so FollowTotems runs only on every second tick.
        /// </summary>
        private float _expireTick;
        private bool _followTick;
        private static double _tickWorst;   // worst host-tick time seen since the last report
        private static float _nextTimingLog;

        private void Update()
        {
            Hotkey.Poll();

            // Unscaled time keeps the one-second cadence independent of Time.timeScale. The
            // counter resets to zero instead of subtracting one, so a long frame causes one tick,
            // not a burst of catch-up ticks.
            _expireTick += Time.unscaledDeltaTime;
            if (_expireTick >= 1f)
            {
                _expireTick = 0f;
                // Portal upkeep runs only where ZNet reports a server. Clients skip straight to
                // the pin updates below.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    bool timing = LogTickTiming != null && LogTickTiming.Value;
                    long start = timing ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
                    PortalService.ExpireLoaded();
                    PortalService.SweepLeftovers();
                    PortalService.EnsureGates();
                    _followTick = !_followTick;
                    if (_followTick) PortalService.FollowTotems();
                    if (timing)
                    {
                        // Stopwatch ticks become milliseconds as ticks × 1000 / Frequency. For
                        // example, 50,000 ticks at a frequency of 10,000,000 give 5 ms.
                        double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - start)
                            * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                        _tickWorst = Math.Max(_tickWorst, ms);
                        // _nextTimingLog starts at zero, so the first timed tick logs right away.
                        // After that a report comes at most every 10 seconds, and it shows the
                        // worst time since the previous report, which is then cleared.
                        if (Time.unscaledTime >= _nextTimingLog)
                        {
                            _nextTimingLog = Time.unscaledTime + 10f;
                            Log.LogInfo($"Town portal host tick: {ms:0.00} ms (worst {_tickWorst:0.00} ms), full world scans so far: {PortalService.FullScans}, world records: {(ZDOMan.instance != null ? ZDOMan.instance.m_objectsByID.Count : 0)}.");
                            _tickWorst = 0;
                        }
                    }
                }
            }

            // These run every frame on every machine, whether or not it is the server.
            MapPin.Tick();
            SpawnPin.Tick();
        }
    }

    // Holding LT together with the crouch button cancels that crouch press,
    // so the LT + R3 chord does not also make the player crouch.
    [HarmonyPatch(typeof(Player), "SetControls")]
    static class PortalChord
    {
        static void Prefix(ref bool crouch)
        {
            // The null check skips the filter while ZInput does not exist yet. The press is
            // cleared only while both LT and the crouch button are held.
            if (crouch && ZInput.instance != null && ZInput.GetButton("JoyLTrigger")
                && ZInput.GetButton("JoyCrouch"))
                crouch = false;
        }
    }

    // Fades in the gate's blue glow and shows the target-found effect while a
    // player is within range.
    public class PortalLook : MonoBehaviour
    {
        public EffectFade TargetFound;
        public EffectList Connected;
        public MeshRenderer Model;
        public Transform Proximity;
        public float Range = 5f;
        private float _alpha;
        private bool _burst;
        private readonly Color _dim = new Color(0.05f, 0.14f, 0.32f);
        private readonly Color _blue = new Color(0.55f, 0.82f, 1f) * 1.8f;
        private GameObject[] _mist;

        /// <summary>
        /// Copies the effect and model references from a wood portal. Range stays at 5 unless the
        /// portal has a positive activation range.
        /// </summary>
        public void Capture(TeleportWorld portal)
        {
            if (portal == null) return;
            TargetFound = portal.m_target_found;
            Connected = portal.m_connected;
            Model = portal.m_model;
            Proximity = portal.m_proximityRoot;
            if (portal.m_activationRange > 0f) Range = portal.m_activationRange;
        }

        /// <summary>
        /// _burst makes sure the connected effect is created at most once for each component.
        /// </summary>
        private void Start()
        {
            // Plays the connected burst once, parented to the gate.
            if (_burst || Connected == null) return;
            _burst = true;
            // The created effects are passed this transform as their parent. The loop below
            // reparents them with world position kept, and each gets a TintedMaterials holding
            // whatever PortalTint.Apply returns.
            _mist = Connected.Create(transform.position, transform.rotation, transform, 1f);
            if (_mist == null) return;
            for (int i = 0; i < _mist.Length; i++)
            {
                // Each effect gets its own tinted material copies.
                GameObject child = _mist[i];
                if (child == null) continue;
                child.transform.SetParent(transform, true);
                child.AddComponent<TintedMaterials>().Materials = PortalTint.Apply(child);
            }
        }

        private void OnDestroy()
        {
            // Null entries are skipped. Effects carrying a ZNetView are removed through ZNetScene
            // while it exists, and all others through Object.Destroy.
            if (_mist == null) return;
            for (int i = 0; i < _mist.Length; i++)
                if (_mist[i] != null)
                {
                    // Networked effects are removed through the ZNetScene.
                    if (_mist[i].GetComponent<ZNetView>() != null && ZNetScene.instance != null)
                        ZNetScene.instance.Destroy(_mist[i]);
                    else
                        Destroy(_mist[i]);
                }
        }

        private void Update()
        {
            // _alpha rises by one per second and stops at 1, so the glow goes from dim to blue in
            // about one second. After 0.5 s the emission color is halfway between the two. Reading
            // Model.material gives this renderer its own material instance, so other models
            // sharing the material are not tinted.
            _alpha = Mathf.MoveTowards(_alpha, 1f, Time.deltaTime);
            if (Model != null) Model.material.SetColor("_EmissionColor", Color.Lerp(_dim, _blue, _alpha));
            if (TargetFound == null) return;
            // The search is centered on Proximity when it is set, and on the gate itself
            // otherwise. The target-found effect stays active only while some player is within
            // Range.
            Player p = Player.GetClosestPlayer(Proximity != null ? Proximity.position : transform.position, Range);
            TargetFound.SetActive(p != null);
        }
    }
}
