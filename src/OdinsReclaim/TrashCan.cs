using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsReclaim
{
    /// <summary>
    /// A Trash tab beside the inventory, between the armour and carry weight
    /// tabs: pick an item up, click the tab (and confirm) and the picked amount
    /// is deleted. Everyone can use it; players allowed the Delete key also get
    /// its materials back, at the key's rate.
    /// </summary>
    [HarmonyPatch]
    internal static class TrashCan
    {
        static GameObject s_tab;
        static RectTransform s_armor;
        static RectTransform s_weight;
        static bool s_hooked;

        /// <summary>
        /// The tab that holds a, in the column that holds both a and b: the
        /// ancestor of a (or a itself) whose parent also holds b; null when
        /// there is none.
        /// </summary>
        internal static Transform TabOf(Transform a, Transform b)
        {
            for (Transform t = a; t; t = t.parent)
            {
                if (t.parent && Holds(t.parent, b))
                {
                    return t;
                }
            }
            return null;
        }

        // Is `inner` the outer transform or somewhere under it
        static bool Holds(Transform outer, Transform inner)
        {
            for (Transform t = inner; t; t = t.parent)
            {
                if (t == outer)
                {
                    return true;
                }
            }
            return false;
        }

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyPostfix]
        static void AfterAwake(InventoryGui __instance)
        {
            s_tab = null;
            if (!__instance.m_armor || !__instance.m_weight)
            {
                return;
            }
            try
            {
                Build(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't add the trash can: " + e);
                if (s_tab)
                {
                    UnityEngine.Object.Destroy(s_tab);
                }
                s_tab = null;
            }
        }

        static void Build(InventoryGui gui)
        {
            Transform armor = TabOf(gui.m_armor.transform, gui.m_weight.transform);
            Transform weight = TabOf(gui.m_weight.transform, gui.m_armor.transform);
            s_armor = (RectTransform)armor;
            s_weight = (RectTransform)weight;

            // A copy of the armour tab, so it looks like the tabs around it
            s_tab = UnityEngine.Object.Instantiate(armor.gameObject, armor.parent);
            s_tab.name = "OdinsReclaim_Trash";
            foreach (TMP_Text text in s_tab.GetComponentsInChildren<TMP_Text>(true))
            {
                text.text = "Trash";
            }
            foreach (UITooltip tip in s_tab.GetComponentsInChildren<UITooltip>(true))
            {
                tip.m_text = "Trash: pick an item up, then click here to delete it";
            }
            Button button = s_tab.GetComponent<Button>();
            if (!button)
            {
                button = s_tab.AddComponent<Button>();
            }
            button.onClick = new Button.ButtonClickedEvent(); // none of the armour tab's clicks
            button.onClick.AddListener(OnClick);

            Place();
            if (!s_hooked)
            {
                s_hooked = true;
                Settings.TrashCanOffset.SettingChanged += (s, e) => Place();
            }
        }

        // Halfway between the armour and weight tabs, plus the nudge
        static void Place()
        {
            if (!s_tab)
            {
                return;
            }
            ((RectTransform)s_tab.transform).anchoredPosition =
                (s_armor.anchoredPosition + s_weight.anchoredPosition) * 0.5f + Settings.TrashCanOffset.Value;
        }

        // Shown while the setting is on
        [HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
        [HarmonyPostfix]
        static void AfterUpdateInventory()
        {
            if (s_tab && s_tab.activeSelf != Settings.TrashCanEnabled.Value)
            {
                s_tab.SetActive(Settings.TrashCanEnabled.Value);
            }
        }

        static void OnClick()
        {
            InventoryGui gui = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            if (!gui || !p)
            {
                return;
            }
            if (!GuiAccess.Dragging(gui, out ItemDrop.ItemData item, out Inventory inv, out int amount))
            {
                Plugin.Say(p, "Pick an item up first, then click the trash can", true);
                return;
            }
            string name = Localization.instance.Localize(item.m_shared.m_name);
            if (InventoryKeys.Keeps(p, item, name))
            {
                return;
            }
            string message = "Delete " + name + (amount > 1 ? " x" + amount : "") + "?" +
                (Refund() ? " Its materials come back to you." : " Nothing comes back.");
            // No dialog to be had: deleted straight away
            if (Settings.TrashCanConfirm.Value && Ui.Confirm("Trash", message, () => Confirmed(item, amount)))
            {
                return;
            }
            Delete(gui, p, item, inv, amount);
        }

        // Yes in the dialog: only if the same item is still picked up
        static void Confirmed(ItemDrop.ItemData item, int amount)
        {
            InventoryGui gui = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            if (!gui || !p)
            {
                return;
            }
            if (!GuiAccess.Dragging(gui, out ItemDrop.ItemData now, out Inventory inv, out int nowAmount) || now != item || nowAmount != amount)
            {
                Plugin.Say(p, "The item was put down, nothing was deleted", true);
                return;
            }
            Delete(gui, p, item, inv, amount);
        }

        // Those allowed the Delete key get the materials back
        static bool Refund()
        {
            return Settings.KeyEnabled.Value && (!Settings.KeyAdminsOnly.Value ||
                Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin);
        }

        // The picked amount out, its materials in (for those allowed) - but
        // only after the materials are certain to fit
        static void Delete(InventoryGui gui, Player p, ItemDrop.ItemData item, Inventory inv, int amount)
        {
            string name = Localization.instance.Localize(item.m_shared.m_name);
            bool refund = Refund();
            ItemDrop.ItemData picked = item.Clone();
            picked.m_stack = amount; // a part of a stack is priced as that part
            Plan plan = Yields.Make(picked, p, Way.Key);
            bool give = refund && plan.Ok;
            if (give && !Moves.Fits(inv, plan.Outputs, amount >= item.m_stack ? 1 : 0))
            {
                Plugin.Say(p, "Not enough room in your inventory for the materials");
                return;
            }

            GuiAccess.StopDragging(gui);
            ItemDrop.ItemData taken = Moves.TakeAmount(inv, item, amount, p);
            if (taken == null)
            {
                return;
            }
            Undo.Entry undo = Undo.Record(p, inv, new List<ItemDrop.ItemData> { taken }, give ? plan.Outputs : null, "deleted " + name);
            int dropped = 0;
            if (give && (dropped = InventoryKeys.GiveBack(p, inv, plan, taken, undo, name)) < 0)
            {
                return;
            }
            if (dropped > 0)
            {
                Undo.Forget(undo); // whatever fell at the player's feet there is no way back from
            }

            string label = name + (taken.m_stack > 1 ? " x" + taken.m_stack : "");
            string said = give ? "Deleted " + label + ", got back " + plan.OutputText()
                        : refund ? "Deleted " + label + " (nothing back: " + plan.Problem + ")"
                        : "Deleted " + label;
            Plugin.Say(p, said + (dropped > 0 ? " (some fell at your feet)" : Plugin.UndoHint()), true);
            if (Settings.LogActions.Value)
            {
                Plugin.Log.LogInfo(string.Format("Trash can: {0} q{1} x{2} -> ", Yields.PrefabName(taken), taken.m_quality, taken.m_stack) +
                    (give ? plan.OutputText() : refund ? "nothing (" + plan.Problem + ")" : "nothing"));
            }
            InventoryKeys.Refresh();
        }
    }
}
