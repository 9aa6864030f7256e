/*
 * Adds a Reclaim tab to the crafting screen and makes the recipe panel break items back into
 * materials while it is the current page. AfterAwake clones the Upgrade tab button and hides it;
 * BeforeCraftingPanel then shows it only where Allowed passes, and Open sets the shared Active
 * flag. While Active is set, the Harmony prefixes swap the vanilla recipe list for BuildList, keep
 * vanilla out of the requirement rows, and take over the craft button. AfterRecipe draws the
 * selected item's plan, and ReclaimSelected takes the item, records an undo and gives the outputs.
 * Pressing the vanilla Craft or Upgrade tab clears Active, and so does losing the station.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsReclaim
{
    // A third tab on the Inventory & Crafting screen that works like Upgrade
    // and Repair, just in the other direction.
    [HarmonyPatch]
    internal static class ReclaimTab
    {
        /// <summary>
        /// The cloned tab button. It stays null until Awake succeeds or after cloning fails, so
        /// every method checks it before use.
        /// </summary>
        private static Button s_tab;
        /// <summary>
        /// Makes sure the TabOffset handler is subscribed only once, however many times
        /// InventoryGui wakes. The handler reads InventoryGui.instance so it always moves the
        /// current GUI's tab.
        /// </summary>
        private static bool s_hooked;
        /// <summary>
        /// Unscaled time before which another Reclaim press is ignored. A press pushes it
        /// PressCooldown seconds ahead.
        /// </summary>
        private static float s_nextPress;
        private const float PressCooldown = 0.4f;

        // True while the Reclaim panel is up instead of Craft or Upgrade.
        internal static bool Active { get; private set; }

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyPostfix]
        private static void AfterAwake(InventoryGui __instance)
        {
            // Static state outlives the old GUI, so a fresh InventoryGui starts off the Reclaim
            // page.
            Active = false;
            if (!GuiAccess.Ok || !__instance.m_tabUpgrade || !__instance.m_tabCraft) return;

            try
            {
                // The click handler captures this InventoryGui instance.
                s_tab = GuiAccess.CloneButton(__instance.m_tabUpgrade, "OdinsReclaim_Tab", "Reclaim", () => Open(__instance));
                var tip = s_tab.GetComponent<UITooltip>();
                if (tip) tip.m_text = "Break items back into materials";

                // Sits one step past Upgrade, so it follows wherever the row ends up.
                Place(__instance);

                if (!s_hooked)
                {
                    s_hooked = true;
                    Settings.TabOffset.SettingChanged += (s, e) => Place(InventoryGui.instance);
                }
                // Hidden until the crafting panel finds it allowed.
                s_tab.gameObject.SetActive(false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't add the Reclaim tab: " + e);
                s_tab = null;
            }
        }

        /// <summary>
        /// Puts the tab one Craft-to-Upgrade step past Upgrade. For example, with Craft at x=0 and
        /// Upgrade at x=100, Reclaim lands at x=200, plus the configured offset.
        /// </summary>
        private static void Place(InventoryGui gui)
        {
            if (!gui || !s_tab) return;
            var up = (RectTransform)gui.m_tabUpgrade.transform;
            var cr = (RectTransform)gui.m_tabCraft.transform;
            ((RectTransform)s_tab.transform).anchoredPosition = up.anchoredPosition + (up.anchoredPosition - cr.anchoredPosition) + Settings.TabOffset.Value;
        }

        // Only at a station that has a craft tab.
        private static bool Allowed(Player p)
        {
            // Needs the tab, working GUI access and the setting turned on, and the player must be
            // at a crafting station that has a craft tab.
            if (!p || !s_tab || !GuiAccess.Ok || !Settings.TabEnabled.Value) return false;
            var station = p.GetCurrentCraftingStation();
            return station && station.m_hasCraftTab;
        }

        private static void Open(InventoryGui gui)
        {
            if (!gui || !Allowed(Player.m_localPlayer)) return;
            Active = true;
            // Both vanilla tabs become pressable so either one can leave the page, and the Reclaim
            // tab is greyed to mark it as current.
            gui.m_tabCraft.interactable = true;
            gui.m_tabUpgrade.interactable = true;
            s_tab.interactable = false;             // this one is the current page
            GuiAccess.RefreshCrafting(gui);
        }

        private static void Leave(InventoryGui gui)
        {
            Active = false;
            gui.m_tabCraft.interactable = false;
            gui.m_tabUpgrade.interactable = true;
            if (s_tab) s_tab.interactable = true;
        }

        // Going via Upgrade or Craft puts the recipe panel back.
        [HarmonyPatch(typeof(InventoryGui), "OnTabCraftPressed")]
        [HarmonyPrefix]
        private static void BeforeCraftTab() => LeftByVanillaTab();

        [HarmonyPatch(typeof(InventoryGui), "OnTabUpgradePressed")]
        [HarmonyPrefix]
        private static void BeforeUpgradeTab() => LeftByVanillaTab();

        /// <summary>
        /// Runs as a prefix, so vanilla's handler sets its own tab states afterwards.
        /// </summary>
        private static void LeftByVanillaTab()
        {
            Active = false;
            if (s_tab) s_tab.interactable = true;
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
        [HarmonyPrefix]
        private static void BeforeCraftingPanel(InventoryGui __instance)
        {
            if (!s_tab) return;
            // Runs on every crafting panel update, so walking away from the station drops the
            // Reclaim page and hides the tab.
            bool ok = Allowed(Player.m_localPlayer);
            if (!ok && Active) Leave(__instance);
            // Hidden until the player can actually reclaim here, so the row
            // doesn't sit there half-dead.
            s_tab.gameObject.SetActive(ok);
            s_tab.interactable = !Active;
        }

        // While the Reclaim panel is up, the list shows reclaimable items
        // instead of the vanilla recipes.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        [HarmonyPrefix]
        private static bool BeforeRecipeList(InventoryGui __instance)
        {
            // Returns false even when BuildList throws, so vanilla recipes are never mixed into
            // the Reclaim list.
            if (!Active) return true;
            try { BuildList(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Reclaim list failed: " + e); }
            return false;
        }

        private static void BuildList(InventoryGui gui)
        {
            GuiAccess.ClearList(gui);
            var player = Player.m_localPlayer;
            if (!player) return;

            var station = player.GetCurrentCraftingStation();
            var plans = new List<Plan>();

            foreach (var d in player.GetInventory().GetAllItems())
            {
                // Row y == 0 is treated as the hotbar. Quest items are always skipped, and
                // excluded items are skipped unless they are also always allowed.
                if (Settings.TabHideEquipped.Value && d.m_equipped) continue;
                if (Settings.TabHideHotbar.Value && d.m_gridPos.y == 0) continue;
                if (d.m_shared.m_questItem) continue;
                if (Settings.IsExcluded(d) && !Settings.IsAlwaysAllowed(d)) continue;

                var recipe = Yields.FindRecipe(d);
                // Items with no enabled recipe, or whose recipe needs only one of its ingredients,
                // are not offered.
                if (!recipe || !recipe.m_enabled || recipe.m_requireOnlyOneIngredient) continue;

                // Same exclusions as breaking at a bench.
                if (recipe.m_craftingStation && Settings.IsExcludedStation(recipe.m_craftingStation.gameObject.name)) continue;

                // Quality is clamped to 1..maxQuality, where maxQuality is at least 1. Quality 0
                // asks for level 1, and quality 5 with max 4 asks for level 4.
                var req = recipe.GetRequiredStation(Mathf.Clamp(d.m_quality, 1, Mathf.Max(1, d.m_shared.m_maxQuality)));
                // With NeedStation on, the station this quality needs must be the one the player
                // is at, matched by m_name.
                if (Settings.NeedStation.Value && req && !(station && req.m_name == station.m_name)) continue;

                // Plans that fail are still added, so they show in the list as unavailable with
                // their reason.
                plans.Add(Yields.Make(d, player, Way.Tab, station));
            }

            plans.Sort((a, b) =>
            {
                // b.Ok.CompareTo(a.Ok) puts workable plans first. Ties are ordered by localized
                // name in the current culture, then by higher quality first.
                int c = b.Ok.CompareTo(a.Ok);
                if (c == 0) c = string.Compare(Localization.instance.Localize(a.Source.m_shared.m_name),
                                               Localization.instance.Localize(b.Source.m_shared.m_name), StringComparison.CurrentCulture);
                if (c == 0) c = b.Source.m_quality.CompareTo(a.Source.m_quality);
                return c;
            });

            foreach (var plan in plans)
            {
                GuiAccess.AddToList(gui, player, plan.Recipe, plan.Source, plan.Ok);
                // Renames the row just added so that it shows the stack count, for example "Iron
                // x3".
                var txt = GuiAccess.LastElement(gui)?.transform.Find("name")?.GetComponent<TMPro.TMP_Text>();
                if (txt) txt.text = Localization.instance.Localize(plan.Source.m_shared.m_name) + (plan.Source.m_stack > 1 ? " x" + plan.Source.m_stack : "");
            }
            GuiAccess.SizeList(gui);
        }

        // The requirement rows show the outputs while the Reclaim panel is up,
        // so vanilla must not fill them with ingredients.
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirementList")]
        [HarmonyPrefix]
        private static bool BeforeRequirementList() => !Active;

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPostfix]
        private static void AfterRecipe(InventoryGui __instance, Player player)
        {
            if (!Active) return;
            try
            {
                // If the station is gone, this leaves the page and redraws, which puts the vanilla
                // panel back.
                if (!Allowed(player)) { Leave(__instance); GuiAccess.RefreshCrafting(__instance); return; }
                ShowSelected(__instance, player);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Reclaim panel failed, back to the Craft tab: " + e);
                Leave(__instance);
            }
        }

        private static void ShowSelected(InventoryGui gui, Player player)
        {
            GuiAccess.Selected(gui, out var recipe, out var src);

            var label = gui.m_craftButton.GetComponentInChildren<TMPro.TMP_Text>();
            if (label) label.text = "Reclaim";
            if (gui.m_variantButton) gui.m_variantButton.gameObject.SetActive(false);
            var tip = gui.m_craftButton.GetComponent<UITooltip>();

            var inv = player.GetInventory();
            // The selection can point at an item that was already reclaimed or moved away, so the
            // button is disabled and the rows are cleared.
            if (!recipe || src == null || !inv.ContainsItem(src))
            {
                gui.m_craftButton.interactable = false;
                if (tip) tip.m_text = "";
                if (gui.m_itemCraftType) gui.m_itemCraftType.gameObject.SetActive(false);
                ShowOutputs(gui, null);
                return;
            }

            var plan = Yields.Make(src, player, Way.Tab, player.GetCurrentCraftingStation());
            // freedSlots 1 counts the slot that Take will empty when it removes the source.
            bool fits = plan.Ok && Moves.Fits(inv, plan.Outputs, 1);
            // A failed plan's own problem takes precedence over the room check.
            string problem = plan.Ok ? (fits ? null : "not enough room in your inventory for the materials") : plan.Problem;

            string name = Localization.instance.Localize(src.m_shared.m_name);
            if (src.m_stack > 1) name += " x" + src.m_stack;
            gui.m_recipeName.text = name;
            gui.m_recipeIcon.sprite = src.GetIcon();

            // Stackable items are capped. For example, a rate of 0.5 with a cap of 0.25 shows 25%.
            float frac = Settings.RateFor(src, Settings.Rate.Value);
            if (src.m_shared.m_maxStackSize > 1) frac = Mathf.Min(frac, Settings.StackRateCap.Value);
            string desc = $"<color=orange>Reclaim: get back {Mathf.RoundToInt(frac * 100)}% of what it took to make"
                        + (src.m_quality > 1 ? $" and upgrade it to level {src.m_quality}" : "")
                        + ".</color>";
            if (problem != null) desc += $"\n<color=red>Can't reclaim: {problem}.</color>";
            desc += "\n\n" + Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(src, src.m_quality, false, Game.m_worldLevel));
            gui.m_recipeDecription.text = desc;

            if (gui.m_itemCraftType)
            {
                gui.m_itemCraftType.gameObject.SetActive(true);
                gui.m_itemCraftType.text = problem == null ? "Reclaim" : "Can't reclaim";
            }
            // The level badge means "made at an upgraded station".
            if (gui.m_minStationLevelIcon)
            {
                // The badge only appears when the plan needs a station above level 1. It turns red
                // if the current station's level is lower.
                bool lvl = plan.NeedStation && plan.NeedLevel > 1;
                gui.m_minStationLevelIcon.gameObject.SetActive(lvl);
                if (lvl && gui.m_minStationLevelText)
                {
                    var st = player.GetCurrentCraftingStation();
                    gui.m_minStationLevelText.text = plan.NeedLevel.ToString();
                    gui.m_minStationLevelText.color = st && st.GetLevel() >= plan.NeedLevel ? Color.white : Color.red;
                }
            }

            ShowOutputs(gui, plan.Ok ? plan.Outputs : null);

            // The button is pressable only when nothing is wrong and CraftTimer is negative.
            gui.m_craftButton.interactable = problem == null && GuiAccess.CraftTimer(gui) < 0f;
            if (tip) tip.m_text = problem ?? "";
        }

        private static void ShowOutputs(InventoryGui gui, List<Output> outputs)
        {
            var elements = gui.m_recipeRequirementList;
            int count = outputs?.Count ?? 0;
            int offset = 0;

            // Page through anything longer than the list, a second per page.
            if (count > elements.Length && elements.Length > 0)
            {
                // Pages are whole list lengths and change every second of fixedTime. With 7
                // outputs and 4 rows there are 2 pages; at fixedTime 3 the offset is 4, so the
                // rows show outputs 4 to 6 and hide the last row.
                int pages = (count + elements.Length - 1) / elements.Length;
                offset = ((int)Time.fixedTime % pages) * elements.Length;
            }

            for (int i = 0; i < elements.Length; i++)
            {
                var t = elements[i].transform;
                var icon = t.Find("res_icon")?.GetComponent<Image>();
                var name = t.Find("res_name")?.GetComponent<TMPro.TMP_Text>();
                var amt = t.Find("res_amount")?.GetComponent<TMPro.TMP_Text>();
                var tip = t.GetComponent<UITooltip>();

                int idx = offset + i;
                bool use = idx < count;

                // Unused rows have their parts hidden and their tooltips blanked, so no old
                // ingredient text stays on screen.
                if (icon) icon.gameObject.SetActive(use);
                if (name) name.gameObject.SetActive(use);
                if (amt) amt.gameObject.SetActive(use);

                if (!use)
                {
                    if (tip) tip.m_text = "";
                    continue;
                }

                var o = outputs[idx];
                string oname = Localization.instance.Localize(o.Name);
                if (icon) { icon.sprite = o.Item.m_itemData.GetIcon(); icon.color = Color.white; }
                if (name) name.text = oname;
                if (amt) { amt.text = "+" + o.Amount; amt.color = Color.green; }
                if (tip) tip.m_text = oname;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        [HarmonyPrefix]
        private static bool BeforeCraftPressed(InventoryGui __instance)
        {
            // Returning false keeps vanilla from crafting the selected recipe while the page is
            // up, even if reclaiming throws.
            if (!Active) return true;
            try { ReclaimSelected(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Reclaim failed: " + e); }
            return false;
        }

        private static void ReclaimSelected(InventoryGui gui)
        {
            var player = Player.m_localPlayer;
            // Ignores presses while CraftTimer is not negative or while the cooldown is running,
            // so a double click can't reclaim two items.
            if (!player || GuiAccess.CraftTimer(gui) >= 0f || Time.unscaledTime < s_nextPress) return;
            s_nextPress = Time.unscaledTime + PressCooldown;

            GuiAccess.Selected(gui, out _, out var src);
            if (src == null) return;

            var inv = player.GetInventory();
            var station = player.GetCurrentCraftingStation();
            // The plan is built again at press time rather than reusing the one on screen, so
            // changes since the last redraw are seen.
            var plan = Yields.Make(src, player, Way.Tab, station);
            if (!plan.Ok) { Plugin.Say(player, "Can't reclaim: " + plan.Problem); return; }
            if (!Moves.Fits(inv, plan.Outputs, 1))
            {
                Plugin.Say(player, "Not enough room in your inventory for the materials");
                return;
            }

            string name = Localization.instance.Localize(src.m_shared.m_name);
            // Take unequips the item and removes that exact stack. A null result means it couldn't
            // be removed, so only the panel is redrawn.
            var taken = Moves.Take(inv, src, player);
            if (taken == null) { GuiAccess.RefreshCrafting(gui); return; }

            // The undo record is taken before Give and discarded if Give fails or some materials
            // are dropped.
            var record = Undo.Record(player, inv, new List<ItemDrop.ItemData> { taken }, plan.Outputs, "reclaimed " + name);
            int dropped;
            try
            {
                dropped = Moves.Give(inv, plan.Outputs, taken.m_cheated, Moves.Feet(player), player);
            }
            catch (Exception e)
            {
                // If Give fails, the removed item is put back in its old slot or dropped, so it is
                // not lost.
                Undo.Forget(record);
                Moves.PutBack(inv, taken, Moves.Feet(player));
                Plugin.Log.LogError($"Reclaiming {name} failed half-way, the item was put back: {e}");
                Plugin.Say(player, "Something went wrong; " + name + " was put back", true);
                Refresh(gui);
                return;
            }

            // Dropped materials can't be taken back from the inventory, so that case has no undo.
            if (dropped > 0) Undo.Forget(record); // some materials fell on the ground, so no undo

            if (station) station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
            Plugin.Say(player, "Reclaimed " + name + ": " + plan.OutputText() + (dropped > 0 ? " (some fell at your feet)" : Plugin.UndoHint()), true);
            if (Settings.LogActions.Value)
                Plugin.Log.LogInfo($"Reclaim tab: {Yields.PrefabName(taken)} q{taken.m_quality} x{taken.m_stack} -> {plan.OutputText()}" + (dropped > 0 ? $" ({dropped} dropped)" : ""));
            // The reclaimed item is gone, so the list is rebuilt and the selection is cleared.
            Refresh(gui);
        }

        private static void Refresh(InventoryGui gui)
        {
            GuiAccess.RefreshCrafting(gui);
            GuiAccess.ClearSelection(gui);
        }
    }
}
