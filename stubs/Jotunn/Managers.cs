// Stand-in for Jötunn's content managers (Jotunn.Managers): prefabs under a hidden container, items with
// their recipes, status effects, hammer pieces and translations, put into the host game.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly List<GameObject> _added = new List<GameObject>();
        private GameObject _container;

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable() => SafeEvents.Raise(OnVanillaPrefabsAvailable, Main.Log);

        // Prefabs live under this inactive object, so their behaviours do not wake until instantiated.
        public GameObject PrefabContainer
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Prefabs");
                    _container.SetActive(false);
                }
                return _container;
            }
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = Cache.GetPrefab<GameObject>(baseName);
            if (original == null)
            {
                Main.Log.LogWarning($"Could not clone {baseName} as {name}: there is no such prefab.");
                return null;
            }
            GameObject clone = Object.Instantiate(original, PrefabContainer.transform);
            clone.name = name;
            return clone;
        }

        // The object goes under the container before anything is added, so nothing on it wakes.
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(PrefabContainer.transform, false);
            if (addZNetView)
            {
                prefab.AddComponent<ZNetView>().m_persistent = true;
            }
            prefab.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 1f);
            return prefab;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null || _added.Contains(prefab))
            {
                return;
            }
            _added.Add(prefab);
            Main.WhenGameReady(() => ZNetScene.instance.AddPrefab(prefab));
        }

        public static class Cache
        {
            // Objects come from the scene's prefabs, then the item list, then prefabs added here.
            public static T GetPrefab<T>(string name) where T : Object
            {
                // Apart from a Shader, this stub only ever finds a GameObject, looked up among the
                // scene's prefabs, the item list and the prefabs added here, so any other asset
                // type gives null. Jötunn's cache searches every loaded object of the requested
                // type.
                if (typeof(T) == typeof(Shader))
                {
                    return Shader.Find(name) as T;
                }
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null && ObjectDB.instance != null)
                {
                    prefab = ObjectDB.instance.GetItemPrefab(name);
                }
                return (prefab != null ? prefab : Instance._added.Find(p => p != null && p.name == name)) as T;
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemDrop == null)
            {
                return false;
            }
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            Main.WhenGameReady(() => Register(customItem));
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            Main.WhenGameReady(() => ObjectDB.instance.m_StatusEffects.Add(customStatusEffect.StatusEffect));
            // This stub always returns true, with no check for null or a repeat, while Jötunn's
            // manager returns false for a status effect it cannot add.
            return true;
        }

        // The item joins the item list; a recipe only when its config is enabled.
        private static void Register(CustomItem item)
        {
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ItemConfig config = item.ItemConfig;
            if (!config.Enabled)
            {
                return;
            }
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.ItemPrefab.name;
            recipe.m_item = item.ItemDrop;
            recipe.m_amount = config.Amount;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = config.MinStationLevel;
            recipe.m_resources = RequirementConfig.Resolve(config.Requirements);
            GameObject station = string.IsNullOrEmpty(config.CraftingStation) ? null : PrefabManager.Cache.GetPrefab<GameObject>(config.CraftingStation);
            recipe.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            ObjectDB.instance.m_recipes.Add(recipe);
            item.Recipe = recipe;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            Main.WhenGameReady(() => Register(customPiece));
            return true;
        }

        // Requirements resolve once the items exist; the piece joins the build table held by the tool item.
        private static void Register(CustomPiece piece)
        {
            PieceConfig config = piece.PieceConfig;
            if (config.Requirements.Length > 0)
            {
                piece.Piece.m_resources = RequirementConfig.Resolve(config.Requirements);
            }
            GameObject tool = config.PieceTable != null ? ObjectDB.instance.GetItemPrefab(config.PieceTable) : null;
            ItemDrop drop = tool != null ? tool.GetComponent<ItemDrop>() : null;
            PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
            if (table == null)
            {
                Main.Log.LogWarning($"Piece table {config.PieceTable} for {piece.PiecePrefab.name} was not found.");
            }
            else if (!table.m_pieces.Contains(piece.PiecePrefab))
            {
                table.m_pieces.Add(piece.PiecePrefab);
            }
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;
    }
}
