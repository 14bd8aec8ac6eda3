// Stand-in for the host game's user interface: hover and use interfaces, Localization, MessageHud,
// Minimap pins, the Terminal and Console with their commands, ZInput, the Trader and the shop window
// (StoreGui). Nothing is drawn: what the game would show is printed to standard output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

// "$KEY_Use" becomes the word stored under "KEY_Use"; unknown tokens stay, so a missing word shows.
public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
                s_instance.AddGameWords();
            }
            return s_instance;
        }
    }

    private void AddGameWords()
    {
        string[] words =
        {
            "KEY_Use", "E", "KEY_AltPlace", "Left Alt",
            "msg_noteleport", "You can't teleport with some of your items",
            "msg_youdied", "You died", "msg_added", "Added",
            "npc_haldor", "Haldor", "raven_interact", "Trade", "enemy_eikthyr", "Eikthyr",
            "item_amber", "Amber", "item_surtlingcore", "Surtling core", "item_greydwarfeye", "Greydwarf eye",
            "item_leatherscraps", "Leather scraps", "item_deerhide", "Deer hide", "item_coins", "Coins",
            "item_hammer", "Hammer", "item_stone", "Stone", "item_wood", "Wood", "item_copperore", "Copper ore",
            "piece_portal", "Portal", "piece_workbench", "Workbench", "piece_chest_wood", "Chest",
            "piece_chest", "Treasure chest"
        };
        for (int i = 0; i < words.Length; i += 2)
        {
            m_words[words[i]] = words[i + 1];
        }
    }

    public void AddWord(string key, string value) { m_words[key] = value; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        StringBuilder result = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            int end = i + 1;
            while (text[i] == '$' && end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
            {
                end++;
            }
            string word;
            if (end > i + 1 && m_words.TryGetValue(text.Substring(i + 1, end - i - 1), out word))
            {
                result.Append(word);
                i = end;
            }
            else
            {
                result.Append(text[i]);
                i++;
            }
        }
        return result.ToString();
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft = 1, Center = 2
    }

    protected virtual void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        string shown = Localization.instance.Localize(text);
        if (amount > 1)
        {
            shown += " x" + amount;
        }
        System.Console.WriteLine("MESSAGE: " + shown);
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public List<PinData> m_pins = new List<PinData>();
    public MapMode m_mode = MapMode.Small;

    public enum MapMode
    {
        None, Small, Large
    }

    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    protected virtual void Awake() { instance = this; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    // Saved pins go into the player profile's map data, as the game keeps them per world.
    public void SaveMapData()
    {
        // Only the saved pins are copied into the profile. The game's map data also keeps the
        // explored area of the map, and this stub does not keep that.
        List<PinData> saved = Game.instance.GetPlayerProfile().m_mapPins;
        saved.Clear();
        saved.AddRange(m_pins.FindAll(pin => pin.m_save));
    }
}

public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    // Creating a command is what registers it, so callers may discard the instance.
    public class ConsoleCommand
    {
        public string Command;
        private readonly ConsoleEvent m_action;

        /// <summary>
        /// This stub ignores the description and the cheat flag. The game keeps both, so it can
        /// list a command's help and mark it as a cheat.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action(args);
        }
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length
        {
            get { return Args.Length; }
        }

        public string this[int i]
        {
            get { return Args[i]; }
        }
    }

    // The game's own commands; plug-ins add theirs after this runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        KeyCommand("setkey", "Setting global key ", key => ZoneSystem.instance.SetGlobalKey(key));
        KeyCommand("removekey", "Removed global key ", key => ZoneSystem.instance.RemoveGlobalKey(key));
    }

    private static void KeyCommand(string name, string done, Action<string> change)
    {
        new ConsoleCommand(name, "[name]", args =>
        {
            if (args.Length < 2)
            {
                args.Context.AddString("Syntax: " + name + " [name]");
                return;
            }
            change(args[1]);
            args.Context.AddString(done + args[1]);
        }, true);
    }

    /// <summary>
    /// This stub ignores skipAllowedCheck, so any registered command runs. The game can refuse a
    /// cheat command while cheats are off unless that check is skipped.
    /// </summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text ?? "", this);
        ConsoleCommand command;
        if (args.Length == 0)
        {
            return false;
        }
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out command))
        {
            if (!silentFail)
            {
                AddString("Unknown command: " + args[0]);
            }
            return false;
        }
        try
        {
            command.RunAction(args);
        }
        catch (Exception error)
        {
            AddString("Command " + args[0] + " failed: " + error.Message);
        }
        return true;
    }

    public void AddString(string text)
    {
        System.Console.WriteLine("CONSOLE: " + text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    protected virtual void Awake() { instance = this; }

    protected virtual void Start()
    {
        InitTerminal();
    }
}

public class ZInput
{
    public static ZInput instance = new ZInput();

    /// <summary>
    /// This stub passes the name straight to Unity's Input by its axis name. The game's ZInput
    /// looks the name up in its own key bindings first.
    /// </summary>
    public static bool GetButton(string name) { return Input.GetButton(name); }

    public static bool GetButtonDown(string name) { return Input.GetButtonDown(name); }
}

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    // Items gated by a global key are sold only once that key is set in the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> items = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey)
                || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey))
            {
                items.Add(item);
            }
        }
        return items;
    }

    public string GetHoverName() { return m_name; }

    public string GetHoverText()
    {
        return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        StoreGui.instance.Show(this);
        return true;
    }
}

// The shop window: a row per available item, copied from the template row under m_listRoot.
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public Trader m_trader;
    public Transform m_listRoot;
    public GameObject m_listElement;
    public List<GameObject> m_itemList = new List<GameObject>();

    protected virtual void Awake()
    {
        instance = this;
        if (m_listRoot == null)
        {
            m_listRoot = new GameObject("ItemList").transform;
            m_listRoot.SetParent(transform, false);
        }
        if (m_listElement == null)
        {
            // The template row sits inactive under the list, as the game's does.
            m_listElement = new GameObject("ElementTemplate");
            m_listElement.SetActive(false);
            m_listElement.transform.SetParent(m_listRoot, false);
            foreach (string label in new[] { "name", "price" })
            {
                GameObject text = new GameObject(label);
                text.transform.SetParent(m_listElement.transform, false);
                text.AddComponent<TMPro.TextMeshProUGUI>();
            }
        }
    }

    public void Show(Trader trader)
    {
        m_trader = trader;
        FillList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillList()
    {
        foreach (GameObject row in m_itemList)
        {
            Destroy(row);
        }
        m_itemList.Clear();
        foreach (Trader.TradeItem item in m_trader.GetAvailableItems())
        {
            GameObject row = Instantiate(m_listElement, m_listRoot);
            row.SetActive(true);
            string name = Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name);
            Label(row, "name").text = item.m_stack > 1 ? name + " x" + item.m_stack : name;
            Label(row, "price").text = item.m_price.ToString();
            m_itemList.Add(row);
        }
    }

    private static TMPro.TMP_Text Label(GameObject row, string label)
    {
        return row.transform.Find(label).GetComponent<TMPro.TMP_Text>();
    }

    // What the window shows, one "<item name>: <price>" line per row.
    public List<string> Rows()
    {
        List<string> rows = new List<string>();
        foreach (GameObject row in m_itemList)
        {
            rows.Add(Label(row, "name").text + ": " + Label(row, "price").text);
        }
        return rows;
    }
}
