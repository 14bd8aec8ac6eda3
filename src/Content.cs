/*
 * Registers the mod's content with Jotunn once vanilla prefabs exist: a ruined book item, the
 * craftable tome made from it, two timed status effects, a door cloned from the wooden portal, and
 * a return gate built on an empty prefab. Build runs once and caches the tome's shared data and
 * both effects, so ApplyTimers and ApplyTomeText can later push changed settings into them and
 * into ObjectDB. The door's root carries TownDoor, which DoorLabel and DoorTrigger on child
 * colliders find in Awake; the trigger forwards the local player's entry to Net.RequestTraverse.
 * Feedback sends messages to the local HUD or, through a routed RPC, to another peer.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace TownPortal
{
    internal static class Content
    {
        /// <summary>
        /// Prefab and effect names; SeHome and SeRest are also hashed with GetStableHashCode to
        /// find the registered effects in ObjectDB.
        /// </summary>
        public const string MysteriousName = "TownPortal_MysteriousTome";
        public const string TomeName = "TownPortal_Tome";
        public const string DoorName = "TownPortal_Door";
        public const string GateName = "TownPortal_ReturnGate";
        public const string SeHome = "SE_NowhereLikeHome";
        public const string SeRest = "SE_TomeRests";

        /// <summary>
        /// Keyed by prefab name; only the first decision per prefab is stored, and later calls
        /// never overwrite it.
        /// </summary>
        private static readonly Dictionary<string, bool> ChestLog = new Dictionary<string, bool>();
        /// <summary>
        /// Set on the first Build call so a repeated call or event does nothing.
        /// </summary>
        private static bool _built;
        /// <summary>
        /// Shared data of the registered tome, kept so ApplyTomeText can rewrite its description;
        /// null until Build has run.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _tomeShared;
        /// <summary>
        /// Both effects are cached so ApplyTimers can change their durations after registration.
        /// </summary>
        private static StatusEffect _seHome;
        private static StatusEffect _seRest;

        public static void Build()
        {
            if (_built)
            {
                return;
            }
            _built = true;
            // Unsubscribes itself so a later raise of the event does not call Build again; _built
            // covers direct calls as well.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;

            Sprite brownBook = Icons.Book(new Color(0.45f, 0.28f, 0.16f), new Color(0.75f, 0.62f, 0.42f));
            Sprite blueBook = Icons.Book(new Color(0.10f, 0.18f, 0.38f), new Color(0.45f, 0.75f, 1f));
            // May return null when no drawn art exists; the choice below handles that.
            Sprite drawnTome = BookArt.Icon(true);
            Sprite drawnRuin = BookArt.Icon(false);
            // Drawn art wins when it exists. Otherwise each item falls back to a procedural book:
            // the tome gets the blue book and the ruin the brown one.
            Sprite tomeIcon = drawnTome != null ? drawnTome : blueBook;
            Sprite ruinIcon = drawnRuin != null ? drawnRuin : brownBook;

            ItemConfig mysteriousCfg = new ItemConfig();
            mysteriousCfg.Name = "Mysterious Tome";
            mysteriousCfg.Description = "A ruined book. The way home is still written in it, for someone willing to make it whole.";
            // The ruined book is registered with its recipe disabled, so it cannot be crafted and
            // must be obtained another way.
            mysteriousCfg.Enabled = false;
            CustomItem mysterious = new CustomItem(MysteriousName, "Amber", mysteriousCfg);
            ItemManager.Instance.AddItem(mysterious);
            // Stack size 1 and Material type; Tune marks it "ruined" in custom data because the
            // type is not Misc.
            Tune(mysterious, 1, ItemDrop.ItemData.ItemType.Material, ruinIcon);
            // Attach returns false when the book art could not be put on the prefab; the item
            // still works and only a warning is logged.
            if (!BookArt.Attach(mysterious.ItemPrefab, false))
            {
                Plugin.Log.LogWarning("The mysterious tome is still the amber stand-in.");
            }

            ItemConfig tomeCfg = new ItemConfig();
            tomeCfg.Name = "Tome of Town Portal";
            tomeCfg.Description = TomeDescription();
            tomeCfg.CraftingStation = CraftingStations.Workbench;
            tomeCfg.MinStationLevel = 1;
            // The recipe consumes one ruined book plus the listed materials; the third argument is
            // 0, so no extra cost per quality level.
            tomeCfg.AddRequirement(MysteriousName, 1, 0);
            tomeCfg.AddRequirement("SurtlingCore", 10, 0);
            tomeCfg.AddRequirement("GreydwarfEye", 25, 0);
            tomeCfg.AddRequirement("LeatherScraps", 15, 0);
            tomeCfg.AddRequirement("DeerHide", 5, 0);
            CustomItem tome = new CustomItem(TomeName, "Amber", tomeCfg);
            ItemManager.Instance.AddItem(tome);
            // Misc type makes Tune mark this item "tome" in its custom data.
            Tune(tome, 1, ItemDrop.ItemData.ItemType.Misc, tomeIcon);
            // Cached after Tune so later description edits reach the same shared data object.
            _tomeShared = tome.ItemDrop.m_itemData.m_shared;
            if (!BookArt.Attach(tome.ItemPrefab, true))
            {
                Plugin.Log.LogWarning("The tome of town portal is still the amber stand-in.");
            }

            // Effects are built after the items because they reuse the chosen item icons.
            BuildEffects(ruinIcon, tomeIcon);
            BuildDoor();
            BuildGate();
        }

        // Remembers what a chest already decided. False means this prefab
        // was already seen.
        public static bool FirstChestLog(string prefab, bool accepted)
        {
            if (ChestLog.ContainsKey(prefab))
            {
                return false;
            }
            ChestLog[prefab] = accepted;
            return true;
        }

        /// <summary>
        /// Gives both book items the same base setup: weight 1, quality 1, teleportable, one icon,
        /// and the given stack size and type.
        /// </summary>
        private static void Tune(CustomItem item, int stack, ItemDrop.ItemData.ItemType type, Sprite icon)
        {
            ItemDrop.ItemData.SharedData data = item.ItemDrop.m_itemData.m_shared;
            data.m_maxStackSize = stack;
            data.m_weight = 1f;
            data.m_maxQuality = 1;
            data.m_itemType = type;
            data.m_teleportable = true;
            data.m_icons = new Sprite[] { icon };
            // Points the item back at its own prefab so a dropped copy spawns this item.
            item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
            if (item.ItemDrop.m_itemData.m_customData == null)
            {
                item.ItemDrop.m_itemData.m_customData = new Dictionary<string, string>();
            }
            // The tag depends only on the type: Misc gives "tome", any other type gives "ruined".
            item.ItemDrop.m_itemData.m_customData["TownPortal"] = type == ItemDrop.ItemData.ItemType.Misc ? "tome" : "ruined";
        }

        /// <summary>
        /// The home effect shows the tome icon and the rest effect shows the ruin icon.
        /// </summary>
        private static void BuildEffects(Sprite ruined, Sprite restored)
        {
            StatusEffect home = ScriptableObject.CreateInstance<StatusEffect>();
            home.name = SeHome;
            home.m_name = "Nowhere Like Home";
            home.m_tooltip = "The way back is still open.";
            // Durations come from config but never fall below 1 second; a setting of 0 or a
            // negative value becomes 1.
            home.m_ttl = Mathf.Max(1f, Plugin.DurationSeconds.Value);
            home.m_icon = restored;
            home.m_flashIcon = false;
            home.m_cooldownIcon = false;
            // Empty start and stop messages keep the effect silent when it is applied or ends.
            home.m_startMessage = "";
            home.m_stopMessage = "";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(home, false));
            _seHome = home;

            StatusEffect rest = ScriptableObject.CreateInstance<StatusEffect>();
            rest.name = SeRest;
            rest.m_name = "The Tome Rests";
            rest.m_tooltip = "The tome cannot open another door yet.";
            rest.m_ttl = Mathf.Max(1f, Plugin.CooldownSeconds.Value);
            rest.m_icon = ruined;
            rest.m_flashIcon = false;
            rest.m_cooldownIcon = false;
            rest.m_startMessage = "";
            rest.m_stopMessage = "";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(rest, false));
            _seRest = rest;
        }

        /// <summary>
        /// Pushes the current config durations into the cached effects and also into whatever
        /// ObjectDB returns for the same name hashes, with the same 1 second floor. Each step is
        /// skipped when its target is null, so calling this before Build or before ObjectDB exists
        /// is harmless.
        /// </summary>
        public static void ApplyTimers()
        {
            if (_seHome != null)
            {
                _seHome.m_ttl = Mathf.Max(1f, Plugin.DurationSeconds.Value);
            }
            if (_seRest != null)
            {
                _seRest.m_ttl = Mathf.Max(1f, Plugin.CooldownSeconds.Value);
            }
            if (ObjectDB.instance != null)
            {
                StatusEffect home = ObjectDB.instance.GetStatusEffect(SeHome.GetStableHashCode());
                if (home != null)
                {
                    home.m_ttl = Mathf.Max(1f, Plugin.DurationSeconds.Value);
                }
                StatusEffect rest = ObjectDB.instance.GetStatusEffect(SeRest.GetStableHashCode());
                if (rest != null)
                {
                    rest.m_ttl = Mathf.Max(1f, Plugin.CooldownSeconds.Value);
                }
            }
        }

        /// <summary>
        /// Builds the tome text from the current open key. Example: a shortcut of Left Ctrl plus T
        /// gives "Left Ctrl + T or L2 + right stick opens a door home..."; with no OpenKey or an
        /// empty shortcut KeyText returns null and only the gamepad input is named.
        /// </summary>
        public static string TomeDescription()
        {
            string key = KeyText(Plugin.OpenKey != null ? Plugin.OpenKey.Value : KeyboardShortcut.Empty);
            string how = key != null ? key + " or L2 + right stick" : "L2 + right stick";
            return "Restored to its former glory. While it is in your inventory, " + how
                 + " opens a door home to your Runic Spawn Point, or to the bed you have claimed.";
        }

        // The description is baked into the item, so a changed key only shows
        // after this runs. Updates both the live object and the prefab it drops as.
        public static void ApplyTomeText()
        {
            string text = TomeDescription();
            if (_tomeShared != null)
            {
                _tomeShared.m_description = text;
            }
            // The ObjectDB prefab is looked up by name and each link in the chain is null checked,
            // so this does nothing when the world is not loaded.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(TomeName) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
            {
                item.m_itemData.m_shared.m_description = text;
            }
        }

        /// <summary>
        /// Returns null when no main key is set; otherwise modifiers come first and the main key
        /// last, joined by " + ", e.g. Left Shift + F.
        /// </summary>
        public static string KeyText(KeyboardShortcut key)
        {
            if (key.MainKey == KeyCode.None)
            {
                return null;
            }
            List<string> parts = new List<string>();
            foreach (KeyCode modifier in key.Modifiers)
            {
                parts.Add(KeyName(modifier));
            }
            parts.Add(KeyName(key.MainKey));
            return string.Join(" + ", parts.ToArray());
        }

        /// <summary>
        /// Fixed names for common modifiers and a few keys; other codes are derived from the enum
        /// name below.
        /// </summary>
        private static string KeyName(KeyCode code)
        {
            switch (code)
            {
                case KeyCode.LeftAlt: return "Left Alt";
                case KeyCode.RightAlt: return "Right Alt";
                case KeyCode.LeftShift: return "Left Shift";
                case KeyCode.RightShift: return "Right Shift";
                case KeyCode.LeftControl: return "Left Ctrl";
                case KeyCode.RightControl: return "Right Ctrl";
                case KeyCode.LeftCommand: return "Left Cmd";
                case KeyCode.RightCommand: return "Right Cmd";
                case KeyCode.Return: return "Enter";
                case KeyCode.Escape: return "Esc";
                case KeyCode.BackQuote: return "`";
            }
            string raw = code.ToString();
            // The length check limits this to Alpha0 through Alpha9, so Alpha5 becomes "5".
            if (raw.Length == 6 && raw.StartsWith("Alpha", System.StringComparison.Ordinal))
            {
                return raw.Substring(5);
            }
            // Keypad7 becomes "Numpad 7" and KeypadEnter becomes "Numpad Enter".
            if (raw.StartsWith("Keypad", System.StringComparison.Ordinal))
            {
                return "Numpad " + raw.Substring(6);
            }
            // Mouse0 becomes "Mouse 0"; any other name is returned unchanged.
            if (raw.StartsWith("Mouse", System.StringComparison.Ordinal))
            {
                return "Mouse " + raw.Substring(5);
            }
            return raw;
        }

        private static void BuildDoor()
        {
            // If the wooden portal prefab is missing, the door is not created at all and only an
            // error is logged.
            GameObject door = PrefabManager.Instance.CreateClonedPrefab(DoorName, "portal_wood");
            if (door == null)
            {
                Plugin.Log.LogError("portal_wood was not found. The town portal door was not registered.");
                return;
            }
            // Order matters: portal behaviour is stripped before recoloring and tinting, and
            // TownDoor is added to the root before the child objects that look it up.
            StripPortalLogic(door);
            RecolorBlue(door);
            PortalTint.Apply(door);
            ZNetView view = door.GetComponent<ZNetView>();
            if (view != null)
            {
                // Persistent network view so a placed door is kept with the world.
                view.m_persistent = true;
            }
            door.AddComponent<TownDoor>();

            GameObject zone = new GameObject("TownPortalTrigger");
            zone.transform.SetParent(door.transform, false);
            int layer = LayerMask.NameToLayer("character_trigger");
            // Falls back to layer 0 when the character_trigger layer does not exist.
            zone.layer = layer >= 0 ? layer : 0;
            BoxCollider box = zone.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // The box spans about y 0.1 to 2.5 around the door's origin, covering a standing
            // player walking into the doorway.
            box.size = new Vector3(1.4f, 2.4f, 1.2f);
            box.center = new Vector3(0f, 1.3f, 0f);
            zone.AddComponent<DoorTrigger>();

            // Includes inactive children; the trigger box is skipped because it is a trigger, and
            // colliders that already have a DoorLabel are not given a second one.
            Collider[] solids = door.GetComponentsInChildren<Collider>(true);
            foreach (Collider piece in solids)
            {
                if (!piece.isTrigger && piece.GetComponent<DoorLabel>() == null)
                {
                    piece.gameObject.AddComponent<DoorLabel>();
                }
            }

            // Registered only after all components are in place, so every spawned door gets the
            // finished setup.
            PrefabManager.Instance.AddPrefab(door);
        }

        /// <summary>
        /// Removes the vanilla portal, building, damage and hover behaviour from the cloned door.
        /// DestroyImmediate is used so the components are gone at once during prefab setup rather
        /// than at the end of the frame.
        /// </summary>
        private static void StripPortalLogic(GameObject door)
        {
            TeleportWorld[] all = door.GetComponentsInChildren<TeleportWorld>(true);
            foreach (TeleportWorld one in all)
            {
                // One PortalLook on the root is reused; Capture runs for each TeleportWorld before
                // it is destroyed, while its data can still be read.
                PortalLook look = door.GetComponent<PortalLook>();
                if (look == null)
                {
                    look = door.AddComponent<PortalLook>();
                }
                look.Capture(one);
                Object.DestroyImmediate(one);
            }
            Piece[] pieces = door.GetComponentsInChildren<Piece>(true);
            foreach (Piece piece in pieces)
            {
                Object.DestroyImmediate(piece);
            }
            WearNTear[] wear = door.GetComponentsInChildren<WearNTear>(true);
            foreach (WearNTear one in wear)
            {
                Object.DestroyImmediate(one);
            }
            HoverText[] hovers = door.GetComponentsInChildren<HoverText>(true);
            foreach (HoverText one in hovers)
            {
                Object.DestroyImmediate(one);
            }
        }

        /// <summary>
        /// Recolors the cloned door toward blue: all lights, particle start colors, and materials
        /// that look like glow or portal effects.
        /// </summary>
        private static void RecolorBlue(GameObject door)
        {
            Color blue = new Color(0.30f, 0.62f, 1f);
            // Multiplying by 1.8 gives an HDR emission color of about (0.99, 1.48, 1.8) so the
            // glow reads brighter than plain blue.
            Color glow = new Color(0.55f, 0.82f, 1f) * 1.8f;
            Light[] lights = door.GetComponentsInChildren<Light>(true);
            foreach (Light light in lights)
            {
                light.color = blue;
            }
            ParticleSystem[] particles = door.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem particle in particles)
            {
                ParticleSystem.MainModule main = particle.main;
                main.startColor = new ParticleSystem.MinMaxGradient(blue);
            }
            Renderer[] renderers = door.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                // Reading renderer.materials gives this renderer its own material instances, so
                // the changes stay on the cloned door.
                foreach (Material material in renderer.materials)
                {
                    if (material == null)
                    {
                        continue;
                    }
                    string tag = material.name.ToLowerInvariant();
                    // Only materials whose name hints at light or portal effects, or that already
                    // have emission enabled, are recolored; solid wood and stone keep their
                    // colors.
                    if (!(tag.Contains("glow") || tag.Contains("portal") || tag.Contains("flare")
                        || tag.Contains("swirl") || tag.Contains("light") || tag.Contains("particle")
                        || material.IsKeywordEnabled("_EMISSION")))
                    {
                        continue;
                    }
                    if (material.HasProperty("_EmissionColor"))
                    {
                        // The emission keyword is turned on so the new emission color actually
                        // shows.
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", glow);
                    }
                    if (material.HasProperty("_EmissiveColor"))
                    {
                        material.SetColor("_EmissiveColor", glow);
                    }
                    if (material.HasProperty("_Color"))
                    {
                        material.color = blue;
                    }
                }
            }
        }

        private static void BuildGate()
        {
            // The second argument asks for a network view; the placeholder mesh, renderer and box
            // collider are then removed so only the parts built below remain.
            GameObject gate = PrefabManager.Instance.CreateEmptyPrefab(GateName, true);
            if (gate == null)
            {
                Plugin.Log.LogError("Could not create the return gate prefab.");
                return;
            }
            ZNetView view = gate.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
            }
            MeshFilter holder = gate.GetComponent<MeshFilter>();
            if (holder != null)
            {
                Object.DestroyImmediate(holder);
            }
            MeshRenderer holderRenderer = gate.GetComponent<MeshRenderer>();
            if (holderRenderer != null)
            {
                Object.DestroyImmediate(holderRenderer);
            }
            BoxCollider holderBox = gate.GetComponent<BoxCollider>();
            if (holderBox != null)
            {
                Object.DestroyImmediate(holderBox);
            }

            GameObject field = new GameObject("Field");
            field.transform.SetParent(gate.transform, false);
            MeshFilter mf = field.AddComponent<MeshFilter>();
            // A glowing open cylinder 0.55 m in radius and 1.55 m tall with 24 sides.
            mf.sharedMesh = OpenCylinder(0.55f, 1.55f, 24);
            MeshRenderer mr = field.AddComponent<MeshRenderer>();
            // The field casts and receives no shadows.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            GameObject use = new GameObject("Use");
            use.transform.SetParent(gate.transform, false);
            int piece = LayerMask.NameToLayer("piece_nonsolid");
            // Falls back to layer 0 when piece_nonsolid does not exist.
            use.layer = piece >= 0 ? piece : 0;
            CapsuleCollider capsule = use.AddComponent<CapsuleCollider>();
            capsule.height = 1.55f;
            capsule.radius = 0.55f;
            // Center at half the height, so the capsule covers y 0 to 1.55 and matches the visible
            // field.
            capsule.center = new Vector3(0f, 0.775f, 0f);
            // A solid collider, not a trigger, so it can be hovered and used like an object.
            capsule.isTrigger = false;
            use.AddComponent<GateInteract>();

            gate.AddComponent<GateBody>();
            PrefabManager.Instance.AddPrefab(gate);
        }

        /// <summary>
        /// Builds a side wall without caps. Bottom ring vertices sit at indices 0 to segments-1 and
        /// the top ring at segments to 2*segments-1. Example with 24 segments: a 15 degree step, 48
        /// vertices and 288 triangle indices.
        /// </summary>
        private static Mesh OpenCylinder(float radius, float height, int segments)
        {
            Mesh mesh = new Mesh();
            mesh.name = "TownPortalField";
            Vector3[] verts = new Vector3[segments * 2];
            Vector3[] normals = new Vector3[verts.Length];
            Vector2[] uvs = new Vector2[verts.Length];
            Color[] colors = new Color[verts.Length];
            Color bottomTint = new Color(0.2f, 0.45f, 1f, 1f);
            // The top is lighter and slightly transparent, the bottom deeper blue and opaque, and
            // vertex colors blend between them.
            Color topTint = new Color(0.45f, 0.72f, 1f, 0.85f);
            for (int i = 0; i < segments; i++)
            {
                float angle = (float)i / segments * Mathf.PI * 2f;
                float x = Mathf.Cos(angle) * radius;
                float z = Mathf.Sin(angle) * radius;
                verts[i] = new Vector3(x, 0f, z);
                verts[i + segments] = new Vector3(x, height, z);
                // Normals point straight out from the axis, the same for the top and bottom vertex
                // of a column.
                normals[i + segments] = normals[i] = new Vector3(x, 0f, z).normalized;
                float u = (float)i / segments;
                uvs[i] = new Vector2(u, 0f);
                uvs[i + segments] = new Vector2(u, 1f);
                colors[i] = bottomTint;
                colors[i + segments] = topTint;
            }
            // Twelve indices per segment: each quad is written as two triangles in one winding and
            // the same two again in reverse, so the wall is visible from inside and outside.
            int[] tris = new int[segments * 12];
            int t = 0;
            for (int i = 0; i < segments; i++)
            {
                // The modulo wraps the last segment back to index 0 and closes the ring.
                int n = (i + 1) % segments;
                int a = i;
                int b = n;
                int a2 = i + segments;
                int b2 = n + segments;
                tris[t++] = a;
                tris[t++] = a2;
                tris[t++] = b;
                tris[t++] = b;
                tris[t++] = a2;
                tris[t++] = b2;
                tris[t++] = a;
                tris[t++] = b;
                tris[t++] = a2;
                tris[t++] = b;
                tris[t++] = b2;
                tris[t++] = a2;
            }
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.colors = colors;
            mesh.triangles = tris;
            return mesh;
        }
    }

    /// <summary>
    /// Gives each solid part of the door hover text from the TownDoor on its root, with a fixed
    /// fallback when none is found.
    /// </summary>
    public class DoorLabel : MonoBehaviour, Hoverable
    {
        private TownDoor _door;

        private void Awake()
        {
            _door = GetComponentInParent<TownDoor>();
        }

        public string GetHoverName()
        {
            return _door != null ? _door.HoverName() : "Town Portal";
        }

        public string GetHoverText()
        {
            return _door != null ? _door.HoverText() : "Town Portal";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }

    /// <summary>
    /// Sits on the door's trigger box; when the local player walks in, it asks the network layer to
    /// use this door.
    /// </summary>
    public class DoorTrigger : MonoBehaviour
    {
        private TownDoor _door;

        private void Awake()
        {
            _door = GetComponentInParent<TownDoor>();
        }

        private void OnTriggerEnter(Collider other)
        {
            if (_door == null || Player.m_localPlayer == null)
            {
                return;
            }
            // The player component may be on the collider's object or a parent, so both are
            // checked.
            Player player = other.GetComponent<Player>();
            if (player == null)
            {
                player = other.GetComponentInParent<Player>();
            }
            // Other players entering on this client are ignored; each client reports only its own
            // player.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }
            Net.RequestTraverse(_door.GetComponent<ZNetView>());
        }
    }

    internal static class Feedback
    {
        /// <summary>
        /// Shows a centered message on this client; does nothing without a local player or text.
        /// </summary>
        public static void ShowLocal(string message, bool denied)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(message))
            {
                return;
            }
            player.Message(MessageHud.MessageType.Center, message, 0, null, false);
        }

        /// <summary>
        /// Sends a message to a peer by session id. Id 0 or no routed RPC only logs it, and this
        /// client's own id shows it locally without a network call.
        /// </summary>
        public static void ToPeer(long peer, string message, bool denied)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            if (peer == 0 || ZRoutedRpc.instance == null)
            {
                Plugin.Log.LogInfo("Town portal: no one to tell: " + message);
                return;
            }
            if (peer == ZDOMan.GetSessionID())
            {
                ShowLocal(message, denied);
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(denied);
            package.Write(message);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "TownPortal_Deny", new object[] { package });
        }

        /// <summary>
        /// Resolves a player id to its peer first; when Net.PeerOfPlayer returns 0 the message is
        /// dropped without a log.
        /// </summary>
        public static void ToPlayer(long playerId, string message, bool denied)
        {
            long peer = Net.PeerOfPlayer(playerId);
            if (peer != 0)
            {
                ToPeer(peer, message, denied);
            }
        }
    }
}
