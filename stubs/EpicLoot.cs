// Stand-in for Epic Loot (not on this machine): only the two EpicLoot.API methods OdinsReclaim
// calls, answering from the enchantments and enchant costs the host sets (Enchant, SetEnchantCost).
// The enchantment is kept in the item's custom data, so it goes with the item's copies.
using System.Collections.Generic;

namespace EpicLoot
{
    public static class API
    {
        const string Key = "EpicLoot.Rarity";
        static readonly Dictionary<int, Dictionary<string, int>> s_costs = new Dictionary<int, Dictionary<string, int>>();

        /// Enchants the item at a rarity: 0..5 = Magic, Rare, Epic, Legendary, Mythic, Ancient.
        public static void Enchant(ItemDrop.ItemData item, int rarity) => item.m_customData[Key] = rarity.ToString();

        /// What enchanting at this rarity costs of one material.
        public static void SetEnchantCost(int rarity, string itemPrefabName, int amount)
        {
            if (!s_costs.ContainsKey(rarity)) s_costs[rarity] = new Dictionary<string, int>();
            s_costs[rarity][itemPrefabName] = amount;
        }

        /// Null for an item that isn't enchanted, else {"Rarity":n,"Effects":[]}.
        public static string GetMagicItemJson(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(Key, out string rarity) ? "{\"Rarity\":" + rarity + ",\"Effects\":[]}" : null;

        /// The enchant costs at this rarity: [{"Item":"DustRare","Amount":3}], or [] when none.
        public static string GetEnchantCostsJson(ItemDrop.ItemData item, int rarity)
        {
            var parts = new List<string>();
            if (s_costs.TryGetValue(rarity, out Dictionary<string, int> costs))
                foreach (KeyValuePair<string, int> kv in costs) parts.Add("{\"Item\":\"" + kv.Key + "\",\"Amount\":" + kv.Value + "}");
            return "[" + string.Join(",", parts) + "]";
        }
    }
}
