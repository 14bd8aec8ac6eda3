// Stand-in for Jötunn's plug-in (Jotunn.Main), its attributes (Jotunn.Utils), the config-manager tag and
// config synchronization (Jotunn.Managers.SynchronizationManager).
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
        private static readonly List<Action> Waiting = new List<Action>();
        private static bool _vanillaSeen;

        private static bool GameReady => ZNetScene.instance != null && ObjectDB.instance != null;

        // Content added before the game exists is put in on the first frame it does.
        internal static void WhenGameReady(Action register)
        {
            if (GameReady)
            {
                register();
            }
            else
            {
                Waiting.Add(register);
            }
        }

        // The event comes first, so waiting pieces may need items that its handlers add.
        private void Update()
        {
            if (_vanillaSeen || !GameReady)
            {
                return;
            }
            _vanillaSeen = true;
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Waiting.ForEach(register => register());
            Waiting.Clear();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Patch
    }

    public enum AdminOnlyStrictness
    {
        Always
    }

    // There is one process and no other peer runs mods, so these settings have nothing to enforce.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness)
        {
        }
    }
}

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; }
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // A server sends only admin-only settings, so a value for any other setting is refused.
        public static void Receive(string pluginGuid, ConfigFile config, string section, string key, string value, bool initial = false)
        {
            ConfigEntryBase entry = config[section, key];
            if (entry == null || !Array.Exists(entry.Description.Tags, t => t is ConfigurationManagerAttributes { IsAdminOnly: true }))
            {
                Main.Log.LogWarning($"The server sent {section}.{key}, which is not a synced setting of {pluginGuid}.");
                return;
            }
            entry.SetSerializedValue(value);
            var args = new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial, UpdatedPluginGUIDs = new HashSet<string> { pluginGuid } };
            SafeEvents.Raise(OnConfigurationSynchronized, Main.Log, null, args);
        }
    }
}

// Jötunn ships this class in the global namespace; plug-ins put it in a setting's description tags.
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
