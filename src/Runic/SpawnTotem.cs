/*
 * Gives the claimable stone its behaviour: it reads and writes the claim fields on its ZDO, lists
 * itself in Loaded by key while loaded, and can add a player base trigger. Interact on the local
 * player sends RpcSetOwner to the ZDO owner, which applies the change in RPC_SetOwner, and updates
 * SpawnRecord in the same step for a new claim or a release. RefreshRegistration runs every second
 * and after each owner change, so Loaded follows key changes made by any peer. RefreshAllBaseAreas
 * pushes config changes to every loaded stone through the All set.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace TownPortal.Runic;

/// <summary>
/// A stone that a player can claim as their spawn point. The claim is kept on the stone's ZDO as owner, owner name and key, and on the player by SpawnRecord. A stone that is not on a vehicle can also act as a player base area.
/// </summary>
public class SpawnTotem : MonoBehaviour, Hoverable, Interactable
{
    internal const string RpcSetOwner = "TelriLio_BoatSpawn_SetOwner";

    /// <summary>
    /// Spawn position in the stone's local space, used when the model has no "spawnpoint" child:
    /// slightly raised and 0.85 units forward.
    /// </summary>
    internal static readonly Vector3 LocalSpawnOffset = new Vector3(0f, 0.05f, 0.85f);
    internal static readonly int KeyHash = "TelriLio_BoatSpawn_Key".GetStableHashCode();

    // The child that marks the stone as a player base.
    private const string BaseAreaName = "TownPortal_PlayerBase";

    /// <summary>
    /// Every loaded stone that carries a claim, by its key.
    /// </summary>
    internal static readonly Dictionary<string, SpawnTotem> Loaded = new Dictionary<string, SpawnTotem>();
    /// <summary>
    /// Every awake stone with a ZDO, claimed or not, so RefreshAllBaseAreas can reach them all.
    /// </summary>
    private static readonly HashSet<SpawnTotem> All = new HashSet<SpawnTotem>();

    private ZNetView _nview;
    private Transform _spawn;
    private string _registeredKey;
    private GameObject _baseArea;
    /// <summary>
    /// -1 until the layer has been found once.
    /// </summary>
    private static int _baseLayer = -1;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _spawn = transform.Find("spawnpoint");
        // A stone without a valid ZDO registers nothing and stays out of both Loaded and All.
        if (_nview == null || _nview.GetZDO() == null) return;
        _nview.Register<long, string, string>(RpcSetOwner, RPC_SetOwner);
        // Polls once a second, starting at once, so key changes arriving through the ZDO are
        // noticed.
        InvokeRepeating("RefreshRegistration", 0f, 1f);
        All.Add(this);
        RefreshBaseArea();
    }

    private void OnDestroy()
    {
        All.Remove(this);
        Unregister();
    }

    /// <summary>
    /// Brings the base area of every loaded stone in line with the config.
    /// </summary>
    internal static void RefreshAllBaseAreas()
    {
        // A copy is walked, so changes to the set during the loop do not break it.
        foreach (var totem in new List<SpawnTotem>(All))
        {
            if (totem != null) totem.RefreshBaseArea();
        }
    }

    private void RefreshBaseArea()
    {
        // Only a stone with no parent transform, with the config switched on, gets a base area.
        bool want = IsValid && transform.parent == null && Plugin.RunicSpawnPointIsBase != null && Plugin.RunicSpawnPointIsBase.Value;

        // The config value may be out of range.
        float r = Plugin.RunicSpawnPointBaseRadius != null ? Plugin.RunicSpawnPointBaseRadius.Value : 10f;
        // Example: 0 becomes 1, 250 becomes 100, and a missing config entry gives 10.
        r = Mathf.Clamp(r, 1f, 100f);

        if (!want)
        {
            if (_baseArea != null) UnityEngine.Object.Destroy(_baseArea);
            _baseArea = null;
            return;
        }

        // An existing area with the same radius is kept. A changed radius means it is rebuilt.
        if (_baseArea != null)
        {
            var area = _baseArea.GetComponent<SphereCollider>();
            if (area != null && Mathf.Abs(area.radius - r) < 0.01f) return;
            UnityEngine.Object.Destroy(_baseArea);
            _baseArea = null;
        }

        var child = new GameObject(BaseAreaName);
        // Activated only after the collider and EffectArea are set, so the object becomes active
        // already complete.
        child.SetActive(false);
        child.layer = BaseLayer();
        child.transform.SetParent(transform, false);
        var col = child.AddComponent<SphereCollider>();
        col.isTrigger = true;
        col.radius = r;
        var effectArea = child.AddComponent<EffectArea>();
        effectArea.m_type = EffectArea.Type.PlayerBase;
        child.SetActive(true);

        _baseArea = child;
    }

    // The layer of the workbench's player base area, or character_trigger when the workbench has none.
    private static int BaseLayer()
    {
        // Cached after the first successful lookup.
        if (_baseLayer >= 0) return _baseLayer;
        var piece = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
        if (piece != null)
        {
            foreach (var area in piece.GetComponentsInChildren<EffectArea>(true))
            {
                if ((area.m_type & EffectArea.Type.PlayerBase) != 0)
                {
                    _baseLayer = area.gameObject.layer;
                    return _baseLayer;
                }
            }
        }
        var l = LayerMask.NameToLayer("character_trigger");
        if (l >= 0) _baseLayer = l;
        // When even that layer name is missing, 0 is returned without caching, so the lookup runs
        // again next time.
        return l < 0 ? 0 : l;
    }

    private void Unregister()
    {
        SpawnTotem other;
        // Removes the entry only if it still points to this stone, since another stone with the
        // same key may have replaced it.
        if (_registeredKey != null && Loaded.TryGetValue(_registeredKey, out other) && other == this)
        {
            Loaded.Remove(_registeredKey);
        }
        _registeredKey = null;
    }

    /// <summary>
    /// Runs every second: drops the base area once the stone is on a vehicle, and keeps the stone registered under its current key.
    /// </summary>
    private void RefreshRegistration()
    {
        // A stone that gained a parent after being placed loses its base area here.
        if (_baseArea != null && transform.parent != null)
        {
            RefreshBaseArea();
        }
        var key = GetKey();
        if (key == _registeredKey) return;
        Unregister();
        if (!string.IsNullOrEmpty(key))
        {
            // A later stone with the same key overwrites the entry.
            Loaded[key] = this;
            _registeredKey = key;
        }
    }

    internal bool IsValid
    {
        get { return _nview != null && _nview.IsValid(); }
    }

    internal ZDO Zdo
    {
        get { return _nview == null ? null : _nview.GetZDO(); }
    }

    internal string GetKey()
    {
        return IsValid ? Zdo.GetString(KeyHash, "") : "";
    }

    internal long GetOwner()
    {
        return IsValid ? Zdo.GetLong(ZDOVars.s_owner, 0) : 0;
    }

    internal string GetOwnerName()
    {
        return IsValid ? Zdo.GetString(ZDOVars.s_ownerName, "") : "";
    }

    /// Where a player who claimed this stone respawns.
    internal Vector3 RawSpawnPoint
    {
        get { return _spawn != null ? _spawn.position : transform.TransformPoint(LocalSpawnOffset); }
    }

    internal bool IsMine()
    {
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        // False when there is no profile.
        return profile != null && GetOwner() == profile.GetPlayerID();
    }

    /// Owned by this player and carrying the key saved on the player.
    internal bool IsCurrent()
    {
        var key = GetKey();
        return IsMine() && !string.IsNullOrEmpty(key) && key == SpawnRecord.CurrentKey;
    }

    public string GetHoverName()
    {
        return "$piece_telrilio_boatspawn";
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public string GetHoverText()
    {
        if (!IsValid) return "";
        var t = "$piece_telrilio_boatspawn";
        // An unclaimed stone offers a claim. An owner's older stone offers claiming it again to
        // make it current. Every owned stone offers release with the alternate use.
        if (GetOwner() == 0)
        {
            t += " ( $telrilio_boatspawn_unclaimed )";
            t += "\n[<color=yellow><b>$KEY_Use</b></color>] $telrilio_boatspawn_set";
        }
        else if (IsMine())
        {
            if (IsCurrent()) t += " ( $telrilio_boatspawn_current )";
            else t += "\n[<color=yellow><b>$KEY_Use</b></color>] $telrilio_boatspawn_set";
            t += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $telrilio_boatspawn_release";
        }
        else
        {
            // Only the owner's name, not their id.
            t += "\n$telrilio_boatspawn_owner: " + GetOwnerName();
        }
        return Localization.instance.Localize(t);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsValid) return false;
        var player = user as Player;
        if (player == null || player != Player.m_localPlayer) return false;

        var profile = Game.instance.GetPlayerProfile();
        var me = profile.GetPlayerID();
        var owner = GetOwner();

        // A stone claimed by someone else cannot be taken over.
        if (owner != 0 && owner != me)
        {
            user.Message(MessageHud.MessageType.Center, "$telrilio_boatspawn_msg_taken");
            return false;
        }

        if (alt && owner == me)
        {
            // The local record is cleared only if this stone was the current claim. Releasing an
            // older stone leaves the current claim in place.
            if (IsCurrent()) SpawnRecord.Clear("released at totem");
            _nview.InvokeRPC(RpcSetOwner, 0L, "", "");
            user.Message(MessageHud.MessageType.Center, "$telrilio_boatspawn_msg_released");
            return true;
        }

        if (IsCurrent())
        {
            user.Message(MessageHud.MessageType.Center, "$telrilio_boatspawn_msg_already");
            return false;
        }

        // Every claim gets a new random key, so the owner's older stones no longer match
        // SpawnRecord.CurrentKey.
        var key = Guid.NewGuid().ToString("N");
        _nview.InvokeRPC(RpcSetOwner, me, profile.GetName(), key);
        // The local record is set right away, without waiting for RPC_SetOwner to run on the ZDO
        // owner.
        SpawnRecord.Set(key, RawSpawnPoint);
        user.Message(MessageHud.MessageType.Center, "$telrilio_boatspawn_msg_set");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>
    /// Runs on the ZDO owner. A stone claimed by someone else can be released, but not taken over.
    /// </summary>
    private void RPC_SetOwner(long sender, long uid, string name, string key)
    {
        // Only the ZDO owner applies the change; every other receiver ignores it.
        if (!_nview.IsOwner()) return;
        var z = _nview.GetZDO();
        var owner = z.GetLong(ZDOVars.s_owner, 0);
        // Example: for a stone owned by A, a request from B with B's ID is dropped, a uid of 0
        // from anyone releases it, and A with A's ID replaces the key.
        if (owner != 0 && owner != uid && uid != 0) return;
        z.Set(ZDOVars.s_owner, uid);
        z.Set(ZDOVars.s_ownerName, name ?? "");
        z.Set(KeyHash, key ?? "");
        // Updates Loaded at once instead of waiting for the next one-second tick.
        RefreshRegistration();
    }
}
