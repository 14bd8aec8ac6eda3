/*
 * Boots one example Host for the whole test run and gives every test a reset world to drive with
 * text commands. HostFixture starts the host against a temporary folder that holds a prepared
 * config file. WorldCollection hands that single fixture to every WorldTest subclass, and parallel
 * runs are turned off because the tests share the local player, ZDOMan and the process console.
 * WorldTest's constructor calls Fresh before each test. Play and its helpers feed lines to
 * Host.Run and return the captured output, while Start runs a separate dotnet process for checks
 * that only a fresh start can show.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TownPortal.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TownPortal.Tests
{
    // One world for the whole run, started by the example host the way the game starts the plug-in,
    // from a config file an older version saved.
    public sealed class HostFixture
    {
        /// <summary>
        /// The config the host loads at boot and may rewrite; J1 reads it back afterwards.
        /// </summary>
        public readonly string ConfigFile;
        /// <summary>
        /// Everything printed while the Host was being constructed, kept so that tests can search
        /// the boot log.
        /// </summary>
        public readonly string BootOutput;
        public readonly Host Host;

        public HostFixture()
        {
            string folder = TempFolder();
            ConfigFile = Path.Combine(folder, "com.townportal.mod.cfg");
            // J1 later expects these values rewritten: the Open key as H + LeftAlt and HaldorPrice
            // as 500.
            File.WriteAllText(ConfigFile, "[Client]\nOpen = T + LeftAlt\n\n[Server]\nHaldorPrice = 250\n");
            Host host = null;
            // The Host is assigned inside the lambda because Capture takes an Action. It is copied
            // to the readonly field afterwards.
            BootOutput = Capture(() => host = new Host(folder));
            Host = host;
        }

        // Runs the action and returns everything it printed.
        public static string Capture(Action action)
        {
            // Console.Out is shared by the whole process, so capturing works only because test
            // parallelization is off.
            TextWriter console = System.Console.Out;
            StringWriter output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // The finally block puts the old writer back even when the action throws;
                // otherwise every later line would disappear into a writer nobody reads.
                System.Console.SetOut(console);
            }
            return output.ToString();
        }

        public static string TempFolder()
        {
            // The "N" format gives 32 hex digits without dashes, so each call makes a new folder.
            // Nothing here deletes these folders.
            string folder = Path.Combine(Path.GetTempPath(), "townportal-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// The name "world" matches [Collection("world")] on WorldTest, so xunit builds one HostFixture
    /// and shares it with every test class in that collection.
    /// </summary>
    [CollectionDefinition("world")]
    public class WorldCollection : ICollectionFixture<HostFixture>
    {
    }

    // Each test starts from the same place: no portals, no claim, no bed, an empty inventory, the
    // default settings, and the player at the starting stones.
    [Collection("world")]
    public abstract class WorldTest
    {
        /// <summary>
        /// Static, so it survives across test instances. It is filled from whatever each setting
        /// holds the first time Fresh sees it, which is the value after boot, and that value counts
        /// as the default from then on.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>();
        protected readonly HostFixture World;

        protected WorldTest(HostFixture world)
        {
            World = world;
            // xunit builds a new test class instance for each test, so this reset runs before
            // every test.
            Fresh();
        }

        protected static Player Me => Player.m_localPlayer;

        // Runs the lines through the example host and returns everything it printed.
        protected string Play(params string[] lines)
        {
            return HostFixture.Capture(() =>
            {
                foreach (string line in lines)
                {
                    World.Host.Run(line);
                }
            });
        }

        protected string Open()
        {
            // The tome must be in the inventory for the key to work. LeftAlt+H matches the Open
            // key as rewritten at boot.
            return Play("give TownPortal_Tome", "press LeftAlt+H");
        }

        // Puts a stone 2 m ahead of the player and claims it.
        protected string Claim()
        {
            // The "use" line acts on the stone the previous command just placed in front of the
            // player.
            return Play("give TownPortal_Tome", "console townportal_spawnstone", "use");
        }

        protected void FaceTo(Vector3 point)
        {
            Vector3 from = Me.transform.position;
            // Atan2(dx, dz) gives a heading with 0 along +z that turns toward +x. For example, a
            // point 10 m along +x gives 90. The invariant culture keeps '.' as the decimal mark in
            // the command text.
            Play("face " + (Mathf.Atan2(point.x - from.x, point.z - from.z) * Mathf.Rad2Deg).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        protected static ZDO Only(string prefab)
        {
            int hash = prefab.GetStableHashCode();
            // Single throws when there is none or more than one, so this also asserts that exactly
            // one object of the prefab exists.
            return ZDOMan.instance.m_objectsByID.Values.Single(z => z.GetPrefab() == hash);
        }

        protected static int Count(string prefab)
        {
            int hash = prefab.GetStableHashCode();
            return ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetPrefab() == hash);
        }

        private void Fresh()
        {
            // Waits up to 60 s of host time until a local player exists and is not teleporting,
            // since the previous test may have left a teleport in progress.
            Host.Step(() => Me != null && !Me.IsTeleporting(), 60f);
            Play("console townportal_clear", "console townportal_spawnpoint clear");
            var config = Plugin.Instance.Config;
            foreach (string name in new[] { "Server.DurationSeconds", "Server.CooldownSeconds", "Server.MysteriousTomeDropChance",
                "Server.HaldorRequiresElder", "Server.RunicSpawnPointIsBase", "Client.ShowGateNames", "Client.ShowSpawnPointPin",
                "Client.Open", "Debug.LogTickTiming", "Debug.LogChestPrefabs", "Runic Spawn Point.ResnapSeconds" })
            {
                // The name is split at the last dot because section names may contain spaces but
                // no dots. For example, "Runic Spawn Point.ResnapSeconds" gives the section "Runic
                // Spawn Point" and the key "ResnapSeconds".
                int dot = name.LastIndexOf('.');
                var entry = config[name.Substring(0, dot), name.Substring(dot + 1)];
                if (!Defaults.ContainsKey(name)) Defaults[name] = entry.GetSerializedValue();
                // Only settings that differ from their recorded default are written, so untouched
                // ones are left as they are.
                if (entry.GetSerializedValue() != Defaults[name]) entry.SetSerializedValue(Defaults[name]);
            }
            // Everything placed by an earlier test goes, except the players themselves.
            ZDO mine = Me.m_nview.GetZDO();
            // ToList copies the set first because destroying objects changes m_objectsByID during
            // the loop. Objects whose prefab hash is 0 are kept.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.Where(z => z != mine && z.GetPrefab() != 0).ToList())
            {
                // Objects with a loaded instance are destroyed through the scene; the rest are
                // removed as bare ZDOs.
                if (ZNetScene.instance.m_instances.TryGetValue(zdo, out ZNetView view)) ZNetScene.instance.Destroy(view.gameObject);
                else ZDOMan.instance.DestroyZDO(zdo);
            }
            // Each of these loops copies to a list first for the same reason: removing entries
            // while enumerating would change the collection.
            foreach (string key in ZoneSystem.instance.GetGlobalKeys().ToList()) ZoneSystem.instance.RemoveGlobalKey(key);
            foreach (var item in Me.GetInventory().GetAllItems().ToList()) Me.GetInventory().RemoveItem(item);
            Me.m_knownMaterial.Clear();
            Me.m_knownRecipes.Clear();
            Game.instance.GetPlayerProfile().ClearCustomSpawnPoint();
            Me.GetSEMan().m_statusEffects.Clear();
            // Every test starts at the origin facing heading 0, after 3.5 s of host time has
            // passed.
            Play("goto 0 0", "face 0", "wait 3.5");
        }

        // Runs the example host in its own process, for what happens only at a start.
        protected static string Start(string configFolder, string lines, params string[] plugins)
        {
            // The example host assembly's path is handed to dotnet as the app to run, followed by
            // the config folder.
            string example = typeof(Host).Assembly.Location;
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(example);
            start.ArgumentList.Add(configFolder);
            // Extra plugin assemblies go on the command line after the folder; J19 passes one
            // here.
            foreach (string plugin in plugins) start.ArgumentList.Add(plugin);
            using Process process = Process.Start(start);
            // quit is appended so the process ends. Closing stdin and reading all the output
            // before WaitForExit keeps the child from blocking on a full pipe.
            process.StandardInput.Write(lines + "\nquit\n");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
