// Stand-in for BepInEx's plug-in model and logging (BepInEx, BepInEx.Bootstrap, BepInEx.Logging): plug-in
// attributes, the plug-in base class, the chainloader that creates each plug-in once, and log sources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        // The host points this at its config folder before plug-ins load.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public System.Version Version { get; } = System.Version.TryParse(Version, out var v) ? v : new System.Version(0, 0);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            /// <summary>
            /// Only HardDependency is defined here; BepInEx's enum also has SoftDependency.
            /// </summary>
            HardDependency = 1
        }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without BepInPlugin gets a name and GUID taken from its type here,
            // whereas BepInEx's BaseUnityPlugin constructor throws InvalidOperationException.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Jötunn is installed beside BepInEx here, so its assembly is always searched too.
        public static void Load(params Assembly[] assemblies)
        {
            Load(assemblies.Append(typeof(Chainloader).Assembly).Distinct().SelectMany(a => a.GetTypes()).ToArray());
        }

        public static void Load(params Type[] types)
        {
            var found = new Dictionary<string, Type>();
            foreach (Type type in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta != null && !PluginInfos.ContainsKey(meta.GUID))
                {
                    found.TryAdd(meta.GUID, type);
                }
            }
            var tried = new HashSet<string>();
            foreach (string guid in found.Keys)
            {
                Start(guid, found, tried);
            }
        }

        // Dependencies start first; a plug-in whose hard dependency is missing is not loaded.
        private static void Start(string guid, Dictionary<string, Type> found, HashSet<string> tried)
        {
            if (!tried.Add(guid))
            {
                return;
            }
            Type type = found[guid];
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
            {
                if (found.ContainsKey(dependency.DependencyGUID))
                {
                    Start(dependency.DependencyGUID, found, tried);
                }
                if (!PluginInfos.ContainsKey(dependency.DependencyGUID) && dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it needs {dependency.DependencyGUID}.");
                    return;
                }
            }
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[guid] = info;
            Log.LogInfo($"Loading [{info}]");
            try
            {
                // Each plug-in gets its own GameObject named after it here, while BepInEx adds
                // every plug-in to one shared manager object. This PluginInfo also keeps no
                // reference to the instance, unlike BepInEx's PluginInfo.Instance.
                new GameObject(meta.Name).AddComponent(type);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(guid);
                Log.LogError($"Error loading [{info}]: {e}");
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error, Warning, Info
    }

    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        // The line has the shape of BepInEx's console log: the level padded to seven, then the source.
        public void Log(LogLevel level, object data) => System.Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    // Calls each handler on its own, so one that throws is logged and the rest still run.
    internal static class SafeEvents
    {
        internal static void Raise(Delegate handlers, ManualLogSource log, params object[] args)
        {
            foreach (Delegate handler in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (TargetInvocationException e)
                {
                    log.LogError($"{handler.Method.DeclaringType}.{handler.Method.Name} failed: {e.InnerException}");
                }
            }
        }
    }
}
