// Stand-in for the host game's boot and content: World builds the host-mode world (network, scene,
// zones, ObjectDB, HUD, map, console, shop) and the game's prefabs, and gives the example host a few
// helpers (Spawn, OpenShop). Prefabs sleep under an inactive container, as the game's assets do.
using System.Collections.Generic;
using UnityEngine;

public static class World
{
    public const long ProfileID = 4242L;
    public const float Frame = 1f / 30f;

    public static Trader Haldor;

    private static Transform s_prefabs;
    private static Mesh s_cube;
    private static Shader s_standard;

    // One frame runs before Haldor and the game start, so plug-ins see the prefabs first.
    public static void Boot(string playerName)
    {
        // Unity gives no public Shader constructor, and its Mesh has no Cube method. This stub
        // creates its shaders and cube mesh directly, whereas Unity code gets shaders from
        // Shader.Find and meshes from assets or primitives.
        new Shader("Custom/Creature", "_Color", "_MainTex", "_BumpMap", "_BumpScale", "_MetallicGlossMap", "_Metallic",
            "_MetalGloss", "_Glossiness", "_UseGlossmap", "_EmissionMap", "_EmissionColor", "_Cull", "_TwoSidedNormals",
            "_Hue", "_Saturation", "_Value", "_UseStyles", "_Style", "_NoiseGlowEnabled");
        s_standard = new Shader("Standard", "_Color", "_MainTex", "_EmissionColor", "_EmissionMap");
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        new ZDOMan();
        new ZRoutedRpc(true);
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Minimap>();
        main.AddComponent<Console>();
        main.AddComponent<StoreGui>();
        BuildContent();
        // Unity advances frames on its own. Here the stubbed Engine.Step runs one frame of the
        // given length on request.
        Engine.Step(Frame);

        GameObject haldor = new GameObject("Haldor");
        haldor.layer = LayerMask.NameToLayer("character");
        haldor.transform.position = new Vector3(30f, 32f, 30f);
        Capsule(haldor, 1.8f, 0.5f);
        Haldor = haldor.AddComponent<Trader>();
        Haldor.m_name = "$npc_haldor";
        Haldor.m_items.Add(new Trader.TradeItem { m_prefab = Drop("DeerHide"), m_stack = 5, m_price = 40 });
        Haldor.m_items.Add(new Trader.TradeItem { m_prefab = Drop("SurtlingCore"), m_stack = 2, m_price = 60, m_requiredGlobalKey = "defeated_eikthyr" });

        Game game = main.AddComponent<Game>();
        game.m_playerPrefab = ZNetScene.instance.GetPrefab("Player");
        game.m_playerProfile = new PlayerProfile(ProfileID, playerName);
    }

    // Places a prefab 3 m in front of the player, on the ground, facing them.
    public static GameObject Spawn(string prefabName)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        }
        if (prefab == null)
        {
            return null;
        }
        Player player = Player.m_localPlayer;
        Vector3 pos = ZNet.instance.GetReferencePosition();
        float yaw = 0f;
        if (player != null)
        {
            yaw = player.transform.rotation.eulerAngles.y;
            pos += player.transform.forward * 3f;
        }
        pos.y = ZoneSystem.instance.GetGroundHeight(pos);
        return Object.Instantiate(prefab, pos, Quaternion.Euler(0f, yaw + 180f, 0f));
    }

    // Opens Haldor's shop window and returns its rows, each "<item name>: <price>".
    public static List<string> OpenShop()
    {
        StoreGui.instance.Show(Haldor);
        return StoreGui.instance.Rows();
    }

    private static void BuildContent()
    {
        GameObject container = new GameObject("_GamePrefabs");
        container.SetActive(false);
        s_prefabs = container.transform;
        s_cube = Mesh.Cube();

        Item("Amber", ItemDrop.ItemData.ItemType.Material, 20, true);
        Item("SurtlingCore", ItemDrop.ItemData.ItemType.Material, 20, true);
        Item("GreydwarfEye", ItemDrop.ItemData.ItemType.Material, 50, true);
        Item("LeatherScraps", ItemDrop.ItemData.ItemType.Material, 50, true);
        Item("DeerHide", ItemDrop.ItemData.ItemType.Material, 50, true);
        Item("Coins", ItemDrop.ItemData.ItemType.Material, 999, true);
        Item("Stone", ItemDrop.ItemData.ItemType.Material, 50, true);
        Item("Wood", ItemDrop.ItemData.ItemType.Material, 50, true);
        Item("CopperOre", ItemDrop.ItemData.ItemType.Material, 30, false);
        ItemDrop hammer = Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, true);

        GameObject workbench = Prefab("piece_workbench", "piece", true);
        Solid(workbench, new Vector3(2f, 1f, 1f));
        MakePiece(workbench, "$piece_workbench", "Wood", 10);
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        GameObject area = Child(workbench, "PlayerBase", "character_trigger");
        SphereCollider sphere = area.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        sphere.radius = 20f;
        area.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;

        GameObject chest = Prefab("piece_chest_wood", "piece", true);
        Solid(chest, new Vector3(1.2f, 0.8f, 0.8f));
        MakePiece(chest, "$piece_chest_wood", "Wood", 10);
        chest.AddComponent<Container>().m_name = "$piece_chest_wood";

        PieceTable table = Child(s_prefabs.gameObject, "_HammerPieceTable", "Default").AddComponent<PieceTable>();
        table.m_pieces.Add(workbench);
        table.m_pieces.Add(chest);
        hammer.m_itemData.m_shared.m_buildPieces = table;

        Chest("TreasureChest_meadows", Loot("Amber", 1, 2), Loot("Coins", 5, 15), Loot("Wood", 3, 6));
        Chest("TreasureChest_blackforest", Loot("Coins", 10, 30), Loot("GreydwarfEye", 2, 5), Loot("Amber", 1, 3));
        Chest("TreasureChest_mountains", Loot("Coins", 20, 50), Loot("SurtlingCore", 1, 3));

        BuildPortal();

        GameObject boss = Prefab("Eikthyr", "character", false);
        Capsule(boss, 3f, 1f);
        Character eikthyr = boss.AddComponent<Character>();
        eikthyr.m_name = "$enemy_eikthyr";
        eikthyr.m_boss = true;

        GameObject player = Prefab("Player", "character", false);
        player.AddComponent<Player>().m_name = "Human";
        player.AddComponent<Rigidbody>();
        Capsule(player, 1.8f, 0.4f);
    }

    private static void BuildPortal()
    {
        GameObject portal = Prefab("portal_wood", "piece", true);
        Solid(portal, new Vector3(2.2f, 2.8f, 0.5f));
        BoxCollider step = Child(portal, "step", "piece").AddComponent<BoxCollider>();
        step.size = new Vector3(2.4f, 0.2f, 1f);
        step.center = new Vector3(0f, 0.1f, 0f);
        MakePiece(portal, "$piece_portal", "Wood", 20).m_resources = new[]
        {
            Requirement("Wood", 20), Requirement("GreydwarfEye", 10), Requirement("SurtlingCore", 2)
        };
        portal.AddComponent<WearNTear>();
        portal.AddComponent<HoverText>().m_text = "$piece_portal";
        TeleportWorld teleport = portal.AddComponent<TeleportWorld>();
        teleport.m_activationRange = 5f;

        // The glow sits on the model's own material, which the game's portal shader lights.
        GameObject model = Child(portal, "model", "piece");
        model.AddComponent<MeshFilter>().sharedMesh = s_cube;
        Material glow = new Material(s_standard) { name = "portal_glow" };
        glow.SetColor("_EmissionColor", new Color(1f, 0.55f, 0.2f));
        glow.SetColor("_Color", new Color(1f, 0.7f, 0.4f));
        teleport.m_model = model.AddComponent<MeshRenderer>();
        teleport.m_model.sharedMaterial = glow;
        teleport.m_proximityRoot = Child(portal, "proximity", "piece").transform;

        GameObject found = Child(portal, "target_found", "effect");
        teleport.m_target_found = found.AddComponent<EffectFade>();
        Particles(found, "portal_swirl");
        Child(portal, "light", "effect").AddComponent<Light>().color = new Color(1f, 0.6f, 0.3f);
        Particles(Child(portal, "particles", "effect"), "portal_particles");

        GameObject burst = Child(s_prefabs.gameObject, "vfx_portal_connected", "Default");
        Particles(burst, "portal_flare");
        teleport.m_connected.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = burst, m_attach = true } };
    }

    private static GameObject Prefab(string name, string layer, bool persistent)
    {
        GameObject go = Child(s_prefabs.gameObject, name, layer);
        go.AddComponent<ZNetView>().m_persistent = persistent;
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, string layer)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.layer = Mathf.Max(0, LayerMask.NameToLayer(layer));
        return child;
    }

    private static void Solid(GameObject go, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
    }

    private static void Capsule(GameObject go, float height, float radius)
    {
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.height = height;
        capsule.radius = radius;
        capsule.center = new Vector3(0f, height / 2f, 0f);
    }

    private static void Particles(GameObject go, string material)
    {
        go.AddComponent<ParticleSystem>();
        go.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(s_standard) { name = material };
    }

    // An item's word is "$item_" and its prefab name in lower case, as in the game.
    private static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type, int stack, bool teleportable)
    {
        GameObject go = Prefab(name, "item", false);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_teleportable = teleportable;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.3f, 0.3f, 0.3f);
        GameObject attach = Child(go, "attach", "item");
        attach.AddComponent<MeshFilter>().sharedMesh = s_cube;
        attach.AddComponent<MeshRenderer>().sharedMaterial = new Material(s_standard) { name = name.ToLowerInvariant() };
        ObjectDB.instance.m_items.Add(go);
        return drop;
    }

    private static ItemDrop Drop(string itemName)
    {
        return ObjectDB.instance.GetItemPrefab(itemName).GetComponent<ItemDrop>();
    }

    private static Piece.Requirement Requirement(string itemName, int amount)
    {
        return new Piece.Requirement { m_resItem = Drop(itemName), m_amount = amount };
    }

    private static Piece MakePiece(GameObject go, string token, string itemName, int amount)
    {
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = new[] { Requirement(itemName, amount) };
        return piece;
    }

    private static DropTable.DropData Loot(string itemName, int min, int max)
    {
        return new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(itemName), m_stackMin = min, m_stackMax = max };
    }

    private static void Chest(string name, params DropTable.DropData[] loot)
    {
        GameObject go = Prefab(name, "piece", true);
        Solid(go, new Vector3(1.2f, 0.8f, 0.8f));
        Container container = go.AddComponent<Container>();
        container.m_name = "$piece_chest";
        container.m_defaultItems.m_drops.AddRange(loot);
    }
}
