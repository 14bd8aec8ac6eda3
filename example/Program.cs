/*
 * Plays a script of player actions against the game. The Host constructor points Paths.ConfigPath
 * at the config folder, has the Chainloader start Jötunn, the Plugin assembly and any extra
 * assemblies, boots the world, and steps until a local player exists. Each input line then goes
 * through Run, which splits it into words, and then through Do, which maps the verb to player,
 * world or input calls. Game time moves only through Engine.Step, in Frame-sized steps: one step
 * after an action, or many through Step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace TownPortal.Example
{
    // The start: boots the game stand-in, loads the plug-in the way the game does, and plays a
    // player's lines from standard input.
    internal static class Program
    {
        /// <summary>
        /// Arguments after the first are loaded with Assembly.LoadFrom before any line is read. The
        /// loop stops at the end of input or at quit, and the exit code is always 0.
        /// </summary>
        private static int Main(string[] args)
        {
            // Further arguments name plug-in assemblies that are installed beside this one.
            string config = args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config");
            Host host = new Host(config, args.Skip(1).Select(Assembly.LoadFrom).ToArray());
            string line;
            while ((line = System.Console.In.ReadLine()) != null && host.Run(line))
            {
            }
            return 0;
        }
    }

    // Does the host's part: the game's start and a player's input. Every line is one action.
    public sealed class Host
    {
        /// <summary>
        /// Step counts its limit in these steps, so Wait(1) runs about twenty frames; float
        /// rounding of the running sum can add or drop one.
        /// </summary>
        public const float Frame = 0.05f;

        /// <summary>
        /// Run's error message cuts off the first seven characters, "Lines: ", and splits the rest
        /// on " | ". Each form must therefore start with its verb and stay separated this way.
        /// </summary>
        private const string Usage = "Lines: wait <seconds> | press <key+key> | pad <button+button> | walk <meters> | goto <x> <z> | face <yaw> | look | use [alt] | give <item> [amount] | craft <item> | build [piece] | spawn <prefab> | bed | die | trade | status | map | console <command line> | config <Section>.<Key> = <value> | sync <Section>.<Key> = <value> | peer <name> [admin] | quit";

        /// <summary>
        /// The order matters: Paths.ConfigPath must be set before Chainloader.Load, because each
        /// plug-in's constructor builds its ConfigFile under that folder. If no local player
        /// appears within 30 game seconds, the constructor still returns, and Do then answers every
        /// player verb as dead.
        /// </summary>
        public Host(string configFolder, params Assembly[] plugins)
        {
            Directory.CreateDirectory(configFolder);
            Paths.ConfigPath = configFolder;
            Chainloader.Load(new[] { typeof(Jotunn.Main).Assembly, typeof(Plugin).Assembly }.Concat(plugins).ToArray());
            World.Boot("Ragnar");
            Step(() => Player.m_localPlayer != null, 30f);
        }

        public static Player Me => Player.m_localPlayer;

        // Runs one line; false once the player quits.
        public bool Run(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#", StringComparison.Ordinal))
            {
                return true;
            }
            string rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                return Do(words[0].ToLowerInvariant(), words, rest);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
            {
                // Only the form of the line's own verb is shown.
                string form = Usage.Substring(7).Split(" | ").FirstOrDefault(u => u.Split(' ')[0] == words[0].ToLowerInvariant());
                System.Console.WriteLine("Could not read \"" + line.Trim() + "\". Use: " + form);
                return true;
            }
        }

        private bool Do(string verb, string[] words, string rest)
        {
            if (verb != "quit" && verb != "wait" && verb != "config" && verb != "sync" && verb != "peer" && Me == null)
            {
                System.Console.WriteLine("You are dead; wait for the respawn.");
                return true;
            }
            switch (verb)
            {
                case "quit":
                    return false;
                case "wait":
                    Wait(Number(words[1]));
                    break;
                // All names are parsed, ignoring case, before any key is held, so a bad name
                // throws with nothing pressed. The keys are then down together for exactly one
                // frame.
                case "press":
                    KeyCode[] keys = words[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                    foreach (KeyCode key in keys) Input.Hold(key);
                    Engine.Step(Frame);
                    foreach (KeyCode key in keys) Input.Release(key);
                    break;
                case "pad":
                    string[] buttons = words[1].Split('+');
                    foreach (string button in buttons) Input.HoldButton(button);
                    Engine.Step(Frame);
                    foreach (string button in buttons) Input.ReleaseButton(button);
                    break;
                case "walk":
                    // Waits until walking stops or the player dies, for at most 120 game seconds;
                    // goto allows 600.
                    Me.Walk(Number(words[1]));
                    Step(() => Me == null || !Me.IsWalking, 120f);
                    break;
                case "goto":
                    Me.GoTo(Number(words[1]), Number(words[2]));
                    Step(() => Me == null || !Me.IsWalking, 600f);
                    break;
                case "face":
                    Me.Face(Number(words[1]));
                    break;
                case "look":
                    System.Console.WriteLine(Me.Look() ?? "Nothing there.");
                    break;
                case "use":
                    if (!Me.Use(words.Length > 1 && words[1] == "alt")) System.Console.WriteLine("Nothing to use.");
                    Engine.Step(Frame);
                    break;
                case "give":
                    // The amount is truncated to int, so "give X 2.7" asks for 2.
                    if (!Me.GiveItem(words[1], words.Length > 2 ? (int)Number(words[2]) : 1)) System.Console.WriteLine("No item " + words[1] + ".");
                    break;
                case "craft":
                    System.Console.WriteLine(Me.Craft(words[1]));
                    break;
                case "build":
                    if (words.Length > 1)
                    {
                        System.Console.WriteLine(Me.Build(words[1]));
                        Engine.Step(Frame);
                        break;
                    }
                    Me.ToggleBuildMode();
                    System.Console.WriteLine(Me.InPlaceMode() ? "Building. Pieces: " + string.Join(", ", Me.BuildablePieces()) : "Not building.");
                    break;
                case "spawn":
                    if (World.Spawn(words[1]) == null) System.Console.WriteLine("No prefab " + words[1] + ".");
                    Engine.Step(Frame);
                    break;
                case "bed":
                    // Sets the profile's custom spawn point. Game.FindSpawnPoint uses it after a
                    // death, and otherwise only when there is no logout point.
                    Game.instance.GetPlayerProfile().SetCustomSpawnPoint(Me.transform.position);
                    System.Console.WriteLine("Your bed is here.");
                    break;
                case "die":
                    // The body is kept before Kill so the wait can tell a respawned player from
                    // the dying one. The wait ends when a different local player exists and is not
                    // teleporting, or after 120 game seconds.
                    Player dead = Me;
                    dead.Kill();
                    Step(() => Me != null && Me != dead && !Me.IsTeleporting(), 120f);
                    if (Me != null) System.Console.WriteLine("You respawn at " + Where(Me.transform.position) + ".");
                    break;
                case "trade":
                    System.Console.WriteLine(string.Join("\n", World.OpenShop()));
                    break;
                case "status":
                    System.Console.WriteLine(Me.Status());
                    break;
                case "map":
                    foreach (Minimap.PinData pin in Minimap.instance.m_pins)
                        System.Console.WriteLine("PIN: " + pin.m_name + " at " + Where(pin.m_pos));
                    break;
                case "console":
                    // global:: names the Console class of the global namespace; the program's own
                    // output spells out System.Console.
                    global::Console.instance.TryRunCommand(rest);
                    Engine.Step(Frame);
                    break;
                case "config":
                case "sync":
                    Setting(verb == "sync", rest);
                    Engine.Step(Frame);
                    break;
                case "peer":
                    ZNetPeer peer = ZNet.instance.AddPeer(words[1], words.Length > 2 && words[2] == "admin");
                    System.Console.WriteLine(peer.m_playerName + " joined" + (words.Length > 2 && words[2] == "admin" ? " as an admin." : "."));
                    break;
                default:
                    System.Console.WriteLine(Usage);
                    break;
            }
            return true;
        }

        // A setting changed the way a config manager changes it, or a value sent by the server.
        private static void Setting(bool fromServer, string rest)
        {
            int equals = rest.IndexOf('=');
            string name = rest.Substring(0, equals).Trim();
            int dot = name.LastIndexOf('.');
            string section = name.Substring(0, dot);
            string key = name.Substring(dot + 1);
            string value = rest.Substring(equals + 1).Trim();
            BepInEx.Configuration.ConfigFile config = Plugin.Instance.Config;
            if (config[section, key] == null)
            {
                System.Console.WriteLine("No setting " + section + "." + key + ".");
                return;
            }
            if (fromServer)
            {
                SynchronizationManager.Receive(Plugin.ModGuid, config, section, key, value);
            }
            else
            {
                config[section, key].SetSerializedValue(value);
            }
            System.Console.WriteLine(section + "." + key + " = " + config[section, key].GetSerializedValue());
        }

        public static void Wait(float seconds)
        {
            Step(() => false, seconds);
        }

        // Steps frames until the condition holds, at most the given game time.
        public static void Step(Func<bool> done, float limit)
        {
            for (float t = 0f; t < limit && !done(); t += Frame)
            {
                Engine.Step(Frame);
            }
        }

        /// <summary>
        /// The invariant culture reads 1.5 the same under any locale. Its comma is a thousands
        /// separator, so "1,5" reads as 15.
        /// </summary>
        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        public static string Where(Vector3 v)
        {
            // Prints at most one decimal in the invariant culture: (12.34, 0, -5.06) prints as
            // (12.3, 0, -5.1).
            return string.Format(CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#}, {2:0.#})", v.x, v.y, v.z);
        }
    }
}
