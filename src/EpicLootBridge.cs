/*
 * Reads the materials an enchanted item's enchantment consumed, through EpicLoot.API methods found
 * by reflection. Present looks them up once. Read asks for the item's magic-item JSON, takes its
 * rarity as a number or as a name, asks for the enchant costs at that rarity and pulls item and
 * amount pairs out with regular expressions. EnchantCosts caches the last item's list for one
 * second, and every failure gives an empty list.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace OdinsReclaim;

/// Epic Loot compatibility: breaking down an enchanted item also gives back the
/// materials its enchantment consumed.
/// Reflection against EpicLoot.API (string in, string out, no EpicLoot references),
/// cached per item for a second: the UI polls a hover once a second.
internal static class EpicLootBridge
{
    /// <summary>
    /// A rarity given by name becomes its index here, so "Epic" is passed on as 2.
    /// </summary>
    private static readonly string[] Rarities = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };
    private static bool s_looked;
    private static System.Reflection.MethodInfo s_magicJson, s_costsJson;
    private static ItemDrop.ItemData s_lastItem;
    private static float s_lastTime = -10f;
    private static List<KeyValuePair<string, int>> s_last;

    internal static bool Present
    {
        get
        {
            // Set before the lookup, so a missing API is searched for only once.
            if (!s_looked)
            {
                s_looked = true;
                var api = HarmonyLib.AccessTools.TypeByName("EpicLoot.API");
                if (api != null)
                {
                    s_magicJson = HarmonyLib.AccessTools.Method(api, "GetMagicItemJson", new[] { typeof(ItemDrop.ItemData) });
                    s_costsJson = HarmonyLib.AccessTools.Method(api, "GetEnchantCostsJson",
                        new[] { typeof(ItemDrop.ItemData), typeof(int) });
                    if (s_magicJson == null || s_costsJson == null)
                        Plugin.Log.LogWarning("Epic Loot is installed but its API has changed: " +
                            "enchanting materials aren't given back");
                }
            }
            return s_magicJson != null && s_costsJson != null;
        }
    }

    /// Materials the item's current enchantment consumed (its rarity's enchant cost list).
    internal static List<KeyValuePair<string, int>> EnchantCosts(ItemDrop.ItemData item)
    {
        // This is a hit only for the same item object within a second, and the cached list itself
        // is returned, so callers share it.
        if (item != null && item == s_lastItem && UnityEngine.Time.unscaledTime - s_lastTime < 1f && s_last != null)
            return s_last;
        s_last = Read(item);
        s_lastItem = item;
        s_lastTime = UnityEngine.Time.unscaledTime;
        return s_last;
    }

    private static List<KeyValuePair<string, int>> Read(ItemDrop.ItemData item)
    {
        var costs = new List<KeyValuePair<string, int>>();
        if (item == null || !Present)
            return costs;
        try
        {
            string json = s_magicJson.Invoke(null, new object[] { item }) as string;
            if (string.IsNullOrEmpty(json))
                return costs; // not enchanted: nothing was consumed on top
            int rarity = -1;
            // The numeric form wins: "Rarity": 3 gives 3, and a quoted name is tried only when no
            // number is found.
            var m = Regex.Match(json, "\"Rarity\"\\s*:\\s*(\\d+)");
            if (m.Success)
                rarity = int.Parse(m.Groups[1].Value);
            else
            {
                m = Regex.Match(json, "\"Rarity\"\\s*:\\s*\"(\\w+)\"");
                if (m.Success)
                    rarity = System.Array.FindIndex(Rarities,
                        r => string.Equals(r, m.Groups[1].Value, System.StringComparison.OrdinalIgnoreCase));
            }
            // An unrecognised rarity name leaves -1, and no cost list is asked for.
            if (rarity < 0)
                return costs;
            string costJson = s_costsJson.Invoke(null, new object[] { item, rarity }) as string;
            if (string.IsNullOrEmpty(costJson))
                return costs;
            // Each brace pair with no braces inside is one cost entry; entries without both
            // fields, or with an amount of zero or less, are dropped.
            foreach (Match o in Regex.Matches(costJson, @"\{[^{}]*\}"))
            {
                var name = Regex.Match(o.Value, "\"Item\"\\s*:\\s*\"([^\"]*)\"");
                var amount = Regex.Match(o.Value, "\"Amount\"\\s*:\\s*(-?\\d+)");
                if (name.Success && amount.Success && int.TryParse(amount.Groups[1].Value, out int n) && n > 0)
                    costs.Add(new KeyValuePair<string, int>(name.Groups[1].Value, n));
            }
        }
        catch (System.Exception e)
        {
            // Reflection wraps what the called method throws, so the inner message is the useful
            // one.
            Plugin.Log.LogWarning("Epic Loot enchant costs failed: " + (e.InnerException?.Message ?? e.Message));
            // Cleared so a partly parsed list is never returned.
            costs.Clear();
        }
        return costs;
    }
}
