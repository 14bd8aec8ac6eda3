// Stand-in for Jötunn's content wrappers and configs (Jotunn.Entities, Jotunn.Configs): items cloned from a
// game item, status effects, pieces, translations, and the recipe and piece settings.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        // The clone has its own copy of the item data, so renaming it leaves the base item alone.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig ?? new ItemConfig();
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop != null)
            {
                ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
                shared.m_name = ItemConfig.Name ?? shared.m_name;
                shared.m_description = ItemConfig.Description ?? shared.m_description;
                ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            }
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
        public Recipe Recipe { get; internal set; }
    }

    // There are no mock references to fix here, so fixReference changes nothing.
    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;

        public StatusEffect StatusEffect { get; }
    }

    public class CustomPiece
    {
        // Name and description apply at once; requirements and the table wait for the game's items.
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            PieceConfig = pieceConfig ?? new PieceConfig();
            Piece = piecePrefab.GetComponent<Piece>();
            if (Piece == null)
            {
                Piece = piecePrefab.AddComponent<Piece>();
            }
            Piece.m_name = PieceConfig.Name ?? Piece.m_name;
            Piece.m_description = PieceConfig.Description ?? Piece.m_description;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }
    }

    public class CustomLocalization
    {
        // The game runs in English, so English words go straight into its localization, keyed without "$".
        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            foreach (KeyValuePair<string, string> word in language == "English" ? words : new Dictionary<string, string>())
            {
                Localization.instance.AddWord(word.Key.TrimStart('$'), word.Value);
            }
        }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public static string Workbench => "piece_workbench";
    }

    // A piece table is named by the tool item whose build pieces hold it.
    public static class PieceTables
    {
        public static string Hammer => "Hammer";
    }

    public class RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
    {
        public string Item { get; set; } = item;
        public int Amount { get; set; } = amount;
        public int AmountPerLevel { get; set; } = amountPerLevel;
        public bool Recover { get; set; } = recover;

        // Items are looked up in the game's item list; unknown ones are left out with a warning.
        internal static Piece.Requirement[] Resolve(RequirementConfig[] configs)
        {
            var resolved = new List<Piece.Requirement>();
            foreach (RequirementConfig config in configs)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(config.Item);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Main.Log.LogWarning($"Requirement item {config.Item} was not found.");
                    continue;
                }
                resolved.Add(new Piece.Requirement { m_resItem = drop, m_amount = config.Amount, m_amountPerLevel = config.AmountPerLevel, m_recover = config.Recover });
            }
            return resolved.ToArray();
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(string item, int amount, int amountPerLevel = 0) =>
            Requirements = Requirements.Append(new RequirementConfig(item, amount, amountPerLevel)).ToArray();
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}
