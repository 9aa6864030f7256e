using System.Collections.Generic;
using UnityEngine;

namespace OdinsReclaim
{
    /// <summary>How an item is being reclaimed: each way has its own rules.</summary>
    internal enum Way
    {
        /// <summary>The Reclaim tab, at the crafting station in use.</summary>
        Tab,
        /// <summary>Reclaim all, in an open chest.</summary>
        Chest,
        /// <summary>The Delete key, and the trash can's refund.</summary>
        Key,
        /// <summary>The reclaim line in item tooltips: says what would happen.</summary>
        Preview
    }

    /// <summary>One material that comes back, and how many.</summary>
    internal class Output
    {
        /// <summary>The material's prefab.</summary>
        internal ItemDrop Item;
        internal int Amount;

        /// <summary>The material's shared name ($item_...), for Localize.</summary>
        internal string Name => Item.m_itemData.m_shared.m_name;
    }

    /// <summary>What reclaiming one item gives back, or why it can't be reclaimed.</summary>
    internal class Plan
    {
        internal ItemDrop.ItemData Source;
        /// <summary>The item's recipe, when it has one (even when refused).</summary>
        internal Recipe Recipe;
        internal readonly List<Output> Outputs = new List<Output>();
        /// <summary>Why not, short and lower case; null when the item may be reclaimed.</summary>
        internal string Problem;
        /// <summary>The station reclaiming needs, or null when any place will do.</summary>
        internal CraftingStation NeedStation;
        /// <summary>The level NeedStation must have.</summary>
        internal int NeedLevel;

        internal bool Ok => Problem == null;

        /// <summary>The outputs for messages and tooltips: "10 Iron, 1 Wood".</summary>
        internal string OutputText()
        {
            return string.Join(", ", Outputs.ConvertAll(o => o.Amount + " " + Localization.instance.Localize(o.Name)));
        }

        /// <summary>Refuses the item, for the reason given.</summary>
        internal Plan No(string why)
        {
            Problem = why;
            return this;
        }
    }

    /// <summary>
    /// What an item gives back, by the rules in the settings: the lists, the
    /// stations, the recipe, the return rates and Epic Loot's enchant costs.
    /// Every way of reclaiming asks here.
    /// </summary>
    internal static class Yields
    {
        /// <summary>
        /// The plan for reclaiming the item the given way. The station is the
        /// one in use (Reclaim tab); the chest prefab is the open chest's
        /// (Reclaim all). Never null: a refused plan has Ok false and a Problem.
        /// </summary>
        internal static Plan Make(ItemDrop.ItemData item, Player player, Way way, CraftingStation station = null, string chestPrefab = null)
        {
            var plan = new Plan { Source = item, Recipe = FindRecipe(item) };
            Recipe recipe = plan.Recipe;
            var shared = item.m_shared;
            bool stacks = shared.m_maxStackSize > 1;
            bool always = Settings.IsAlwaysAllowed(item);

            if (shared.m_questItem) return plan.No("quest items can't be reclaimed");
            if (Settings.ProtectEnchanted.Value && IsEnchanted(item)) return plan.No("enchanted items are protected");
            if (!always && Settings.IsExcluded(item)) return plan.No("on the never-reclaim list");
            if (way == Way.Chest)
            {
                if (!always && Settings.ChestSkips(chestPrefab, item)) return plan.No("this chest's rules leave it alone");
                if (stacks && Settings.ChestSingleOnly.Value) return plan.No("stacks are left alone");
            }

            if (!recipe) return plan.No("no recipe");
            if (!recipe.m_enabled) return plan.No("its recipe is turned off");
            if (recipe.m_requireOnlyOneIngredient) return plan.No("it's made from any one of several materials");
            CraftingStation madeAt = recipe.m_craftingStation;
            if (madeAt && Settings.IsExcludedStation(Utils.GetPrefabName(madeAt.gameObject)))
                return plan.No("items made at the " + Localization.instance.Localize(madeAt.m_name) + " are left alone");

            bool mustKnow = way == Way.Key ? !Settings.KeyRefundUnknown.Value : !Settings.AllowUnknownRecipes.Value;
            if (mustKnow && !player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
                return plan.No("you don't know its recipe");

            // The station (and level) that crafting or upgrading it to its quality needs.
            int quality = Mathf.Clamp(item.m_quality, 1, Mathf.Max(1, shared.m_maxQuality));
            CraftingStation need = Settings.NeedStation.Value && way != Way.Key ? recipe.GetRequiredStation(quality) : null;
            if (need)
            {
                plan.NeedStation = need;
                plan.NeedLevel = Settings.NeedStationLevel.Value ? recipe.GetRequiredStationLevel(quality) : 1;
                string name = Localization.instance.Localize(need.m_name);
                if (way == Way.Chest)
                {
                    station = CraftingStation.HaveBuildStationInRange(need.m_name, player.transform.position);
                    if (!station) return plan.No("no " + name + " nearby");
                }
                if (way == Way.Tab && !(station && station.m_name == need.m_name)) return plan.No("needs the " + name);
                if (way != Way.Preview && station.GetLevel() < plan.NeedLevel)
                    return plan.No("needs the " + name + " at level " + plan.NeedLevel);
            }

            float rate = Settings.RateFor(item, way == Way.Key ? Settings.KeyRate.Value : Settings.Rate.Value);
            if (stacks) rate = Mathf.Min(rate, Settings.StackRateCap.Value);

            // A stack gives back its share of the recipe's output.
            int count = stacks ? item.m_stack : 1;
            int made = stacks ? Mathf.Max(1, recipe.m_amount) : 1;
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                int total = 0;
                for (int q = 1; q <= quality; q++) total += req.GetAmount(q);
                int amount = Floor((float)(total * count) / made * rate);
                if (!stacks && Settings.AtLeastOne.Value && total > 0 && rate > 0f) amount = Mathf.Max(amount, 1);
                Add(plan.Outputs, req.m_resItem, amount);
            }

            if (Settings.EpicLootRefund.Value)
            {
                foreach (KeyValuePair<string, int> cost in EpicLootBridge.EnchantCosts(item))
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(cost.Key);
                    Add(plan.Outputs, prefab ? prefab.GetComponent<ItemDrop>() : null, Floor(cost.Value * rate));
                }
            }

            return plan.Outputs.Count > 0 ? plan : plan.No("it would give nothing back");
        }

        /// <summary>The item's recipe, from ObjectDB, or null.</summary>
        internal static Recipe FindRecipe(ItemDrop.ItemData item)
        {
            return ObjectDB.instance.GetRecipe(item);
        }

        /// <summary>The item's prefab name (SwordIron), or null when it has no prefab.</summary>
        internal static string PrefabName(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : null;
        }

        /// <summary>Enchanted with Epic Loot (its rarity has enchant costs).</summary>
        internal static bool IsEnchanted(ItemDrop.ItemData item)
        {
            return EpicLootBridge.Present && EpicLootBridge.EnchantCosts(item).Count > 0;
        }

        /// <summary>Rounds down, forgiving float error (0.7 * 10 is 7, not 6).</summary>
        static int Floor(float amount)
        {
            return Mathf.FloorToInt(amount + 0.0001f);
        }

        /// <summary>Adds a material, merged with the same material already there.</summary>
        static void Add(List<Output> outputs, ItemDrop item, int amount)
        {
            if (!item || amount <= 0) return;
            Output same = outputs.Find(o => o.Name == item.m_itemData.m_shared.m_name);
            if (same != null) same.Amount += amount;
            else outputs.Add(new Output { Item = item, Amount = amount });
        }
    }
}
