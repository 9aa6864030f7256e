/*
 * Declares and binds the mod's settings, splitting them into server-synced entries (through
 * Jotunn's BindConfig with the synced flag) and local client entries, and turns the list-style
 * text settings into lazily built caches. Bind must run before any query method, because every
 * query reads the ConfigEntry fields it fills. Each cached setting's SettingChanged handler sets
 * its cache back to null, so the next query reparses the new text. Exclusion, allow-list and
 * chest-rule checks match items by name or group through Groups, and RateFor picks a per-item
 * rate. Small helpers name keys for display and detect a shortcut press through ZInput.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;
using UnityEngine;

namespace OdinsReclaim
{
    internal static class Settings
    {
        internal static ConfigEntry<float> Rate;
        internal static ConfigEntry<string> RateOverrides;
        internal static ConfigEntry<string> ExcludeItems;
        internal static ConfigEntry<string> ExcludeStations;
        internal static ConfigEntry<bool> AllowUnknownRecipes;
        internal static ConfigEntry<bool> AtLeastOne;
        internal static ConfigEntry<bool> ProtectEnchanted;
        internal static ConfigEntry<bool> NeedStationLevel;
        internal static ConfigEntry<float> StackRateCap;
        internal static ConfigEntry<string> AlwaysAllow;
        internal static ConfigEntry<string> CustomGroups;
        internal static ConfigEntry<bool> NeedStation;
        internal static ConfigEntry<bool> EpicLootRefund;
        internal static ConfigEntry<bool> ApplyCrafter;

        /// <summary>
        /// Appended to the description of every setting that accepts group names, so the written
        /// config file lists the group names next to those settings.
        /// </summary>
        private const string GroupNote = " Groups: All, Food, Potion, Fish, Swords, Axes, Clubs, Knives, Pickaxes, Polearms, Spears, Bows, Crossbows, Shields, Armor, Helmets, Ammunition, Utilities, Trinkets, Tools, Equipment, Trophy, Boss Trophy, Materials, Ores, Metals, Woods, Seeds, Crops, Miscellaneous, Customizations, and your custom groups.";

        internal static ConfigEntry<bool> TabEnabled;
        internal static ConfigEntry<bool> TabHideEquipped;
        internal static ConfigEntry<bool> TabHideHotbar;
        internal static ConfigEntry<Vector2> TabOffset;

        internal static ConfigEntry<bool> ChestEnabled;
        internal static ConfigEntry<Vector2> ChestButtonPos;
        internal static ConfigEntry<bool> ChestSingleOnly;
        internal static ConfigEntry<string> ChestRules;

        internal static ConfigEntry<bool> KeyEnabled;
        internal static ConfigEntry<bool> KeyAdminsOnly;
        internal static ConfigEntry<float> KeyRate;
        internal static ConfigEntry<bool> KeyRefundUnknown;
        internal static ConfigEntry<KeyboardShortcut> KeyShortcut;

        internal static ConfigEntry<bool> TrashEnabled;
        internal static ConfigEntry<KeyCode> TrashHoldKey;
        internal static ConfigEntry<KeyCode> TrashDeleteKey;
        internal static ConfigEntry<Color> TrashColor;

        internal static ConfigEntry<bool> TrashCanEnabled;
        internal static ConfigEntry<bool> TrashCanConfirm;
        internal static ConfigEntry<Vector2> TrashCanOffset;

        internal static ConfigEntry<int> UndoSeconds;
        internal static ConfigEntry<KeyboardShortcut> UndoShortcut;

        internal static ConfigEntry<bool> ShowReasons;
        internal static ConfigEntry<bool> TooltipYield;
        internal static ConfigEntry<bool> LogActions;
        internal static ConfigEntry<Vector2> BannerOffset;

        internal static ConfigEntry<bool> ShowKeyHints;
        internal static ConfigEntry<Vector2> KeyHintsOffset;

        /// <summary>
        /// Parsed forms of the list settings. Null means "not parsed yet": each query builds its
        /// cache on first use, and the handlers registered at the end of Bind reset it to null when
        /// the text changes. They store only the split names, not group contents, so group
        /// membership is still resolved by Groups each time an item is checked.
        /// </summary>
        private static List<string> s_itemCache;
        private static List<string> s_allowCache;
        private static HashSet<string> s_stationCache;
        private static List<KeyValuePair<string, float>> s_rateCache;
        private static Dictionary<string, List<string>> s_chestCache;

        /// <summary>
        /// Registers every entry on the given ConfigFile. Entries made through Synced get the
        /// server note appended to their description. Ranges such as 0 to 1 for the rates and 0 to
        /// 600 for the undo window are handed to the config system as acceptable values. Change
        /// handlers are attached only after all entries exist.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            Rate = Synced(cfg, "1 - Rules", "Return rate", 0.5f,
                "Share of the materials you get back when you reclaim at a crafting station (Reclaim tab and the chest button). 0.5 = half. Amounts round down. Upgraded items give back their upgrade materials too.",
                new AcceptableValueRange<float>(0f, 1f));
            RateOverrides = Synced(cfg, "1 - Rules", "Return rate per item", "",
                "Optional rates for items or groups: SwordIron=1, Armor=0.75. They replace the return rate for those items (every way of reclaiming). An item's own name wins over a group; otherwise the first matching group counts." + GroupNote);
            ExcludeItems = Synced(cfg, "1 - Rules", "Never reclaim these items", "",
                "Items or groups, separated by commas (for example: Hammer, Hoe, Tools, Metals). These are never broken down. The Delete key and the trash can still delete them, without giving anything back." + GroupNote);
            AlwaysAllow = Synced(cfg, "1 - Rules", "Always allow these items", "",
                "Items or groups that may always be reclaimed, even when the never list or a chest rule covers them (for example: never Armor, but always ArmorBronzeChest)." + GroupNote);
            CustomGroups = Synced(cfg, "1 - Rules", "Custom groups", "",
                "Your own groups for the lists above, separated by semicolons: Tier 2 = Bronze, PickaxeBronze, ArmorBronzeChest; Starter = Club, Torch. A group may name other groups.");
            ExcludeStations = Synced(cfg, "1 - Rules", "Never reclaim items made at", "piece_cauldron, piece_preptable, piece_MeadCauldron",
                "Crafting stations by prefab name; everything made there is left alone (by default food and meads). Others: piece_workbench, forge, piece_stonecutter, piece_artisanstation, blackforge, piece_magetable.");
            AllowUnknownRecipes = Synced(cfg, "1 - Rules", "Allow items whose recipe you do not know", false,
                "Off: you can only reclaim items you could craft yourself (you know the recipe). On: any item with a recipe.");
            AtLeastOne = Synced(cfg, "1 - Rules", "Single items give back at least 1 of each material", true,
                "A non-stacking item (weapon, armour, tool) gives at least 1 of every material in its recipe, even when the return rate rounds it down to 0.");
            ProtectEnchanted = Synced(cfg, "1 - Rules", "Protect Epic Loot items", false,
                "On: items enchanted with Epic Loot are never reclaimed, and the Delete key and trash can won't delete them (trash marking still does, on purpose). Off: they can be reclaimed like any item.");
            EpicLootRefund = Synced(cfg, "1 - Rules", "Epic Loot: give back enchanting materials", true,
                "Reclaiming an item enchanted with Epic Loot also gives back what enchanting it at its rarity costs (Epic Loot's own enchant costs), at the same return rate. Off: only the item's recipe comes back.");

            NeedStation = Synced(cfg, "1 - Rules", "Need the right crafting station", true,
                "On: the Reclaim tab only shows items made at the station you are using, and Reclaim all needs that station nearby. Off: crafting stations don't matter at all.");
            ApplyCrafter = Synced(cfg, "1 - Rules", "You are the crafter of returned materials", true,
                "On: materials you get back carry your name as their crafter. Off: no crafter, like picked-up materials.");
            NeedStationLevel = Synced(cfg, "1 - Rules", "Need the station level the item needs", true,
                "On: reclaiming an item needs the same station (and station level) that crafting or upgrading it to its current level needs. Off: the right station at any level is enough.");
            StackRateCap = Synced(cfg, "1 - Rules", "Most a stacking item gives back", 0.5f,
                "Upper limit of the return rate for stacking items (bronze, nails, arrows, bolts), for every way of reclaiming. Crafting them at high skill gives bonus items for free, so returning more than about 75% would let players make materials out of nothing.",
                new AcceptableValueRange<float>(0f, 1f));

            TabEnabled = Synced(cfg, "2 - Reclaim tab", "Enabled", true,
                "Adds a Reclaim tab next to Craft and Upgrade at crafting stations: pick an item from your inventory and break it back into materials.");
            TabHideEquipped = Local(cfg, "2 - Reclaim tab", "Hide equipped items", true,
                "Equipped items are not listed in the Reclaim tab (unequip one to reclaim it).");
            TabHideHotbar = Local(cfg, "2 - Reclaim tab", "Hide hotbar items", true,
                "Items in the top row of your inventory (the hotbar, keys 1-8) are not listed in the Reclaim tab.");
            TabOffset = Local(cfg, "2 - Reclaim tab", "Tab position nudge", Vector2.zero,
                "Moves the Reclaim tab button by this many pixels (x right, y up) if it overlaps something.");

            ChestEnabled = Synced(cfg, "3 - Chest button", "Enabled", true,
                "Adds a Reclaim all button to open chests: every item inside that can be reclaimed is broken down into materials, which stay in the chest. Needs the right crafting station nearby, like the Reclaim tab. It asks before it starts (how many items).");
            ChestSingleOnly = Synced(cfg, "3 - Chest button", "Only non-stacking items", true,
                "On: Reclaim all only breaks down weapons, armour, tools and other single items, and leaves stacks (bronze, nails, arrows) alone. Off: stacks too.");
            ChestRules = Synced(cfg, "3 - Chest button", "Chest rules", "",
                "Items or groups Reclaim all leaves alone in certain chests, by chest prefab name, separated by semicolons: piece_chest_private: All; piece_chest_wood: Swords, Bows. 'Always allow these items' still wins." + GroupNote);
            ChestButtonPos = Local(cfg, "3 - Chest button", "Button position", Vector2.zero,
                "Where the recycle button sits (drag it in game to move it; this remembers where you left it). 0, 0 = next to Stack all.");

            KeyEnabled = Synced(cfg, "4 - Inventory key", "Enabled", true,
                "With the inventory open, point at an item and press the key: the item is deleted, and if it has a recipe you know, its materials come back (at the key's return rate). Works anywhere, no station needed.");
            KeyAdminsOnly = Synced(cfg, "4 - Inventory key", "Admins only", true,
                "Only server admins (and the host / single player) can use the key, as in the old mod. Off: everyone.");
            KeyRate = Synced(cfg, "4 - Inventory key", "Return rate", 1f,
                "Share of the materials the key gives back (1 = all of them).",
                new AcceptableValueRange<float>(0f, 1f));
            KeyRefundUnknown = Synced(cfg, "4 - Inventory key", "Give materials back for unknown recipes", false,
                "On: the key also refunds items whose recipe you don't know yet. Off: those are just deleted.");
            KeyShortcut = Local(cfg, "4 - Inventory key", "Key", new KeyboardShortcut(KeyCode.Delete),
                "Delete the item under the mouse (with refund). The inventory must be open.");

            TrashEnabled = Local(cfg, "5 - Trash marking", "Enabled", true,
                "Hold the mark key and right-click items in your inventory to mark them (drag with the right button held to mark several). Then, still holding the mark key, press the delete key: every marked item is deleted (no refund). Let go of the mark key to cancel.");
            TrashHoldKey = Local(cfg, "5 - Trash marking", "Mark key (hold)", KeyCode.X,
                "Hold this key while right-clicking items to mark them.");
            TrashDeleteKey = Local(cfg, "5 - Trash marking", "Delete marked key", KeyCode.Mouse2,
                "While holding the mark key, this deletes every marked item. Mouse2 = middle click.");
            TrashColor = Local(cfg, "5 - Trash marking", "Mark outline colour", new Color(1f, 0.12f, 0.08f, 1f),
                "Colour of the outline around a marked slot.");

            TrashCanEnabled = Local(cfg, "5b - Trash can", "Enabled", true,
                "A Trash tab on the right of your inventory, between the armour and carry weight tabs: pick an item up, click the Trash tab, confirm, and it's deleted. Everyone can use it. Players allowed to use the Delete key (admins, by default) also get its materials back, at the Delete key's return rate.");
            TrashCanConfirm = Local(cfg, "5b - Trash can", "Ask before deleting", true,
                "Show a Yes/No box before the trash can deletes.");
            TrashCanOffset = Local(cfg, "5b - Trash can", "Position nudge", Vector2.zero,
                "Moves the Trash tab by this many pixels (x right, y up) if it overlaps something.");

            UndoSeconds = Synced(cfg, "6 - Undo", "Undo window (seconds)", 20,
                "How long after reclaiming, using the key or deleting marked items you can undo it (the item comes back and its materials go). 0 turns undo off. Chest reclaims can't be undone.",
                new AcceptableValueRange<int>(0, 600));
            UndoShortcut = Local(cfg, "6 - Undo", "Undo key", new KeyboardShortcut(KeyCode.Z, KeyCode.LeftControl),
                "Undoes the last reclaim or deletion while the inventory is open.");

            ShowReasons = Local(cfg, "7 - Messages", "Explain why something cannot be reclaimed", true,
                "Show a message when an item can't be reclaimed or deleted (and why). With the inventory open, messages appear on a strip at the top of the screen, above the inventory.");
            TooltipYield = Local(cfg, "7 - Messages", "Show reclaim materials in item tooltips", false,
                "Adds a line to item tooltips with what reclaiming the item gives back.");
            LogActions = Local(cfg, "7 - Messages", "Log every reclaim", false,
                "Write a line to BepInEx/LogOutput.log for every reclaim, deletion and undo (for testing).");
            BannerOffset = Local(cfg, "7 - Messages", "Message strip position nudge", Vector2.zero,
                "Moves the message strip shown above the inventory by this many pixels (x right, y up).");
            // Repositions the message strip as soon as the nudge changes, so moving it in a config
            // editor shows up without reopening the inventory.
            BannerOffset.SettingChanged += (s, e) => Banner.Place();

            ShowKeyHints = Local(cfg, "7 - Messages", "Show key hints", true,
                "While the inventory is open, a small box under its bottom-right corner lists the mod's controls (marking, deleting, the trash can, undo).");
            KeyHintsOffset = Local(cfg, "7 - Messages", "Key hints position nudge", Vector2.zero,
                "Moves the key hints box by this many pixels (x right, y up).");

            // Dropping a cache here, rather than reparsing, keeps the change cheap; the next
            // IsExcluded, IsAlwaysAllowed, IsExcludedStation, ChestSkips or RateFor call rebuilds
            // it from the current text.
            RateOverrides.SettingChanged += (s, e) => { s_rateCache = null; };
            ExcludeItems.SettingChanged += (s, e) => { s_itemCache = null; };
            AlwaysAllow.SettingChanged += (s, e) => { s_allowCache = null; };
            ExcludeStations.SettingChanged += (s, e) => { s_stationCache = null; };
            ChestRules.SettingChanged += (s, e) => { s_chestCache = null; };
            // Custom group definitions live in Groups, not in these caches, so a change to them is
            // passed on to Groups.ResetCustom instead.
            CustomGroups.SettingChanged += (s, e) => Groups.ResetCustom();
        }

        /// <summary>
        /// Binds an entry with synced set to true, so Jotunn sends the server's value to clients. A
        /// null range leaves the value unconstrained.
        /// </summary>
        private static ConfigEntry<T> Synced<T>(ConfigFile cfg, string section, string key, T def, string desc, AcceptableValueBase range = null)
        {
            return cfg.BindConfig(section, key, def, desc + " (Set by the server when it runs the mod.)", synced: true, acceptableValues: range);
        }

        /// <summary>
        /// Plain BepInEx binding for settings each player keeps for themselves; no sync and no
        /// server note in the description.
        /// </summary>
        private static ConfigEntry<T> Local<T>(ConfigFile cfg, string section, string key, T def, string desc, AcceptableValueBase range = null)
        {
            return cfg.Bind(section, key, def, new ConfigDescription(desc, range));
        }

        // ---------------- Parsing ----------------

        internal static bool IsExcluded(ItemDrop.ItemData item)
        {
            // Parses the never list on first use and then reuses it; matching by item name or
            // group is done by Groups.AnyMatch.
            return Groups.AnyMatch(s_itemCache ?? (s_itemCache = SplitList(ExcludeItems.Value)), item);
        }

        internal static bool IsAlwaysAllowed(ItemDrop.ItemData item)
        {
            return Groups.AnyMatch(s_allowCache ?? (s_allowCache = SplitList(AlwaysAllow.Value)), item);
        }

        /// <summary>
        /// Station prefab names are compared case-insensitively, so "Piece_Cauldron" matches the
        /// default "piece_cauldron".
        /// </summary>
        internal static bool IsExcludedStation(string prefab)
        {
            // Items with no station prefab are never treated as coming from an excluded station.
            if (prefab == null) return false;
            return (s_stationCache ?? (s_stationCache = new HashSet<string>(SplitList(ExcludeStations.Value), StringComparer.OrdinalIgnoreCase))).Contains(prefab);
        }

        // ChestRules: "pieceprefab: Item1, Group; otherchest: Item2" - items or groups this chest must not be reclaimed from (by the chest button).
        internal static bool ChestSkips(string chestPrefab, ItemDrop.ItemData item)
        {
            // Without a chest prefab name, no chest rule can apply, so nothing is skipped.
            if (string.IsNullOrEmpty(chestPrefab)) return false;
            // The whole rule text is parsed into a name-to-list dictionary once, keyed
            // case-insensitively, and reused until ChestRules changes.
            if (s_chestCache == null)
            {
                s_chestCache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (string part in (ChestRules.Value ?? "").Split(';'))
                {
                    // Only the first colon splits a rule; everything after it is passed to
                    // SplitList as the comma-separated item and group list.
                    int colon = part.IndexOf(':');
                    // Skips parts with no colon (-1) or with nothing in front of it (0), e.g. ":
                    // Swords" or a trailing empty part after the last semicolon.
                    if (colon <= 0) continue;
                    string name = part.Substring(0, colon).Trim();
                    // A name made only of spaces is dropped after trimming. When the same chest
                    // appears twice, the later rule replaces the earlier one.
                    if (name.Length > 0)
                        s_chestCache[name] = SplitList(part.Substring(colon + 1));
                }
            }
            List<string> entries;
            // A chest with no rule skips nothing; otherwise the item is skipped when any listed
            // name or group matches it. Example: with "piece_chest_wood: Swords, Bows", a sword in
            // piece_chest_wood is skipped, but not in piece_chest_private.
            return s_chestCache.TryGetValue(chestPrefab, out entries) && Groups.AnyMatch(entries, item);
        }

        /// <summary>
        /// Picks the return rate for one item in two passes over the parsed overrides. An exact
        /// prefab-name entry wins wherever it sits in the list; only when none matches does the
        /// first matching group count, in the order written. If nothing matches, the caller's
        /// fallback is used. Example: "Armor=0.75, ArmorBronzeChest=1" gives ArmorBronzeChest 1 and
        /// other armour 0.75.
        /// </summary>
        internal static float RateFor(ItemDrop.ItemData item, float fallback)
        {
            if (s_rateCache == null) s_rateCache = ParseRates(RateOverrides.Value);
            // The item is compared by its prefab name from Yields.PrefabName.
            string name = Yields.PrefabName(item);

            foreach (var kv in s_rateCache) // exact item names win
            {
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            }
            foreach (var kv in s_rateCache) // then the first matching group
            {
                if (Groups.Matches(kv.Key, item))
                    return kv.Value;
            }
            return fallback;
        }

        /// <summary>
        /// Splits on commas only, trims every piece and drops empty ones; null is treated as empty
        /// text. Example: " Hammer, ,Hoe " becomes Hammer and Hoe.
        /// </summary>
        internal static List<string> SplitList(string text)
        {
            return new List<string>((text ?? "").Split(',')).ConvertAll(p => p.Trim()).FindAll(p => p.Length > 0);
        }

        /// <summary>
        /// Parses per-item rates. Pairs may be separated by commas or semicolons, and a name from
        /// its rate by '=' or ':'. A pair that does not split into exactly two parts, or whose rate
        /// is not a number, is dropped silently. Rates are parsed with the invariant culture, so
        /// "0.75" reads the same on every system locale, and clamped to 0 to 1. Example:
        /// "Armor=1.5; Swords:0.25" gives Armor 1 and Swords 0.25.
        /// </summary>
        private static List<KeyValuePair<string, float>> ParseRates(string text)
        {
            var parsed = new List<KeyValuePair<string, float>>();
            foreach (string pair in (text ?? "").Split(new[] { ',', ';' }))
            {
                string[] parts = pair.Split(new[] { '=', ':' });
                float rate;
                if (parts.Length == 2 && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out rate))
                    parsed.Add(new KeyValuePair<string, float>(parts[0].Trim(), Mathf.Clamp01(rate)));
            }
            return parsed;
        }

        /// <summary>
        /// Turns a key code into a short display name. Mouse buttons get words, left and right
        /// Ctrl, Shift and Alt share one name, and every other key falls back to the enum name.
        /// </summary>
        internal static string KeyText(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.Mouse0: return "Left click";
                case KeyCode.Mouse1: return "Right click";
                case KeyCode.Mouse2: return "Middle click";
                case KeyCode.Mouse3: return "Mouse forward";
                case KeyCode.Mouse4: return "Mouse back";
                case KeyCode.LeftControl:
                case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftShift:
                case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt: return "Alt";
                default: return k.ToString();
            }
        }

        /// <summary>
        /// Lists the modifiers first and the main key last, joined by " + "; the default undo
        /// shortcut (Z with LeftControl) reads "Ctrl + Z".
        /// </summary>
        internal static string ShortcutText(KeyboardShortcut s)
        {
            var parts = new List<string>();
            foreach (KeyCode m in s.Modifiers) parts.Add(KeyText(m));
            parts.Add(KeyText(s.MainKey));
            return string.Join(" + ", parts.ToArray());
        }

        internal static bool Down(KeyboardShortcut s)
        {
            // True only on the frame the main key goes down; a shortcut whose main key is None
            // never fires.
            if (s.MainKey == KeyCode.None || !ZInput.GetKeyDown(s.MainKey)) return false;
            // Every modifier must be held at that moment. Keys outside the shortcut are not
            // checked, so holding Shift as well does not stop Ctrl + Z from firing.
            foreach (KeyCode m in s.Modifiers)
                if (!ZInput.GetKey(m)) return false;
            return true;
        }
    }
}
