// Stand-in for the host game's actors: Character, Humanoid and the local Player, with the movement,
// teleport, death, knowledge, crafting and building the example host plays.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public SEMan m_seman;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
    }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public bool IsBoss() { return m_boss; }

    public SEMan GetSEMan() { return m_seman; }

    // Only the local player has a screen to show messages on.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public float m_walkSpeed = 4f;
    public float m_teleportDelay = 2f;
    public float m_lookPitch = 20f;

    private long m_playerID;
    private string m_playerName = "";
    private bool m_dead;
    private bool m_crouchToggled;
    private bool m_buildMode;
    private float m_walkLeft;
    private Vector3 m_moveDir;
    private bool m_teleporting;
    private bool m_teleportMoved;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    public enum RequirementMode
    {
        CanBuild, IsKnown
    }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer || m_dead)
        {
            return;
        }
        UpdateTeleport(Time.deltaTime);
        Vector3 move = m_walkLeft > 0f && !m_teleporting ? transform.forward : Vector3.zero;
        SetControls(move, ZInput.GetButtonDown("JoyCrouch"));
        UpdateWalk(Time.deltaTime);
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        ZNet.instance.SetReferencePosition(transform.position);
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        }
    }

    public long GetPlayerID() { return m_playerID; }

    public string GetPlayerName() { return m_playerName; }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (!player.m_dead && distance <= bestDistance)
            {
                best = player;
                bestDistance = distance;
            }
        }
        return best;
    }

    public bool IsDead() { return m_dead; }

    public bool IsTeleporting() { return m_teleporting; }

    public bool InWater()
    {
        return transform.position.y < ZoneSystem.instance.m_waterLevel - 0.3f;
    }

    public bool InPlaceMode() { return m_buildMode && GetHammer() != null; }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon, insertFront);
        }
    }

    // A crouch press toggles crouching, as the game's crouch button does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool crouch)
    {
        m_moveDir = movedir;
        if (crouch)
        {
            m_crouchToggled = !m_crouchToggled;
        }
    }

    // The player moves after a short delay, is held until the area is loaded, then set on the ground.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || m_dead)
        {
            return false;
        }
        m_teleporting = true;
        m_teleportMoved = false;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_walkLeft = 0f;
        return true;
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer < m_teleportDelay)
        {
            return;
        }
        if (!m_teleportMoved)
        {
            m_teleportMoved = true;
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
        }
        if (!ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
        {
            return;
        }
        Vector3 landed = m_teleportTargetPos;
        landed.y = Mathf.Max(landed.y, ZoneSystem.instance.GetGroundHeight(landed));
        transform.position = landed;
        if (m_body != null)
        {
            m_body.linearVelocity = Vector3.zero;
        }
        m_teleporting = false;
    }

    public bool IsTeleportable(bool teleportAll)
    {
        if (teleportAll)
        {
            return true;
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.m_shared.m_teleportable)
            {
                return false;
            }
        }
        return true;
    }

    public void Walk(float meters) { m_walkLeft = Mathf.Max(0f, meters); }

    public bool IsWalking
    {
        get { return m_walkLeft > 0f; }
    }

    public void Face(float yaw) { transform.rotation = Quaternion.Euler(0f, yaw, 0f); }

    // Turns toward the point and walks there, so triggers on the way are crossed.
    public void GoTo(float x, float z)
    {
        Vector3 to = new Vector3(x - transform.position.x, 0f, z - transform.position.z);
        if (to.magnitude < 0.01f)
        {
            return;
        }
        Face(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
        Walk(to.magnitude);
    }

    private void UpdateWalk(float dt)
    {
        if (m_moveDir == Vector3.zero || m_walkLeft <= 0f)
        {
            return;
        }
        float step = Mathf.Min(m_walkLeft, m_walkSpeed * dt);
        m_walkLeft -= step;
        Vector3 pos = transform.position + new Vector3(m_moveDir.x, 0f, m_moveDir.z).normalized * step;
        pos.y = ZoneSystem.instance.GetGroundHeight(pos);
        transform.position = pos;
    }

    // The eye looks a little down, as the camera does, so chests are seen; the ray starts outside the capsule.
    private Collider LookAt()
    {
        Vector3 dir = transform.rotation * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
        RaycastHit hit;
        if (Physics.Raycast(transform.position + Vector3.up * 1.6f + dir * 0.5f, dir, out hit, 4.5f, ~0, QueryTriggerInteraction.Ignore))
        {
            return hit.collider;
        }
        return null;
    }

    public string Look()
    {
        Collider hit = LookAt();
        Hoverable hover = hit != null ? hit.GetComponentInParent<Hoverable>() : null;
        if (hover == null)
        {
            return null;
        }
        return Localization.instance.Localize(hover.GetHoverName()) + "\n" + Localization.instance.Localize(hover.GetHoverText());
    }

    public bool Use(bool alt)
    {
        Collider hit = LookAt();
        Interactable use = hit != null ? hit.GetComponentInParent<Interactable>() : null;
        return use != null && use.Interact(this, false, alt);
    }

    public bool GiveItem(string prefabName, int amount)
    {
        return m_inventory.AddItem(ObjectDB.instance.GetItemPrefab(prefabName), amount);
    }

    // Holding an item teaches its name; a piece becomes known once all its resources are known.
    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            m_knownMaterial.Add(item.m_shared.m_name);
        }
        foreach (Piece piece in AllToolPieces())
        {
            if (!m_knownRecipes.Contains(piece.m_name) && HaveRequirements(piece, RequirementMode.IsKnown))
            {
                m_knownRecipes.Add(piece.m_name);
            }
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && KnowsAll(recipe.m_resources))
            {
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
            }
        }
    }

    public bool IsMaterialKnown(string sharedName) { return m_knownMaterial.Contains(sharedName); }

    private bool KnowsAll(Piece.Requirement[] resources) => All(resources, (name, amount) => m_knownMaterial.Contains(name));

    private bool HaveAll(Piece.Requirement[] resources) => All(resources, (name, amount) => m_inventory.CountItems(name) >= amount);

    // Whether every requirement passes the test, given its item's name and the amount.
    private static bool All(Piece.Requirement[] resources, System.Func<string, int, bool> test)
    {
        foreach (Piece.Requirement req in resources)
        {
            if (req.m_resItem != null && !test(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount))
            {
                return false;
            }
        }
        return true;
    }

    private void Consume(Piece.Requirement[] resources)
    {
        foreach (Piece.Requirement req in resources)
        {
            if (req.m_resItem != null)
            {
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, Player.RequirementMode mode)
    {
        // This stub checks only the resources. In build mode the game also requires the piece's
        // crafting station to be in range.
        if (piece == null)
        {
            return false;
        }
        if (mode == RequirementMode.IsKnown)
        {
            return KnowsAll(piece.m_resources);
        }
        return HaveAll(piece.m_resources);
    }

    public string Craft(string prefabName)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        Recipe recipe = prefab != null ? ObjectDB.instance.GetRecipe(prefab.GetComponent<ItemDrop>().m_itemData) : null;
        if (recipe == null || !recipe.m_enabled)
        {
            return "There is no recipe for " + prefabName + ".";
        }
        if (recipe.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, transform.position) == null)
        {
            return "You need a " + Localization.instance.Localize(recipe.m_craftingStation.m_name) + " within 20 m.";
        }
        if (!HaveAll(recipe.m_resources))
        {
            return "You do not have the resources for " + Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + ".";
        }
        Consume(recipe.m_resources);
        m_inventory.AddItem(prefab, recipe.m_amount);
        return "Crafted " + Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + ".";
    }

    private ItemDrop.ItemData GetHammer()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_shared.m_buildPieces != null)
            {
                return item;
            }
        }
        return null;
    }

    private static List<Piece> AllToolPieces()
    {
        List<Piece> pieces = new List<Piece>();
        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
            if (table == null)
            {
                continue;
            }
            foreach (GameObject prefab in table.m_pieces)
            {
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece != null)
                {
                    pieces.Add(piece);
                }
            }
        }
        return pieces;
    }

    public void ToggleBuildMode()
    {
        if (GetHammer() == null)
        {
            m_buildMode = false;
            Message(MessageHud.MessageType.Center, "You need a hammer to build.");
            return;
        }
        m_buildMode = !m_buildMode;
    }

    public List<string> BuildablePieces()
    {
        List<string> names = new List<string>();
        ItemDrop.ItemData hammer = GetHammer();
        if (hammer == null)
        {
            return names;
        }
        foreach (GameObject prefab in hammer.m_shared.m_buildPieces.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && HaveRequirements(piece, RequirementMode.IsKnown))
            {
                names.Add(prefab.name);
            }
        }
        return names;
    }

    public string Build(string pieceName)
    {
        if (!InPlaceMode())
        {
            return "Take out the hammer first.";
        }
        GameObject prefab = null;
        foreach (GameObject candidate in GetHammer().m_shared.m_buildPieces.m_pieces)
        {
            if (candidate != null && candidate.name == pieceName)
            {
                prefab = candidate;
            }
        }
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null || !HaveRequirements(piece, RequirementMode.IsKnown))
        {
            return "You do not know how to build " + pieceName + ".";
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            return "You do not have the resources for " + pieceName + ".";
        }
        Vector3 pos = transform.position + transform.forward * 2f;
        pos.y = ZoneSystem.instance.GetGroundHeight(pos);
        Consume(piece.m_resources);
        Instantiate(prefab, pos, Quaternion.Euler(0f, transform.rotation.eulerAngles.y + 180f, 0f));
        return "Built " + Localization.instance.Localize(piece.m_name) + ".";
    }

    // The profile keeps what the player carries and knows for the next body.
    public void Kill()
    {
        if (m_dead)
        {
            return;
        }
        m_dead = true;
        m_teleporting = false;
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        Game.instance.GetPlayerProfile().SavePlayerData(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
        ZNetScene.instance.Destroy(gameObject);
        Game.instance.RequestRespawn(Game.instance.m_respawnDelay, true);
    }

    public string Status()
    {
        StringBuilder text = new StringBuilder();
        Vector3 p = transform.position;
        text.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "position ({0:0.0}, {1:0.0}, {2:0.0}) facing {3:0}",
            p.x, p.y, p.z, transform.rotation.eulerAngles.y));
        if (m_dead)
        {
            text.Append(", dead");
        }
        if (m_teleporting)
        {
            text.Append(", teleporting");
        }
        if (m_crouchToggled)
        {
            text.Append(", crouching");
        }
        if (m_buildMode)
        {
            text.Append(", build mode");
        }
        if (EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase) != null)
        {
            text.Append(", in a player base");
        }
        foreach (StatusEffect effect in m_seman.m_statusEffects)
        {
            text.Append("\nstatus: " + effect.m_name);
            if (effect.m_ttl > 0f)
            {
                text.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, " ({0:0}s left)", effect.GetRemaningTime()));
            }
        }
        text.Append("\ninventory: " + m_inventory);
        return text.ToString();
    }
}
