// Stand-in for Valheim (not on this machine): items, inventories, players, crafting stations,
// recipes and the data the mod reads, with only the members that OdinsReclaim calls and the host
// needs to build a small world. No networking, physics or rendering.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => x + "," + y;
}

public static class Game
{
    public static int m_worldLevel;
}

public static class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

/// Words for the "$token" names that items and stations carry; unknown tokens stay as they are.
public class Localization
{
    public static Localization instance { get; } = new Localization();
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_words[key.TrimStart('$')] = value;

    /// <summary>
    /// An unknown token is left as written in this stub, unlike Valheim, which shows the bare word
    /// in square brackets.
    /// </summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting, Crossbows }
}

public class ItemDrop : MonoBehaviour
{
    /// What lies on the ground.
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket,
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_questItem;
            public float m_food, m_foodStamina, m_foodEitr;
            public Skills.SkillType m_skillType;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, int stackOverride = -1)
        {
            // This stub builds only a few plain English lines; the game's tooltip is a longer
            // localized text with the item's stats.
            string text = item.m_shared.m_description;
            if (item.m_shared.m_maxQuality > 1) text += "\nQuality: " + qualityLevel;
            if (item.m_shared.m_maxStackSize > 1) text += "\nStack: " + (stackOverride >= 0 ? stackOverride : item.m_stack) + "/" + item.m_shared.m_maxStackSize;
            if (!string.IsNullOrEmpty(item.m_crafterName)) text += "\nCrafted by: " + item.m_crafterName;
            return text.TrimStart('\n');
        }
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // This stub builds a bare GameObject named after the prefab and ignores the rotation; the
        // game instantiates the item's drop prefab instead.
        var go = new GameObject(item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name);
        go.transform.position = position;
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        s_instances.Add(drop);
        return drop;
    }

    void OnDestroy() => s_instances.Remove(this);
}

public class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;

    /// Room left on the stacks of that item already here.
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int free = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel) free += Mathf.Max(0, i.m_shared.m_maxStackSize - i.m_stack);
        return free;
    }

    Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    /// Tops up stacks of the same item first, then takes a free slot. What doesn't fit stays in item.m_stack.
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (item.m_stack <= 0) return true;
            if (!Stacks(i, item)) continue;
            int move = Mathf.Min(item.m_shared.m_maxStackSize - i.m_stack, item.m_stack);
            if (move <= 0) continue;
            i.m_stack += move;
            item.m_stack -= move;
        }
        if (item.m_stack <= 0) return true;
        Vector2i? slot = FindEmptySlot();
        if (slot == null) return false;
        item.m_gridPos = slot.Value;
        m_inventory.Add(item);
        return true;
    }

    /// Into that slot when it is free, or onto the same item there.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            return true;
        }
        if (!Stacks(there, item) || there.m_stack + item.m_stack > item.m_shared.m_maxStackSize) return false;
        there.m_stack += item.m_stack;
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == name) n += i.m_stack;
        return n;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0) return;
            if (i.m_shared.m_name != name) continue;
            int take = Mathf.Min(amount, i.m_stack);
            RemoveItem(i, take);
            amount -= take;
        }
    }

    public override string ToString() => m_name;
}

public class EffectList
{
    /// <summary>
    /// This stub spawns nothing and returns an empty array; the game's EffectList instantiates its
    /// effect prefabs at the given place.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => new GameObject[0];
}

public class CraftingStation : MonoBehaviour
{
    static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public bool m_hasCraftTab = true;
    public float m_rangeBuild = 20f;
    public int m_level = 1;
    public EffectList m_craftItemDoneEffects = new EffectList();

    void Awake() => s_allStations.Add(this);
    void OnDestroy() => s_allStations.Remove(this);

    public int GetLevel() => m_level;

    bool InRange(Vector3 point) => gameObject.activeInHierarchy && Vector3.Distance(transform.position, point) <= m_rangeBuild;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        s_allStations.Find(s => s.m_name == name && s.InRange(point));

    public static CraftingStation GetCraftingStation(Vector3 point) => s_allStations.Find(s => s.InRange(point));
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        /// Crafting (level 1) costs m_amount; each upgrade to a level costs the per-level amount once per level above 1.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation ? m_craftingStation : quality > 1 ? m_repairStation : null;

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, null, m_width, m_height);
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    /// Equip and unequip happen at once here, so there is no queued action to drop.
    public void RemoveEquipAction(ItemDrop.ItemData item) { }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null) item.m_equipped = false;
    }

    static bool Equipable(ItemDrop.ItemData.ItemType t) => t != ItemDrop.ItemData.ItemType.Material && t != ItemDrop.ItemData.ItemType.Consumable
        && t != ItemDrop.ItemData.ItemType.Misc && t != ItemDrop.ItemData.ItemType.Trophy && t != ItemDrop.ItemData.ItemType.Fish
        && t != ItemDrop.ItemData.ItemType.AmmoNonEquipable && t != ItemDrop.ItemData.ItemType.Customization;

    /// What a right-click on an item in the inventory does: eat it, or equip and unequip it.
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        // This stub simply removes one consumable; the game's eating first checks the food slots
        // and then applies the food.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return inventory.RemoveItem(item, 1);
        if (!Equipable(item.m_shared.m_itemType)) return false;
        if (item.m_equipped) UnequipItem(item);
        else
        {
            foreach (ItemDrop.ItemData other in inventory.GetAllItems())
                if (other.m_equipped && other.m_shared.m_itemType == item.m_shared.m_itemType) other.m_equipped = false;
            item.m_equipped = true;
        }
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public long m_playerID = 1;
    public string m_playerName = "Player";
    public CraftingStation m_currentStation;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    void Awake() => m_localPlayer = this;

    void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // The amount and icon are dropped here; the game's Player.Message passes them on to the
        // HUD.
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    /// The known recipes that can be made here (with no station, only those that need none).
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        foreach (Recipe r in ObjectDB.instance.m_recipes)
        {
            if (!r.m_enabled || !r.m_item || !IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name)) continue;
            if (!r.m_craftingStation || (m_currentStation && m_currentStation.m_name == r.m_craftingStation.m_name))
                available.Add(r);
        }
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        CraftingStation need = recipe.GetRequiredStation(qualityLevel);
        if (need && !(m_currentStation && m_currentStation.m_name == need.m_name && m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel)))
            return false;
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req.m_resItem && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel)) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement req in requirements)
            if (req.m_resItem) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel));
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

/// The centre and corner messages; the host shows them to the player.
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();

    void Awake() => instance = this;

    /// <summary>
    /// This stub only keeps the text, tagged with where it would appear, and nothing is drawn; the
    /// game shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => m_shown.Add((type == MessageType.Center ? "[centre] " : "[corner] ") + text);
}

/// The game's console, chat, text input and menu: open only when the host opens them.
public class Console : MonoBehaviour
{
    public static bool m_open;
    public static bool IsVisible() => m_open;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public class TextInput : MonoBehaviour
{
    public static bool m_open;
    public static bool IsVisible() => m_open;
}

public class Menu : MonoBehaviour
{
    public static bool m_open;
    public static bool IsVisible() => m_open;
}

/// The keys and mouse buttons the host presses: down for the frame in which they went down, held until released.
public static class ZInput
{
    static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

    public static Vector3 pointerPosition { get; set; }

    public static void Press(KeyCode key)
    {
        if (s_held.Add(key)) s_down.Add(key);
    }

    public static void Release(KeyCode key) => s_held.Remove(key);

    /// A new frame: what went down in the last one is now only held.
    public static void NextFrame() => s_down.Clear();

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_down.Contains(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key);
    public static bool GetMouseButtonDown(int button) => s_down.Contains(KeyCode.Mouse0 + button);
    public static bool GetMouseButton(int button) => s_held.Contains(KeyCode.Mouse0 + button);
}
