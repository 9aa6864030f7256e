/*
 * Looks up private members of the game's InventoryGui and InventoryGrid once, in Init, using
 * Harmony's AccessTools, then offers small wrappers around them for the rest of the mod. Init must
 * run before any wrapper is used. Ok and DragOk record whether the lookups worked. The recipe-list
 * wrappers do not check Ok themselves, so callers must check it first. The available-recipes list
 * holds the game's nested RecipeDataPair objects, which are handled as plain objects and read
 * through reflected property getters. CloneButton and SetLabel reuse existing game buttons so new
 * buttons match their look.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsReclaim
{
    /// <summary>
    /// Access to the parts of the game's inventory screen that this mod
    /// borrows: the recipe list, which element a recipe came from, and the
    /// crafting panel.
    /// </summary>
    internal static class GuiAccess
    {
        /// <summary>
        /// Field refs are typed delegates that read the field directly, without going through
        /// FieldInfo.GetValue.
        /// </summary>
        static AccessTools.FieldRef<InventoryGui, Container> s_container;
        static AccessTools.FieldRef<InventoryGui, float> s_craftTimer;
        static AccessTools.FieldRef<InventoryGui, float> s_listBaseSize;

        /// <summary>
        /// These stay as reflection handles because their values involve the nested RecipeDataPair
        /// type, which is only reached at runtime through AccessTools.Inner.
        /// </summary>
        static FieldInfo s_available;
        static FieldInfo s_selected;
        static MethodInfo s_pairRecipe;
        static MethodInfo s_pairItem;
        static MethodInfo s_pairElement;
        static MethodInfo s_addRecipeToList;
        static MethodInfo s_updateCraftingPanel;
        static MethodInfo s_setRecipe;
        static AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> s_elements;
        static AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> s_dragItem;
        static AccessTools.FieldRef<InventoryGui, Inventory> s_dragInventory;
        static AccessTools.FieldRef<InventoryGui, int> s_dragAmount;
        static MethodInfo s_setupDrag;

        /// <summary>The recipe list and crafting panel work.</summary>
        internal static bool Ok { get; private set; }
        /// <summary>Moving and splitting items in the inventory.</summary>
        internal static bool DragOk { get; private set; }

        internal static void Init()
        {
            try
            {
                s_container = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
                s_craftTimer = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
                s_listBaseSize = AccessTools.FieldRefAccess<InventoryGui, float>("m_recipeListBaseSize");
                s_available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
                s_selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
                Type recipeDataPair = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
                s_pairRecipe = AccessTools.PropertyGetter(recipeDataPair, "Recipe");
                s_pairItem = AccessTools.PropertyGetter(recipeDataPair, "ItemData");
                s_pairElement = AccessTools.PropertyGetter(recipeDataPair, "InterfaceElement");
                // The explicit parameter-type arrays choose the exact overloads the wrappers below
                // pass arguments for.
                s_addRecipeToList = AccessTools.Method(typeof(InventoryGui), "AddRecipeToList",
                    new[] { typeof(Player), typeof(Recipe), typeof(ItemDrop.ItemData), typeof(bool) });
                s_updateCraftingPanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", new[] { typeof(bool) });
                s_setRecipe = AccessTools.Method(typeof(InventoryGui), "SetRecipe", new[] { typeof(int), typeof(bool) });
                s_elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
                s_dragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
                s_dragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
                s_dragAmount = AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
                s_setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem",
                    new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
                // DragOk depends only on SetupDragItem being found. It is set before Ok, so item
                // dragging still works when the recipe-list members are missing.
                DragOk = s_setupDrag != null;
                // Ok covers the FieldInfo and MethodInfo lookups, which give null for a missing
                // member instead of throwing.
                Ok = s_available != null && s_selected != null && s_pairRecipe != null
                    && s_pairItem != null && s_pairElement != null && s_addRecipeToList != null
                    && s_updateCraftingPanel != null && s_setRecipe != null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't find parts of the game's inventory screen (game update?): " + e.Message);
                // If any lookup throws, the recipe-list features are switched off as a whole.
                Ok = false;
            }
            // This check runs after both paths, so the message is logged whether a lookup threw or
            // simply returned null.
            if (!Ok)
            {
                Plugin.Log.LogError("The Reclaim tab is off: the game's crafting list code has changed.");
            }
        }

        internal static Container CurrentContainer(InventoryGui gui)
        {
            return s_container != null ? s_container(gui) : null;
        }

        internal static float CraftTimer(InventoryGui gui)
        {
            // -1 marks a timer that could not be read because the field was not found.
            return s_craftTimer != null ? s_craftTimer(gui) : -1f;
        }

        /// <summary>What the game is holding on the cursor for moving an item around.</summary>
        internal static bool Dragging(InventoryGui gui, out ItemDrop.ItemData item, out Inventory inv, out int amount)
        {
            item = DragOk ? s_dragItem(gui) : null;
            inv = DragOk ? s_dragInventory(gui) : null;
            amount = DragOk ? s_dragAmount(gui) : 0;
            // Dragging counts only when both the item and its source inventory are set. The amount
            // is reported either way.
            return item != null && inv != null;
        }

        /// <summary>The game's own way of putting the item back where it came from.</summary>
        internal static void StopDragging(InventoryGui gui)
        {
            if (DragOk)
            {
                // The arguments follow SetupDragItem(ItemData, Inventory, int): no item, no
                // inventory and an amount of 1.
                s_setupDrag.Invoke(gui, new object[] { null, null, 1 });
            }
        }

        internal static List<InventoryElement> Elements(InventoryGrid grid)
        {
            return s_elements != null ? s_elements(grid) : null;
        }

        internal static void Selected(InventoryGui gui, out Recipe recipe, out ItemDrop.ItemData item)
        {
            // The selected field holds a RecipeDataPair, boxed as an object. Its Recipe and
            // ItemData getters are then called on it by reflection.
            object pair = s_selected.GetValue(gui);
            recipe = (Recipe)s_pairRecipe.Invoke(pair, null);
            item = (ItemDrop.ItemData)s_pairItem.Invoke(pair, null);
        }

        internal static void ClearList(InventoryGui gui)
        {
            IList available = (IList)s_available.GetValue(gui);
            // Each pair's UI row is destroyed before the list is cleared, because once cleared the
            // pairs, and their rows, can no longer be reached. The Unity bool check skips rows
            // that are already gone.
            foreach (object pair in available)
            {
                GameObject element = (GameObject)s_pairElement.Invoke(pair, null);
                if (element)
                {
                    UnityEngine.Object.Destroy(element);
                }
            }
            available.Clear();
        }

        internal static GameObject LastElement(InventoryGui gui)
        {
            IList available = (IList)s_available.GetValue(gui);
            // Gives the row added most recently, for example the one AddToList just made. An empty
            // list gives null.
            return available.Count > 0 ? (GameObject)s_pairElement.Invoke(available[available.Count - 1], null) : null;
        }

        internal static void ClearSelection(InventoryGui gui)
        {
            // -1 is not a valid list index, so no recipe stays selected.
            s_setRecipe.Invoke(gui, new object[] { -1, false });
        }

        internal static int ListCount(InventoryGui gui)
        {
            return ((IList)s_available.GetValue(gui)).Count;
        }

        internal static void AddToList(InventoryGui gui, Player p, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
        {
            s_addRecipeToList.Invoke(gui, new object[] { p, recipe, item, canCraft });
        }

        internal static void SizeList(InventoryGui gui)
        {
            // The list never shrinks below its base height. With a base of 300 and a spacing of
            // 32, 12 rows give max(300, 384) = 384, while 5 rows give max(300, 160) = 300.
            float height = Mathf.Max(s_listBaseSize(gui), ListCount(gui) * gui.m_recipeListSpace);
            gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        internal static void RefreshCrafting(InventoryGui gui)
        {
            s_updateCraftingPanel.Invoke(gui, new object[] { false });
        }

        /// <summary>
        /// A copy of a game button (keeps its look), stripped of the controller
        /// hints and hot keys that belong to something else.
        /// </summary>
        internal static Button CloneButton(Button original, string name, string label, Action onClick)
        {
            // The copy is placed under the original's parent, so it sits in the same layout.
            GameObject copy = UnityEngine.Object.Instantiate(original.gameObject, original.transform.parent);
            copy.name = name;
            // Passing true also finds gamepad helpers on inactive children. Each hint object is
            // destroyed together with its pad.
            foreach (UIGamePad pad in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint)
                {
                    UnityEngine.Object.Destroy(pad.m_hint);
                }
                UnityEngine.Object.Destroy(pad);
            }
            Button button = copy.GetComponent<Button>();
            // A fresh event replaces the listeners copied over by Instantiate, so the clone does
            // not also fire the original button's action.
            button.onClick = new Button.ButtonClickedEvent();
            // The lambda calls onClick at click time.
            button.onClick.AddListener(() => onClick());
            SetLabel(button, label);
            return button;
        }

        /// <summary>Just the text of one of the game's buttons (keeps the look).</summary>
        internal static void SetLabel(Button button, string label)
        {
            // Every text child, inactive ones included, gets the same label, so no stale text
            // remains.
            foreach (TMPro.TMP_Text text in button.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                text.text = label;
            }
        }
    }
}
