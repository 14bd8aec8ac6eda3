/*
 * Keeps the local player's spawn point claim for the current world in memory and mirrors it into
 * the player's custom data under a key built from the world ID. ReadFromPlayer loads the claim,
 * Set and UpdatePosition write it, and Clear removes it. A clear made while there is no player is
 * remembered and applied on the next read. Has reports a claim only while the cached world matches
 * the world now loaded, so a claim never carries into another world. ResetSession drops all of
 * this state.
 */
using System;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TownPortal.Runic;

/// <summary>
/// The spawn point claim for the current world. It is kept in the player's custom data under the old Runic Spawn Point mod's key names, so an old claim carries over.
/// </summary>
internal static class SpawnRecord
{
    /// <summary>
    /// Followed by the world ID, giving one entry per world; world 123 is stored under this prefix
    /// plus "123".
    /// </summary>
    private const string KeyPrefix = "TelriLio_BoatSpawn_";

    /// <summary>
    /// The world that CurrentKey was loaded or set for.
    /// </summary>
    private static long _cachedWorld;
    private static bool _pendingClear;

    internal static string CurrentKey { get; private set; }

    /// <summary>
    /// The last known position of the claimed spawn point, saved with the claim.
    /// </summary>
    internal static Vector3 LastKnownPosition { get; set; }
    internal static bool HasLastKnownPosition { get; set; }

    internal static bool Has
    {
        // Example: a claim loaded in world A caches A's ID. Once ZNet reports another world, Has
        // is false even though CurrentKey is still set.
        get { return !string.IsNullOrEmpty(CurrentKey) && _cachedWorld == WorldId(); }
    }

    private static long WorldId()
    {
        // 0 when there is no network instance.
        return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
    }

    private static string StorageKey(long world)
    {
        return KeyPrefix + world.ToString(CultureInfo.InvariantCulture);
    }

    internal static void ResetSession()
    {
        CurrentKey = null;
        HasLastKnownPosition = false;
        _cachedWorld = 0;
        _pendingClear = false;
    }

    /// <summary>
    /// Loads the claim for the current world from the player's custom data. A clear that could not be written earlier is written now.
    /// </summary>
    internal static void ReadFromPlayer(Player player)
    {
        // Only the local player is read. Another player's object is ignored unless there is no
        // local player yet.
        if (player == null || player != Player.m_localPlayer && Player.m_localPlayer != null) return;
        var world = WorldId();
        // Reset before reading, so a world with nothing stored ends with no claim.
        CurrentKey = null;
        HasLastKnownPosition = false;
        _cachedWorld = world;
        if (_pendingClear && player.m_customData != null)
        {
            player.m_customData.Remove(StorageKey(world));
            _pendingClear = false;
        }
        string stored;
        if (player.m_customData != null && player.m_customData.TryGetValue(StorageKey(world), out stored) && !string.IsNullOrEmpty(stored))
        {
            // The key, optionally followed by the position as three more fields.
            var parts = stored.Split('|');
            // A value without '|' yields only the key and no position.
            CurrentKey = parts[0];
            float x, y, z;
            // If any of the three numbers fails to parse, the key is kept but the position stays
            // unknown.
            if (parts.Length >= 4 &&
                float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y) &&
                float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                LastKnownPosition = new Vector3(x, y, z);
                HasLastKnownPosition = true;
            }
        }
        RunicMod.Debug("Loaded spawn record: " + (CurrentKey ?? "<none>"));
    }

    internal static void Set(string key, Vector3 pos)
    {
        CurrentKey = key;
        // A new claim cancels a clear that is still waiting.
        _pendingClear = false;
        _cachedWorld = WorldId();
        LastKnownPosition = pos;
        HasLastKnownPosition = true;
        Write();
        // DynamicLocations keeps its own custom spawn for this world; remove it so it does not take over from this claim.
        RemoveDynamicLocationsSpawn();
        RunicMod.Debug("Spawn totem claimed: " + key);
    }

    /// <summary>
    /// Records where the claimed spawn point is now.
    /// </summary>
    internal static void UpdatePosition(Vector3 pos)
    {
        // Ignored when there is no claim for the current world.
        if (!Has) return;
        LastKnownPosition = pos;
        HasLastKnownPosition = true;
        Write();
    }

    internal static void Clear(string why)
    {
        // A repeat call does nothing, so each cleared claim logs once.
        if (CurrentKey == null) return;
        CurrentKey = null;
        HasLastKnownPosition = false;
        var player = Player.m_localPlayer;
        if (player != null && player.m_customData != null)
        {
            player.m_customData.Remove(StorageKey(WorldId()));
        }
        else
        {
            // No player to write to yet; the key is removed when the player is next read.
            _pendingClear = true;
        }
        Plugin.Log.LogInfo("Boat spawn record cleared (" + why + ")");
    }

    private static void Write()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.m_customData == null || CurrentKey == null) return;
        // The key, then the position as x|y|z.
        var v = CurrentKey;
        if (HasLastKnownPosition)
        {
            // The "R" format lets ReadFromPlayer parse back the same floats, giving a value such
            // as "abc|1.5|20|-3.25".
            v += "|" + LastKnownPosition.x.ToString("R", CultureInfo.InvariantCulture) +
                 "|" + LastKnownPosition.y.ToString("R", CultureInfo.InvariantCulture) +
                 "|" + LastKnownPosition.z.ToString("R", CultureInfo.InvariantCulture);
        }
        player.m_customData[StorageKey(WorldId())] = v;
    }

    /// <summary>
    /// Removes the custom spawn that DynamicLocations keeps for this world under its own keys.
    /// </summary>
    private static void RemoveDynamicLocationsSpawn()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.m_customData == null) return;
        var worldId = WorldId().ToString(CultureInfo.InvariantCulture);
        // A list rather than removing while walking the dictionary.
        var remove = new System.Collections.Generic.List<string>();
        foreach (var kv in player.m_customData)
        {
            var k = kv.Key;
            if (k == "DynamicLocations_Dynamic_SpawnZdo_" + worldId || k == "DynamicLocations_Dynamic_SpawnZdoOffset_" + worldId)
            {
                remove.Add(k);
            }
        }
        foreach (var k in remove)
        {
            player.m_customData.Remove(k);
            RunicMod.Debug("Removed DynamicLocations key " + k);
        }
    }
}
