// The start: does the host's part and no more. It loads the plug-in as BepInEx does, builds a small
// world on the stand-in game, runs the game's frames and takes a player's actions as typed lines,
// from the files named on the command line and then from standard input (see the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Runs a scripted session against the OdinsReclaim plug-in. Main feeds each line of each named
/// file, in argument order, and then each line of standard input through one Host, printing what
/// Host.Run captured. Host adds the plug-in component once to a static loader object and builds
/// each world as children of one static root. Each command line is split into words and dispatched
/// by Do, which ends most commands with one frame of Update calls. Run captures Console output for
/// the line, and Shown then adds new centre messages and any change to the message strip.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // One Host serves the whole session, so a world built by the files is still there for the
        // typed lines.
        var host = new Host();
        foreach (string file in args)
            foreach (string line in File.ReadAllLines(file)) System.Console.Write(host.Run(line));
        string typed;
        while ((typed = System.Console.ReadLine()) != null) System.Console.Write(host.Run(typed));
        // Reached once ReadLine returns null at the end of standard input.
        Host.Unload();
    }
}

public class Host
{
    /// <summary>
    /// Frame sends Update to this object, so frames need the plug-in loaded; Unload destroys it.
    /// </summary>
    static GameObject s_loader;
    static OdinsReclaim.Plugin s_plugin;

    public Player Player;
    public Container Chest;
    public InventoryGui Gui;
    /// <summary>
    /// Static root of the current world: Add parents objects here, so destroying it removes the
    /// whole previous world.
    /// </summary>
    static GameObject s_world;
    RectTransform m_canvas;
    /// <summary>
    /// Stations by the name given to the station command; the count also spaces out their
    /// positions.
    /// </summary>
    readonly Dictionary<string, CraftingStation> m_stations = new Dictionary<string, CraftingStation>();
    /// <summary>
    /// Last strip text printed, so an unchanged strip is not printed again; it is null while the
    /// strip is hidden, so the same text shown again after hiding prints again.
    /// </summary>
    string m_lastStrip;

    /// <summary>
    /// Needs the plug-in loaded: after Unload, s_plugin is null.
    /// </summary>
    public static ConfigFile Config => s_plugin.Config;

    /// Loads the plug-in once (as BepInEx does, by adding its component), then makes a new world.
    public Host()
    {
        // Unity's bool test is false for null or destroyed objects, so the plug-in is added only
        // once per process, however many Hosts are made.
        if (!s_plugin)
        {
            s_loader = new GameObject("BepInEx_Manager");
            s_plugin = s_loader.AddComponent<OdinsReclaim.Plugin>();
        }
        NewWorld();
    }

    /// Unloads the plug-in, as the game does when it quits.
    public static void Unload()
    {
        Object.Destroy(s_loader);
        s_plugin = null;
    }

    void NewWorld()
    {
        // Loose ItemDrops are not under the world root, so they are destroyed separately.
        if (s_world) Object.Destroy(s_world);
        foreach (ItemDrop d in ItemDrop.s_instances.ToArray()) Object.Destroy(d.gameObject);
        // Each entry's DefaultValue is read by reflection and written back, so a value changed
        // with set does not carry into the next world.
        foreach (ConfigEntryBase e in Config.Values) e.BoxedValue = e.GetType().GetProperty("DefaultValue").GetValue(e);
        Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin = true; // the host of a single-player world
        s_world = new GameObject("World");
        Add<ObjectDB>("ObjectDB");
        Add<ZNetScene>("ZNetScene");
        Add<MessageHud>("MessageHud");
        Player = Add<Player>("Player");
        // Canvas pinned at the origin with a 1920 by 1080 size; the panels made by Stretched fill
        // it.
        m_canvas = (RectTransform)new GameObject("GUI", typeof(RectTransform), typeof(Canvas)).transform;
        m_canvas.SetParent(s_world.transform, false);
        m_canvas.anchorMin = m_canvas.anchorMax = m_canvas.pivot = Vector2.zero;
        m_canvas.sizeDelta = new Vector2(1920f, 1080f);
        Gui = Stretched("InventoryGui").AddComponent<InventoryGui>();
        Stretched("UnifiedPopup").AddComponent<UnifiedPopup>();
    }

    /// <summary>
    /// Parenting to the world root ties the object's life to the world.
    /// </summary>
    T Add<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_world.transform, false);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Anchors from 0 to 1 with a zero sizeDelta make the panel exactly cover the canvas.
    /// </summary>
    GameObject Stretched(string name)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(m_canvas, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        return rt.gameObject;
    }

    /// One frame of the game: the plug-in's and the inventory screen's Update.
    void Frame(float seconds = 0.02f)
    {
        // SendMessage calls Update by name on the objects' components: the plug-in first, then the
        // inventory screen.
        s_loader.SendMessage("Update");
        Gui.gameObject.SendMessage("Update");
        // Time and input move on only after both Updates have read them.
        Time.Advance(seconds);
        ZInput.NextFrame();
    }

    /// Runs lines, and gives back what the player would see (with the log lines).
    public string Run(params string[] lines)
    {
        // Everything written to the console during these lines, log lines included, lands in
        // output; finally restores the old writer even when an exception escapes.
        TextWriter old = System.Console.Out;
        var output = new StringWriter();
        System.Console.SetOut(output);
        try
        {
            foreach (string line in lines)
            {
                // Blank lines are dropped without an echo; lines starting with # are echoed but
                // not run.
                if (string.IsNullOrWhiteSpace(line)) continue;
                output.WriteLine("> " + line.Trim());
                if (line.TrimStart().StartsWith("#")) continue;
                // Words are quoted runs (quotes dropped, spaces kept) or runs of non-space; set "A
                // b" K 3 gives set, A b, K, 3. A failure prints its message (the inner one when
                // present) after "! " and the next line still runs.
                try { Do(Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList()); }
                catch (Exception e) { output.WriteLine("! " + (e.InnerException ?? e).Message); }
                // Runs after failed lines too, so messages raised before the failure still show.
                Shown();
            }
        }
        finally { System.Console.SetOut(old); }
        return output.ToString();
    }

    // The centre messages and the message strip above the inventory, when they change.
    void Shown()
    {
        // Cleared after printing so each message appears once.
        foreach (string m in MessageHud.instance.m_shown) System.Console.WriteLine(m);
        MessageHud.instance.m_shown.Clear();
        // Find with a plain name searches only the canvas's direct children.
        Transform strip = m_canvas.Find("OdinsReclaim_Banner");
        string text = strip && strip.gameObject.activeSelf ? strip.GetComponentInChildren<TMPro.TMP_Text>().text : null;
        if (text != null && text != m_lastStrip) System.Console.WriteLine("[strip] " + text);
        m_lastStrip = text;
    }

    /// <summary>
    /// Value of the first word of the form key=value, key matched without case; stack=5 gives "5"
    /// for key stack, and def when no word matches.
    /// </summary>
    static string Opt(List<string> a, string key, string def = null) =>
        a.FirstOrDefault(t => t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))?.Substring(key.Length + 1) ?? def;

    /// <summary>
    /// A non-numeric value throws, which Run reports for the line.
    /// </summary>
    static int Int(List<string> a, string key, int def) => int.Parse(Opt(a, key, def.ToString()));

    ItemDrop Prefab(string name) => ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() ?? throw new Exception("no item " + name);

    CraftingStation Station(string name) => m_stations.TryGetValue(name, out CraftingStation s) ? s : throw new Exception("no station " + name);

    /// <summary>
    /// "3,1" gives (3,1); a word without a comma throws.
    /// </summary>
    static Vector2i Pos(string text)
    {
        string[] xy = text.Split(',');
        return new Vector2i(int.Parse(xy[0]), int.Parse(xy[1]));
    }

    /// <summary>
    /// The chest only when word i is "chest"; otherwise the player's inventory.
    /// </summary>
    Inventory Inv(List<string> a, int i) => a.Count > i && a[i] == "chest" ? Chest.GetInventory() : Player.GetInventory();

    ItemDrop.ItemData At(List<string> a, int i)
    {
        // The position is the word after "chest" when present: for enchant chest 2,0 3 with i = 1
        // it reads "2,0".
        Vector2i p = Pos(a[a.Count > i && a[i] == "chest" ? i + 1 : i]);
        return Inv(a, i).GetItemAt(p.x, p.y) ?? throw new Exception("nothing at " + p);
    }

    void Do(List<string> a)
    {
        // Never empty: Run skips blank lines.
        switch (a[0])
        {
            // ---- The world ----
            case "item":
            {
                // item Prefab "Display name" Type, then stack=, quality=, skill=, food= and the
                // word quest.
                var go = new GameObject(a[1]);
                var drop = go.AddComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                // The token is "$item_" plus the lower-cased prefab name, mapped to the display
                // name.
                s.m_name = "$item_" + a[1].ToLowerInvariant();
                Localization.instance.AddWord(s.m_name, a[2]);
                s.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(a[3], true);
                s.m_maxStackSize = Int(a, "stack", 1);
                s.m_maxQuality = Int(a, "quality", 1);
                s.m_skillType = Enum.Parse<Skills.SkillType>(Opt(a, "skill", "None"), true);
                s.m_food = Int(a, "food", 0);
                s.m_questItem = a.Contains("quest");
                s.m_description = "A " + a[2].ToLowerInvariant() + ".";
                // The prefab is its own drop prefab.
                drop.m_itemData.m_dropPrefab = go;
                ObjectDB.instance.m_items.Add(go);
                break;
            }
            case "station":
            {
                CraftingStation st = Add<CraftingStation>(a[1]);
                st.m_name = "$piece_" + a[1].ToLowerInvariant();
                Localization.instance.AddWord(st.m_name, a[2]);
                // Any value other than yes turns the craft tab off.
                st.m_hasCraftTab = Opt(a, "craftTab", "yes") == "yes";
                // Each new station stands 100 units further along x than the last: the first at
                // 100, the second at 200.
                st.transform.position = new Vector3(100f * (m_stations.Count + 1), 0f, 0f);
                m_stations[a[1]] = st;
                break;
            }
            case "recipe":
            {
                var r = new Recipe { name = "Recipe_" + a[1], m_item = Prefab(a[1]), m_amount = Int(a, "amount", 1) };
                // A station named here must already exist, or Station throws.
                r.m_craftingStation = Opt(a, "station") is string st ? Station(st) : null;
                r.m_minStationLevel = Int(a, "level", 1);
                r.m_enabled = !a.Contains("off");
                r.m_requireOnlyOneIngredient = a.Contains("oneof");
                // Ingredients are the words after the item that hold ':' but no '=': Wood:4/2
                // gives 4 Wood plus 2 per level, and Wood:4 gives 0 per level.
                r.m_resources = a.Skip(2).Where(t => t.Contains(':') && !t.Contains('=')).Select(t =>
                {
                    string[] p = t.Split(':', '/');
                    return new Piece.Requirement { m_resItem = Prefab(p[0]), m_amount = int.Parse(p[1]), m_amountPerLevel = p.Length > 2 ? int.Parse(p[2]) : 0 };
                }).ToArray();
                ObjectDB.instance.m_recipes.Add(r);
                break;
            }
            case "smelter":
            {
                Smelter sm = Add<Smelter>(a[1]);
                // Each word after the name is From:To, both existing item prefabs.
                foreach (string[] p in a.Skip(2).Select(t => t.Split(':')))
                    sm.m_conversion.Add(new Smelter.ItemConversion { m_from = Prefab(p[0]), m_to = Prefab(p[1]) });
                ZNetScene.instance.m_prefabs.Add(sm.gameObject);
                break;
            }
            case "plant": // plant <piece> <seed> <crop>: a piece the cultivator plants
            {
                ItemDrop.ItemData.SharedData cultivator = Prefab("Cultivator").m_itemData.m_shared;
                // The piece table is made with the first plant command and reused after.
                if (!cultivator.m_buildPieces) cultivator.m_buildPieces = Add<PieceTable>("Cultivator_pieces");
                Piece piece = Add<Piece>(a[1]);
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = Prefab(a[2]) } };
                Pickable grown = Add<Pickable>(a[1] + "_grown");
                grown.m_itemPrefab = Prefab(a[3]).gameObject;
                piece.gameObject.AddComponent<Plant>().m_grownPrefabs = new[] { grown.gameObject };
                cultivator.m_buildPieces.m_pieces.Add(piece.gameObject);
                break;
            }
            case "know":
                // Known recipes are stored by the item's name token, not its prefab name.
                foreach (string item in a.Skip(1)) Player.m_knownRecipes.Add(Prefab(item).m_itemData.m_shared.m_name);
                break;
            case "give":
            case "put":
            {
                Inventory inv = a[0] == "give" ? Player.GetInventory() : Chest.GetInventory();
                ItemDrop prefab = Prefab(a[1]);
                // The stack, quality and flags set next go on the clone, not on the prefab's data.
                ItemDrop.ItemData d = prefab.m_itemData.Clone();
                d.m_stack = Int(a, "stack", 1);
                d.m_quality = Int(a, "quality", 1);
                d.m_durability = d.GetMaxDurability();
                d.m_equipped = a.Contains("equipped");
                // at=x,y places the item in that slot; without it AddItem picks the spot.
                bool added = Opt(a, "at") is string at ? inv.AddItem(d, Pos(at)) : inv.AddItem(d);
                if (!added) throw new Exception("no room for " + a[1]);
                break;
            }
            case "chest": // chest <prefab> [width height]
            {
                // Only one chest exists: a new one replaces the old.
                if (Chest) Object.Destroy(Chest.gameObject);
                Chest = Add<Container>(a[1]);
                Chest.m_name = a[1];
                // The size is set only when both width and height are given.
                if (a.Count > 3) { Chest.m_width = int.Parse(a[2]); Chest.m_height = int.Parse(a[3]); }
                Chest.transform.position = Player.transform.position;
                break;
            }
            case "enchant": // enchant [chest] x,y rarity
                // The rarity is always the last word; At reads the slot, with or without "chest".
                EpicLoot.API.Enchant(At(a, 1), int.Parse(a[a.Count - 1]));
                break;
            case "enchantcost": // enchantcost rarity Item:amount...
                // The rarity comes first, then Item:amount pairs, each set separately.
                foreach (string[] p in a.Skip(2).Select(t => t.Split(':'))) EpicLoot.API.SetEnchantCost(int.Parse(a[1]), p[0], int.Parse(p[1]));
                break;
            case "admin":
                Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin = a[1] == "yes";
                break;
            case "set": // set "section" "key" value
                // Words after the key are joined with single spaces to form the serialized value.
                Config[a[1], a[2]].SetSerializedValue(string.Join(" ", a.Skip(3)));
                break;

            // ---- Where the player stands ----
            case "at": // at <station> [level=N]
            {
                CraftingStation st = Station(a[1]);
                // Without level= the station keeps its current level.
                st.m_level = Int(a, "level", st.m_level);
                Player.transform.position = st.transform.position;
                Player.m_currentStation = st;
                break;
            }
            case "near":
                // Five units beside the station, but with no current station.
                Player.transform.position = Station(a[1]).transform.position + new Vector3(5f, 0f, 0f);
                Player.m_currentStation = null;
                break;
            case "away":
                // Far from every station, which stand on the x axis.
                Player.transform.position = new Vector3(0f, 0f, 5000f);
                Player.m_currentStation = null;
                break;

            // ---- Screens and input ----
            case "open":
                // Any second word opens the screen with the chest.
                Gui.Show(a.Count > 1 ? Chest : null);
                break;
            case "close":
                Gui.Hide();
                break;
            case "newscreen": // the inventory screen built again, as when the game loads a world
                // The new screen's Awake runs again, as on a world load.
                Object.Destroy(Gui.gameObject);
                Gui = Stretched("InventoryGui").AddComponent<InventoryGui>();
                break;
            case "click":
            case "rclick":
            {
                bool right = a[0] == "rclick";
                // The button is held through one frame after the click is delivered, so that
                // frame's Update sees it down.
                ZInput.pointerPosition = Target(a);
                ZInput.Press(right ? KeyCode.Mouse1 : KeyCode.Mouse0);
                var click = new PointerEventData { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left, position = ZInput.pointerPosition };
                Under<IPointerClickHandler>(click.position)?.OnPointerClick(click);
                Frame();
                ZInput.Release(right ? KeyCode.Mouse1 : KeyCode.Mouse0);
                break;
            }
            case "hover":
                ZInput.pointerPosition = Target(a);
                break;
            case "down":
            case "up":
            {
                // Left unless the second word is right or middle.
                KeyCode button = a.Count > 1 && a[1] == "right" ? KeyCode.Mouse1 : a.Count > 1 && a[1] == "middle" ? KeyCode.Mouse2 : KeyCode.Mouse0;
                if (a[0] == "down") ZInput.Press(button); else ZInput.Release(button);
                break;
            }
            case "press": // press Key[+Key...]: down for one frame, then up
            {
                // Keys joined by +, names without case: press LeftShift+Delete holds both for one
                // frame.
                KeyCode[] keys = a[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
                foreach (KeyCode k in keys) ZInput.Press(k);
                Frame();
                foreach (KeyCode k in keys) ZInput.Release(k);
                break;
            }
            case "hold":
                ZInput.Press(Enum.Parse<KeyCode>(a[1], true));
                break;
            case "release":
                ZInput.Release(Enum.Parse<KeyCode>(a[1], true));
                break;
            case "drag": // drag <target> dx,dy
            {
                // The target is every word except the final dx,dy.
                Vector2 from = Target(a.Take(a.Count - 1).ToList());
                string[] d = a[a.Count - 1].Split(',');
                var e = new PointerEventData { position = from, delta = new Vector2(float.Parse(d[0]), float.Parse(d[1])) };
                Under<IBeginDragHandler>(from)?.OnBeginDrag(e);
                Under<IDragHandler>(from)?.OnDrag(e);
                // The end of the drag is looked up at the point where it ends.
                Under<IEndDragHandler>(from + e.delta)?.OnEndDrag(e);
                break;
            }
            case "wait":
                // Quarter-second frames until the time is used up: wait 1 runs 4 frames, wait 0.3
                // runs 2.
                for (float t = float.Parse(a[1]); t > 0f; t -= 0.25f) Frame(0.25f);
                break;

            // ---- Looking ----
            case "look":
                Grid(Gui.m_playerGrid, Player.GetInventory(), "inventory");
                if (Chest) Grid(Gui.m_containerGrid, Chest.GetInventory(), "chest " + Chest.m_name);
                // Looking commands return early and run no frame.
                return;
            case "screen":
                foreach (Component c in m_canvas.GetComponentsInChildren<Component>())
                {
                    if (c is Button b) System.Console.WriteLine("  [" + b.name + "]" + (b.interactable ? "" : " (off)"));
                    else if (c is TMPro.TMP_Text t && t.text.Length > 0) System.Console.WriteLine("  " + t.transform.parent.name + "/" + t.name + ": " + t.text.Replace("\n", "\n    "));
                }
                return;
            case "tooltip": // tooltip [chest] x,y
                ZInput.pointerPosition = Target(a);
                System.Console.WriteLine(At(a, 1).GetTooltip());
                return;
            case "ground":
                foreach (ItemDrop d in ItemDrop.s_instances)
                    System.Console.WriteLine("  " + Localization.instance.Localize(d.m_itemData.m_shared.m_name) + " x" + d.m_itemData.m_stack);
                return;
            default:
                throw new Exception("unknown command " + a[0]);
        }
        // Every command that breaks out of the switch ends with one frame.
        Frame();
    }

    // The centre of a slot ("x,y" or "chest x,y") or of a button, by its name or its label.
    Vector2 Target(List<string> a)
    {
        RectTransform rt;
        // A slot when the second word is "chest" or starts with a digit; anything else is a
        // button.
        if (a.Count > 1 && (a[1] == "chest" || char.IsDigit(a[1][0])))
        {
            InventoryGrid grid = a[1] == "chest" ? Gui.m_containerGrid : Gui.m_playerGrid;
            Vector2i p = Pos(a[a[1] == "chest" ? 2 : 1]);
            // Inactive elements count too; First throws when no element has that position.
            rt = grid.GetComponentsInChildren<InventoryElement>(true).First(e => e.Position.x == p.x && e.Position.y == p.y).GetElementRectTransform();
        }
        else
        {
            string name = string.Join(" ", a.Skip(1));
            // The last match is taken, the topmost as drawn; name or label is compared without
            // case.
            rt = (RectTransform)m_canvas.GetComponentsInChildren<Button>().LastOrDefault(b => b.name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || b.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text.Equals(name, StringComparison.OrdinalIgnoreCase)))?.transform
                ?? throw new Exception("no button " + name + " on the screen");
        }
        // The rect's centre in local terms, added to the transform's position.
        return (Vector2)rt.position + rt.rect.center;
    }

    // The topmost handler under the pointer (the last one drawn), as the event system finds it.
    T Under<T>(Vector2 at) where T : class =>
        m_canvas.GetComponentsInChildren<T>().LastOrDefault(h =>
        {
            // Cast through object, as T is only known to be a class.
            var rt = (RectTransform)((Component)(object)h).transform;
            // The pointer is moved into the element's local space before the rect test.
            return rt.rect.Contains(rt.InverseTransformPoint(at));
        });

    static void Grid(InventoryGrid grid, Inventory inv, string title)
    {
        System.Console.WriteLine("  " + title + ":");
        // Listed by row, then by column within a row.
        foreach (ItemDrop.ItemData d in inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
        {
            InventoryElement e = grid.GetComponentsInChildren<InventoryElement>().FirstOrDefault(x => x.Position.x == d.m_gridPos.x && x.Position.y == d.m_gridPos.y);
            // A slot is marked when its element has an active mark child.
            Transform mark = e ? e.transform.Find("OdinsReclaim_Mark") : null;
            System.Console.WriteLine("    " + d.m_gridPos + " " + Localization.instance.Localize(d.m_shared.m_name) + (d.m_stack > 1 ? " x" + d.m_stack : "")
                + (d.m_quality > 1 ? " q" + d.m_quality : "") + (d.m_equipped ? " (equipped)" : "") + (mark && mark.gameObject.activeSelf ? " [marked]" : ""));
        }
    }
}
