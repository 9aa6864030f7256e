using System.Collections.Generic;
using UnityEngine;

namespace OdinsReclaim
{
    /// <summary>
    /// Undo of the last reclaim or deletion in the player's inventory, within
    /// the undo window: the materials that came out go back, and the taken
    /// items come back to their old slots. Only the last action is kept, and
    /// chest reclaims are never recorded.
    /// </summary>
    internal static class Undo
    {
        /// <summary>What one action did, kept for undoing it.</summary>
        internal sealed class Entry
        {
            internal Player Player;
            internal Inventory Inventory;
            internal List<ItemDrop.ItemData> Taken;
            internal List<Output> Outputs;
            internal string What;
            internal float At;
        }

        static Entry s_last;

        /// <summary>
        /// Keeps the action as the one to undo, or returns null when undo is
        /// off. Outputs are null when nothing came back.
        /// </summary>
        internal static Entry Record(Player p, Inventory inv, List<ItemDrop.ItemData> taken, List<Output> outputs, string what)
        {
            if (Settings.UndoSeconds.Value <= 0)
            {
                return null;
            }
            s_last = new Entry
            {
                Player = p,
                Inventory = inv,
                Taken = taken,
                Outputs = outputs,
                What = what,
                At = Time.unscaledTime
            };
            return s_last;
        }

        /// <summary>Drops the action: it can no longer be undone.</summary>
        internal static void Forget(Entry e)
        {
            if (s_last == e)
            {
                s_last = null;
            }
        }

        /// <summary>The undo key: undoes the last action, or says why not.</summary>
        internal static void Run(Player p)
        {
            Entry e = s_last;
            int seconds = Settings.UndoSeconds.Value;
            if (e == null || seconds <= 0)
            {
                Plugin.Say(p, "Nothing to undo", true);
                return;
            }
            if (Time.unscaledTime - e.At > seconds)
            {
                s_last = null;
                Plugin.Say(p, string.Format("Too late to undo (after {0} seconds)", seconds), true);
                return;
            }

            // The same material may come from two outputs: counted together
            // and checked before anything is taken
            var need = new Dictionary<string, int>();
            if (e.Outputs != null)
            {
                foreach (Output o in e.Outputs)
                {
                    need.TryGetValue(o.Name, out int n);
                    need[o.Name] = n + o.Amount;
                }
            }
            foreach (KeyValuePair<string, int> kv in need)
            {
                if (Moves.Count(e.Inventory, kv.Key) < kv.Value)
                {
                    Plugin.Say(p, "Can't undo: the materials are no longer all there", true);
                    return;
                }
            }

            s_last = null;
            foreach (KeyValuePair<string, int> kv in need)
            {
                Moves.TakeBack(e.Inventory, kv.Key, kv.Value);
            }
            foreach (ItemDrop.ItemData item in e.Taken)
            {
                Moves.PutBack(e.Inventory, item, Moves.Feet(p));
            }
            Plugin.Say(p, "Undone: " + e.What, true);
            if (Settings.LogActions.Value)
            {
                Plugin.Log.LogInfo("Undo: " + e.What);
            }
        }
    }
}
