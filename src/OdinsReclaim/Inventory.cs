using System.Collections.Generic;
using UnityEngine;

namespace OdinsReclaim
{
    // The actual item moves. Shared by the Reclaim panel button and the keys.
    internal static class Moves
    {
        // Is there room for everything if `freedSlots` slots are freed up first?
        internal static bool Fits(Inventory inv, List<Output> outputs, int freedSlots = 1)
        {
            // Callers pass 1 for the slot the source item leaves when it is taken.
            int slots = inv.GetEmptySlots() + freedSlots;
            foreach (var o in outputs)
            {
                var shared = o.Item.m_itemData.m_shared;
                // A max stack size of zero or less counts as 1, which also keeps the division
                // below safe.
                int max = Mathf.Max(1, shared.m_maxStackSize);
                int left = o.Amount;
                // Stackable outputs first top up partial stacks already in the bag. Only the rest
                // needs new slots.
                if (max > 1)
                    left -= inv.FindFreeStackSpace(shared.m_name, Game.m_worldLevel);
                if (left <= 0) continue;
                // Ceiling division: 25 left with a max of 10 needs 3 slots.
                slots -= (left + max - 1) / max;
            }
            return slots >= 0;
        }

        // Takes the exact stack you picked, or null. Equipped items are
        // unequipped first - you can't break something you're wielding.
        internal static ItemDrop.ItemData Take(Inventory inv, ItemDrop.ItemData item, Humanoid owner = null)
        {
            if (inv == null || item == null || !inv.ContainsItem(item)) return null;

            if (owner)
            {
                // Clears any queued equip action for this item before it leaves the inventory.
                owner.RemoveEquipAction(item);
                if (item.m_equipped) owner.UnequipItem(item, false);
            }

            // The copy, with m_equipped cleared, is what the caller gets back. The inventory row
            // itself is removed.
            var taken = item.Clone();
            taken.m_equipped = false;

            return inv.RemoveItem(item) ? taken : null;
        }

        // Takes `amount` off an inventory row. Clones the row and removes
        // part of it in place.
        internal static ItemDrop.ItemData TakeAmount(Inventory inv, ItemDrop.ItemData item, int amount, Humanoid owner)
        {
            if (inv == null || item == null || !inv.ContainsItem(item) || amount <= 0) return null;
            // A whole stack or more goes through Take, so equipped items are handled there.
            if (amount >= item.m_stack) return Take(inv, item, owner);

            var taken = item.Clone();
            taken.m_stack = amount;
            taken.m_equipped = false;

            return inv.RemoveItem(item, amount) ? taken : null;
        }

        // Gives the outputs back. Stacks respect each item's max stack size;
        // anything that doesn't fit is dropped at your feet. The new stacks
        // carry the broken item's cheated/crafter flags.
        internal static int Give(Inventory inv, List<Output> outputs, bool cheated, Vector3 dropAt,
            Player crafter = null)
        {
            long crafterId = 0;
            string crafterName = "";
            if (crafter && Settings.ApplyCrafter.Value)
            {
                crafterId = crafter.GetPlayerID();
                crafterName = crafter.GetPlayerName();
            }
            int dropped = 0;
            foreach (var o in outputs)
            {
                int max = Mathf.Max(1, o.Item.m_itemData.m_shared.m_maxStackSize);
                int left = o.Amount;
                while (left > 0)
                {
                    // Splits into full stacks: 25 with a max of 10 gives 10, 10 and 5.
                    int take = Mathf.Min(left, max);
                    left -= take;
                    var stack = NewStack(o.Item, take, cheated, crafterId, crafterName);

                    // Only a stack that wasn't added and still has items is dropped. Callers use
                    // the returned count to drop the undo.
                    if (!inv.AddItem(stack) && stack.m_stack > 0)
                    {
                        dropped += stack.m_stack;
                        ItemDrop.DropItem(stack, stack.m_stack, dropAt, Quaternion.identity);
                    }
                }
            }
            return dropped;
        }

        private static ItemDrop.ItemData NewStack(ItemDrop prefab, int amount, bool cheated, long crafterId, string crafterName)
        {
            var data = prefab.m_itemData.Clone();
            data.m_dropPrefab = prefab.gameObject;
            data.m_stack = amount;
            // Quality is at least 1 and durability starts full.
            data.m_quality = Mathf.Max(1, data.m_quality);
            data.m_durability = data.GetMaxDurability();
            data.m_worldLevel = (byte)Game.m_worldLevel;
            data.m_equipped = false;
            // The cheated flag isn't set while cheat checks are bypassed.
            data.m_cheated = cheated && !PlayerProfile.s_bypassCheatChecks;
            data.m_crafterID = crafterId;
            data.m_crafterName = crafterName ?? "";
            return data;
        }

        internal static int Count(Inventory inv, string sharedName)
        {
            int n = 0;
            // Equipped stacks don't count, matching TakeBack.
            foreach (var i in inv.GetAllItems())
                if (i.m_shared.m_name == sharedName && !i.m_equipped) n += i.m_stack;
            return n;
        }

        // Removes the amount of one material back out for undo. Smallest
        // stacks first so a big stack of the same thing stays in one piece.
        internal static bool TakeBack(Inventory inv, string sharedName, int amount)
        {
            var stacks = new List<ItemDrop.ItemData>();
            int sum = 0;
            foreach (var i in inv.GetAllItems())
            {
                if (i.m_shared.m_name != sharedName || i.m_equipped) continue;
                stacks.Add(i);
                sum += i.m_stack;
            }
            // Nothing is removed unless the unequipped stacks hold enough in total.
            if (sum < amount) return false;

            // With stacks of 3 and 50, taking 10 removes all 3, then 7 from the 50.
            stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
            foreach (var i in stacks)
            {
                if (amount <= 0) break;
                int take = Mathf.Min(i.m_stack, amount);
                if (inv.RemoveItem(i, take)) amount -= take;
            }
            return amount <= 0;
        }

        // Puts a pulled-back item in its old grid spot if it's free.
        internal static void PutBack(Inventory inv, ItemDrop.ItemData item, Vector3 dropAt)
        {
            var pos = item.m_gridPos;
            // The old spot must lie inside the grid and be empty.
            bool spot = pos.x >= 0 && pos.y >= 0 && pos.x < inv.GetWidth() && pos.y < inv.GetHeight()
                && inv.GetItemAt(pos.x, pos.y) == null;
            if (spot && inv.AddItem(item, pos)) return;
            if (inv.AddItem(item)) return;
            if (item.m_stack > 0 && item.m_dropPrefab)
            {
                ItemDrop.DropItem(item, item.m_stack, dropAt, Quaternion.identity);
                Plugin.Log.LogWarning("Undo: no room for " + item.m_shared.m_name + ", dropped it at your feet");
            }
        }

        internal static Vector3 Feet(Player p) => p.transform.position + Vector3.up;
    }
}
