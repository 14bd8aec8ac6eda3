/*
 * Answers console commands that show or release Runic Spawn Point claims by asking the server. Run
 * parses the arguments on the client and clears the local record at once when the player clears
 * their own claim. It then sends a request over a routed RPC to the server peer. On the server,
 * OnAsk calls Self or Other, which scan every ZDO for the player's stones and either release them
 * or format one Line per stone, and the text goes back to OnReply. When an admin clears another
 * player's stones, NotifyCleared broadcasts their keys, and the owning client drops its record in
 * OnCleared. Register must be called on the routed RPC object before any command is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TownPortal.Runic;

/// <summary>
/// The Runic Spawn Point commands. They ask the server instead of reading the player's file, because only the server can tell which stone is which player's.
/// </summary>
internal static class SpawnPointCommand
{
    /// <summary>
    /// Both ends register and invoke these three RPCs by these exact names, so renaming one on only
    /// one side stops the exchange.
    /// </summary>
    private const string RpcAsk = "TownPortal_SpawnPointCmd";
    private const string RpcReply = "TownPortal_SpawnPointReply";
    private const string RpcCleared = "TownPortal_SpawnPointCleared";
    /// <summary>
    /// Written first in every request. OnAsk reads all fields and then compares this value with its
    /// own, answering only with a mismatch message when they differ.
    /// </summary>
    private const int Protocol = 1;
    // The terminal that sent the last request, where the server's reply is written.
    private static Terminal _lastTerminal;

    /// <summary>
    /// All three handlers are registered on every side. Each handler decides for itself whether to
    /// act; OnAsk, for example, returns at once anywhere but on the server.
    /// </summary>
    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<ZPackage>(RpcAsk, OnAsk);
        rpc.Register<ZPackage>(RpcReply, OnReply);
        rpc.Register<ZPackage>(RpcCleared, OnCleared);
    }

    /// `townportal_spawnpoint` shows the player's claim, or clears it. An admin may also check, or clear, another player's.
    internal static void Run(Terminal.ConsoleEventArgs args)
    {
        var terminal = args.Context;
        if (ZNet.instance == null || Player.m_localPlayer == null || Game.instance == null)
        {
            terminal.AddString("Not in a world.");
            return;
        }
        if (!RunicMod.Active)
        {
            terminal.AddString("Runic Spawn Point is turned off because the old Runic Spawn Point mod is installed.");
            return;
        }
        if (!Net.EnsureReady())
        {
            terminal.AddString("Not connected.");
            return;
        }

        var clear = false;
        var index = 1;
        // Example: "townportal_spawnpoint clear Bob Smith" sets clear and starts the name at
        // args[2], so the name becomes "Bob Smith". Without "clear", the name starts at args[1],
        // because args[0] is the command itself.
        if (args.Length > 1 && string.Equals(args[1], "clear", StringComparison.OrdinalIgnoreCase))
        {
            clear = true;
            index = 2;
        }
        var name = new StringBuilder();
        for (var i = index; i < args.Length; i++)
        {
            if (name.Length > 0) name.Append(' ');
            name.Append(args[i]);
        }
        var target = name.ToString().Trim();
        // Naming yourself counts as giving no name, so the server takes its self path, which needs
        // no admin rights.
        var isSelf = target.Length == 0 || string.Equals(target, Player.m_localPlayer.GetPlayerName(), StringComparison.OrdinalIgnoreCase);
        if (isSelf) target = "";
        // Sent so the server can tell which of the player's stones is the current claim. It is
        // empty when this world has no claim.
        var myKey = SpawnRecord.Has ? SpawnRecord.CurrentKey : "";

        // Clearing your own claim changes the player's file, so it happens here, before the server's reply comes back.
        if (isSelf && clear)
        {
            if (SpawnRecord.Has)
            {
                // myKey was read above, before this clear. The server's self-clear path does not
                // use the key.
                SpawnRecord.Clear("townportal_spawnpoint clear");
                terminal.AddString("Your claim is cleared. You will respawn at your bed again.");
            }
            else
            {
                terminal.AddString("You had no claim in this world.");
            }
        }

        var server = ServerPeer();
        if (server == 0)
        {
            terminal.AddString("Not connected to a server.");
            return;
        }
        // OnReply writes the answer into this terminal. A later command replaces it, so a slow
        // reply lands in the terminal of the newest request.
        _lastTerminal = terminal;
        // The field order must match the reads in OnAsk: int, bool, string, string.
        var pkg = new ZPackage();
        pkg.Write(Protocol);
        pkg.Write(clear);
        pkg.Write(target);
        pkg.Write(myKey ?? "");
        ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcAsk, pkg);
        // A self-clear has already printed its result, so only other requests announce the wait.
        // The server's reply is still printed when it arrives.
        if (!clear || !isSelf)
        {
            terminal.AddString("Asking the server...");
        }
    }

    /// The dedicated server's peer, or on the server itself, its own session.
    private static long ServerPeer()
    {
        // On the server itself, the request is addressed to its own session, so the routed RPC is
        // handled locally. On a client with no server peer this returns 0, which Run reports as
        // not connected.
        if (ZNet.instance == null || ZNet.instance.IsServer())
        {
            return ZDOMan.GetSessionID();
        }
        var server = ZNet.instance.GetServerPeer();
        return server == null ? 0 : server.m_uid;
    }

    /// <summary>
    /// The server joins lines with '\n', and each line is printed separately. When no terminal was
    /// remembered, the global console is used; if neither exists, the reply is dropped.
    /// </summary>
    private static void OnReply(long sender, ZPackage pkg)
    {
        var text = pkg.ReadString();
        var terminal = _lastTerminal != null ? _lastTerminal : global::Console.instance;
        if (terminal == null) return;
        foreach (var line in text.Split('\n'))
        {
            terminal.AddString(line);
        }
    }

    /// The server telling clients which claim keys an admin cleared. A client whose claim is among them drops it.
    private static void OnCleared(long sender, ZPackage pkg)
    {
        // A count followed by that many key strings, matching the package written in
        // NotifyCleared.
        var n = pkg.ReadInt();
        var gone = new HashSet<string>();
        for (var i = 0; i < n; i++) gone.Add(pkg.ReadString());
        var mine = SpawnRecord.CurrentKey;
        // Every client receives the broadcast. Only the client whose own key is listed clears its
        // record, so other players' records are left alone.
        if (string.IsNullOrEmpty(mine) || !gone.Contains(mine)) return;
        SpawnRecord.Clear("cleared by an admin");
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "An admin cleared your Runic Spawn Point.");
        }
    }

    /// One request, on the server. The sender is the peer that asked, because the server decides who may claim what, and a client could name anyone it likes.
    private static void OnAsk(long sender, ZPackage pkg)
    {
        // A client that receives this RPC ignores it and sends no reply.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
        {
            return;
        }
        string text;
        // A package that is cut short throws while being read. The catch logs it and still fills
        // text, so the asker always gets a reply.
        try
        {
            var protocol = pkg.ReadInt();
            var clear = pkg.ReadBool();
            var target = pkg.ReadString();
            var theirKey = pkg.ReadString();
            if (protocol != Protocol)
            {
                text = "The server runs a different Town Portal version.";
            }
            else if (string.IsNullOrEmpty(target))
            {
                // An empty target means the asker's own stones, which any player may see or
                // release.
                text = Self(sender, clear, theirKey);
            }
            else if (!IsAdmin(sender))
            {
                text = "Only server admins can look up or clear another player's spawn point.";
            }
            else
            {
                text = Other(sender, clear, target);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("townportal_spawnpoint failed: " + e);
            text = "The server could not answer. See its log.";
        }
        var reply = new ZPackage();
        reply.Write(text);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcReply, reply);
    }

    private static string Self(long sender, bool clear, string key)
    {
        // The ID comes from the peer that sent the request, not from the package, so this path
        // only ever reaches the asker's own stones.
        var playerId = PlayerIdOf(sender);
        if (playerId == 0)
        {
            return "The server could not tell who you are. Try again once your character has spawned.";
        }
        var all = ZDOMan.instance.m_objectsByID;
        // A null owner name means stones match by player ID only.
        var mine = Stones(all, playerId, null);
        var text = new StringBuilder();
        if (clear)
        {
            // A clear releases every stone the player owns, the current one and any older ones.
            var released = Release(mine);
            text.Append(released == 0 ? "You own no Runic Spawn Point stones in this world." : "Released " + released + " stone(s) you owned. Anyone can claim them now.");
            Log(sender, "cleared their own spawn point (" + released + " stones)");
            return text.ToString();
        }
        // The player's current claim is one stone. The others are left over from older claims.
        ZDO current = null;
        if (!string.IsNullOrEmpty(key))
        {
            foreach (var z in mine)
            {
                if (z.GetString(SpawnTotem.KeyHash, "") == key)
                {
                    current = z;
                    break;
                }
            }
        }
        if (string.IsNullOrEmpty(key))
        {
            text.Append("You have no Runic Spawn Point claimed in this world.");
        }
        else if (current == null)
        {
            // The client holds a key, but none of its stones carries it, for example because that
            // stone was destroyed or released.
            text.Append("Your claim points to a stone that no longer exists. It will be cleared the next time you die or open a town portal.");
        }
        else
        {
            text.Append("Your spawn point: ").Append(Line(all, current));
        }
        // Example: three stones with the current one found gives two older stones. If the current
        // one is not found, all three are listed as older.
        var older = mine.Count - (current == null ? 0 : 1);
        if (older > 0)
        {
            text.Append('\n').Append("You also own ").Append(older).Append(" older stone(s) that are not your current claim:");
            foreach (var z in mine)
            {
                if (z != current) text.Append('\n').Append("  ").Append(Line(all, z));
            }
        }
        return text.ToString();
    }

    private static string Other(long sender, bool clear, string name)
    {
        string shownName;
        // Only the host's local player and connected peers are searched. For an offline player the
        // ID is 0, and Stones falls back to the owner name saved on each stone.
        var playerId = PlayerIdByName(name, out shownName);
        var all = ZDOMan.instance.m_objectsByID;
        var stones = Stones(all, playerId, name);
        // Prefer the player's own spelling of the name. Otherwise use the name stored on the first
        // stone, and the typed name as the last resort.
        if (shownName == null && stones.Count > 0)
        {
            shownName = stones[0].GetString(ZDOVars.s_ownerName, name);
        }
        shownName = shownName ?? name;
        if (stones.Count == 0)
        {
            return shownName + " has no Runic Spawn Point stones in this world.";
        }
        if (clear)
        {
            // Keys are collected before Release, because releasing on this side blanks the key
            // field.
            var keys = new List<string>();
            foreach (var z in stones)
            {
                var k = z.GetString(SpawnTotem.KeyHash, "");
                if (!string.IsNullOrEmpty(k)) keys.Add(k);
            }
            var released = Release(stones);
            // Broadcast so that an online owner drops its record straight away.
            NotifyCleared(keys);
            Log(sender, "cleared the spawn point of " + shownName + " (" + released + " stones)");
            return "Released " + released + " stone(s) owned by " + shownName + ". If they are online, their claim is cleared now; otherwise it clears the next time they die or open a town portal.";
        }
        var text = new StringBuilder();
        text.Append(shownName).Append(" owns ").Append(stones.Count).Append(" stone(s). Their current claim is one of these:");
        foreach (var z in stones)
        {
            text.Append('\n').Append("  ").Append(Line(all, z));
        }
        return text.ToString();
    }

    /// The Runic Spawn Point stones that this owner has here, matched by player id when it is known, otherwise by the owner name saved on the stone.
    private static List<ZDO> Stones(Dictionary<ZDOID, ZDO> all, long playerId, string ownerName)
    {
        var mine = new List<ZDO>();
        // Walks every ZDO in the world, so the cost grows with the world's object count.
        var prefab = TotemPrefab.PrefabHash;
        foreach (var z in all.Values)
        {
            if (z == null || z.GetPrefab() != prefab) continue;
            var owner = z.GetLong(ZDOVars.s_owner, 0);
            // Unclaimed stones never match, even when the stored name would.
            if (owner == 0) continue;
            // With a player ID of 0 and a null name, nothing matches.
            if (playerId != 0 ? owner == playerId : ownerName != null && string.Equals(z.GetString(ZDOVars.s_ownerName, ""), ownerName, StringComparison.OrdinalIgnoreCase))
            {
                mine.Add(z);
            }
        }
        return mine;
    }

    /// One stone, as the admin should read it: where it is, whether a player is near it, and whether it is on a boat.
    private static string Line(Dictionary<ZDOID, ZDO> all, ZDO z)
    {
        // Uses the position that ServerLookup resolved when it found one, otherwise the stone's
        // own ZDO position. Coordinates are rounded to whole units, so (12.4, 30.6, -8.2) prints
        // as (12, 31, -8).
        var where = ServerLookup.Describe(all, z);
        var pos = where.Found ? where.Position : z.GetPosition();
        return string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0}, {2:0}), {3}, {4}",
            pos.x, pos.y, pos.z,
            z.HasOwner() ? "loaded (a player is near it)" : "not loaded (nobody is near it)",
            where.OnVehicle ? "on a boat" : (z.GetInt(StringExtensionMethods.GetStableHashCode("MBParentId"), 0) != 0 ? "on a boat that could not be found" : "on land"));
    }

    /// Lets go of stones. A stone held by a connected peer is released by that peer; otherwise this side takes it and clears the fields itself. Returns how many were released.
    private static int Release(List<ZDO> stones)
    {
        // Stones handed to a peer's RPC are counted straight away, before that peer has acted.
        var released = 0;
        var session = ZDOMan.GetSessionID();
        foreach (var z in stones)
        {
            var owner = z.GetOwner();
            // A stone held by another connected peer is changed through that peer's RPC_SetOwner.
            // With a uid of 0, the RPC always passes that handler's takeover check.
            if (owner != 0 && owner != session && ZNet.instance.GetPeer(owner) != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, z.m_uid, SpawnTotem.RpcSetOwner, 0L, "", "");
            }
            else
            {
                // Otherwise this side takes ZDO ownership first, then blanks owner, name and key
                // itself.
                if (owner != session) z.SetOwner(session);
                z.Set(ZDOVars.s_owner, 0L);
                z.Set(ZDOVars.s_ownerName, "");
                z.Set(SpawnTotem.KeyHash, "");
            }
            released++;
        }
        return released;
    }

    private static void NotifyCleared(List<string> keys)
    {
        // Nothing is sent when none of the stones carried a key.
        if (keys.Count == 0) return;
        var pkg = new ZPackage();
        pkg.Write(keys.Count);
        foreach (var k in keys) pkg.Write(k);
        // 0 is everyone; each client checks whether one of the keys is its own.
        ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcCleared, pkg);
    }

    private static bool IsAdmin(long sender)
    {
        return Net.IsAdmin(sender);
    }

    /// The player ID of the peer that asked, or 0 when it is not known.
    private static long PlayerIdOf(long sender)
    {
        return Net.PlayerIdOf(sender, 0);
    }

    /// Finds a player's ID by name, among the local player and the connected peers. Returns 0 when it is not known.
    private static long PlayerIdByName(string name, out string shownName)
    {
        shownName = null;
        // When this side is not a dedicated server, the local player's name is checked first.
        if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null && string.Equals(Player.m_localPlayer.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase))
        {
            shownName = Player.m_localPlayer.GetPlayerName();
            return Player.m_localPlayer.GetPlayerID();
        }
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (peer == null || !string.Equals(peer.m_playerName, name, StringComparison.OrdinalIgnoreCase)) continue;
            shownName = peer.m_playerName;
            // The ID is read from the peer's character ZDO. A peer with that name but no character
            // ID yet is skipped and the search goes on, so the method can return 0 while shownName
            // is already set.
            var character = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            var id = character != null ? character.GetLong(ZDOVars.s_playerID, 0) : 0;
            if (id != 0) return id;
        }
        return 0;
    }

    private static void Log(long sender, string what)
    {
        var peer = ZNet.instance.GetPeer(sender);
        // When the asker is this side itself there is no peer, so the local player's name is used,
        // and the raw sender ID as the last resort.
        var who = peer != null ? peer.m_playerName : (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : sender.ToString(CultureInfo.InvariantCulture));
        Plugin.Log.LogInfo("townportal_spawnpoint: " + who + " " + what + ".");
    }

    /// Puts a totem down in front of the player, so the builder's bench is not needed to test. Registered as a cheat command.
    internal static void SpawnStone(Terminal.ConsoleEventArgs args)
    {
        var terminal = args.Context;
        var player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null)
        {
            terminal.AddString("Not in a world.");
            return;
        }
        GameObject prefab = ZNetScene.instance.GetPrefab(TotemPrefab.PrefabName);
        if (prefab == null)
        {
            terminal.AddString("The Runic Spawn Point is not registered. Is the old Runic Spawn Point mod still installed?");
            return;
        }
        // Flattens the facing direction. Looking almost straight up or down leaves a near-zero
        // vector, so world forward is used instead. The stone goes 2 units ahead.
        var fwd = player.transform.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
        fwd.Normalize();
        var pos = player.transform.position + fwd * 2f;
        // Snap it to the ground when the ground is close.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out var h) && Mathf.Abs(h - pos.y) < 3f)
        {
            pos.y = h;
        }
        // Turns the stone to face back toward the player.
        var rot = Quaternion.LookRotation(-fwd, Vector3.up);
        UnityEngine.Object.Instantiate(prefab, pos, rot);
        terminal.AddString("Placed a Runic Spawn Point in front of you.");
    }
}

/// <summary>
/// Adds both commands every time the terminal initialises.
/// </summary>
[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class RunicCommands
{
    private static void Postfix()
    {
        new Terminal.ConsoleCommand("townportal_spawnstone", "Place a Runic Spawn Point stone in front of you, like spawn does.", e => SpawnPointCommand.SpawnStone(e), true);
        new Terminal.ConsoleCommand("townportal_spawnpoint", "[clear] [player name] - Show or clear your Runic Spawn Point claim. Admins can name another player.", e => SpawnPointCommand.Run(e));
    }
}
