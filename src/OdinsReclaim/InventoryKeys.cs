using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsReclaim
{
    /// <summary>
    /// Deleting items with keys. Hold the marking key and right-click items
    /// to mark or unmark them, then delete all marked items at once with the
    /// second key. Letting go of the marking key forgets the marks.
    ///
    /// Marking is painting: hold the right mouse button and drag over the
    /// items; the first item clicked decides whether the drag marks or
    /// unmarks. While the marking key is held, the game's own right-click
    /// action on items is set aside.
    ///
    /// A separate key deletes the item under the mouse and gives back its
    /// materials.
    /// </summary>
    [HarmonyPatch]
    internal static class InventoryKeys
    {
        /// <summary>
        /// Marked items by reference. s_markedPos is rebuilt from them on every grid update.
        /// </summary>
        static readonly HashSet<ItemDrop.ItemData> s_marked = new HashSet<ItemDrop.ItemData>();
        static readonly HashSet<Vector2i> s_markedPos = new HashSet<Vector2i>();

        /// <summary>
        /// s_painting runs from a right-button press on an item until the button is released.
        /// s_paintMark is fixed by that first item.
        /// </summary>
        static bool s_painting;
        static bool s_paintMark;      // what the current drag is drawing
        static float s_nextDelete;
        /// <summary>
        /// Example: a delete at unscaled time 10.0 ignores further presses until 10.3. Unscaled
        /// time keeps the wait the same under any time scale.
        /// </summary>
        const float DeleteCooldown = 0.3f;

        // The red border shown on a marked item
        static int s_outlinesShown;   // how many are on show, to look for a forgotten one
        static readonly Dictionary<InventoryElement, Image> s_outlines = new Dictionary<InventoryElement, Image>();
        static Sprite s_border;

        /// <summary>The keys, from Plugin.Update while a screen is open.</summary>
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Any of these ends the marking: no player, a closed inventory, typing, or a panel
            // covering the items.
            if (!p || !InventoryGui.IsVisible() || Typing() || Covered(InventoryGui.instance))
            {
                ClearMarks();
                return;
            }

            // Undo ends the tick, so the same frame never also deletes.
            if (Settings.Down(Settings.UndoShortcut.Value))
            {
                Undo.Run(p);
                Refresh();
                return;
            }

            Trash(p);

            if (Settings.KeyEnabled.Value && Settings.Down(Settings.KeyShortcut.Value))
            {
                DeleteKey(p);
            }
        }

        static bool Covered(InventoryGui gui)
        {
            // The split and variant dialogs count too, so keys pressed in them don't act on the
            // items behind.
            return !gui ||
                gui.IsSkillsPanelOpen ||
                gui.IsTextPanelOpen ||
                gui.IsTrophisPanelOpen ||
                gui.IsAchievementsPanelOpen ||
                (gui.m_splitDialog && gui.m_splitDialog.IsActive) ||
                (gui.m_variantDialog && gui.m_variantDialog.gameObject.activeSelf);
        }

        static bool Typing()
        {
            return Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus()) ||
                   TextInput.IsVisible() || Menu.IsVisible();
        }

        // The item out, its materials in - but only after the materials are
        // certain to fit
        static void DeleteKey(Player p)
        {
            // The wait starts before the checks below, so a refused or empty press also waits 0.3
            // s.
            if (Time.unscaledTime < s_nextDelete)
            {
                return;
            }
            s_nextDelete = Time.unscaledTime + DeleteCooldown;

            if (Settings.KeyAdminsOnly.Value && !Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin)
            {
                Plugin.Say(p, "Only admins can use the delete key on this server");
                return;
            }

            Inventory inv = p.GetInventory();
            ItemDrop.ItemData item = Hovered(inv);
            if (item == null)
            {
                return;
            }

            string name = Localization.instance.Localize(item.m_shared.m_name);
            if (Keeps(p, item, name))
            {
                return;
            }

            Plan plan = Yields.Make(item, p, Way.Key);
            // Room is checked only when there are materials to give. Without a plan the item is
            // still deleted and nothing comes back.
            if (plan.Ok && !Moves.Fits(inv, plan.Outputs))
            {
                Plugin.Say(p, "Not enough room in your inventory for the materials");
                return;
            }

            // The item is taken before the materials are given
            ItemDrop.ItemData taken = Moves.Take(inv, item, p);
            // Null means the item was not removed. Nothing has changed yet, so there is nothing to
            // undo.
            if (taken == null)
            {
                return;
            }
            // Recorded before the materials are given, so GiveBack can forget the entry if giving
            // fails.
            Undo.Entry undo = Undo.Record(p, inv, new List<ItemDrop.ItemData> { taken }, plan.Ok ? plan.Outputs : null, "deleted " + name);
            int dropped = 0;
            // -1 means GiveBack has already put the item back, told the player and refreshed.
            if (plan.Ok && (dropped = GiveBack(p, inv, plan, taken, undo, name)) < 0)
            {
                return;
            }
            if (dropped > 0)
            {
                Undo.Forget(undo); // whatever fell at the player's feet there is no way back from
            }

            string said = plan.Ok ? "Deleted " + name + ", got back " + plan.OutputText()
                                  : "Deleted " + name + " (nothing back: " + plan.Problem + ")";
            // The undo hint is shown only when the undo entry was kept.
            Plugin.Say(p, said + (dropped > 0 ? " (some fell at your feet)" : Plugin.UndoHint()), true);
            if (Settings.LogActions.Value)
            {
                Plugin.Log.LogInfo(string.Format("Delete key: {0} q{1} x{2} -> ", Yields.PrefabName(taken),
                    taken.m_quality, taken.m_stack) + (plan.Ok ? plan.OutputText() : "nothing (" + plan.Problem + ")"));
            }
            Refresh();
        }

        // Quest items and protected Epic Loot items are never deleted; the player is told
        internal static bool Keeps(Player p, ItemDrop.ItemData item, string name)
        {
            if (item.m_shared.m_questItem)
            {
                Plugin.Say(p, name + " can't be deleted");
                return true;
            }
            if (Settings.ProtectEnchanted.Value && Yields.IsEnchanted(item))
            {
                Plugin.Say(p, name + " is enchanted and protected (Epic Loot's Sacrifice gives its materials back)");
                return true;
            }
            return false;
        }

        // The materials of a deleted item in; how many fell at the player's feet, or -1 when it
        // failed and the item was put back
        internal static int GiveBack(Player p, Inventory inv, Plan plan, ItemDrop.ItemData taken, Undo.Entry undo, string name)
        {
            try
            {
                // The materials that don't fit go to the player's feet. The return value is how
                // many did.
                return Moves.Give(inv, plan.Outputs, taken.m_cheated, Moves.Feet(p), p);
            }
            catch (Exception e)
            {
                // Whatever is wrong, the item itself goes back before the error is told
                Undo.Forget(undo);
                Moves.PutBack(inv, taken, Moves.Feet(p));
                Plugin.Log.LogError(string.Format("Deleting {0} failed half-way, the item was put back: {1}", name, e));
                Plugin.Say(p, "Something went wrong; " + name + " was put back", true);
                Refresh();
                return -1;
            }
        }

        // --- Deleting by marking ---

        // While the marking key is being held
        static bool Holding()
        {
            return Settings.TrashEnabled.Value && Settings.TrashHoldKey.Value != KeyCode.None &&
                   ZInput.GetKey(Settings.TrashHoldKey.Value);
        }

        // Held over the inventory: right-click marks and unmarks, a second key
        // deletes. Dragging over items marks them all - the first click
        // decides whether the whole drag marks or unmarks
        static void Trash(Player p)
        {
            if (!Holding())
            {
                ClearMarks();
                return;
            }
            Inventory inv = p.GetInventory();
            // Only items still there count - quick-sort and deletes, the game's
            // and ours, must not leave phantoms behind
            s_marked.RemoveWhere(i => !inv.ContainsItem(i));
            // A press chooses the drag's direction: an unmarked item starts marking, a marked one
            // unmarking. A press over an empty slot starts no drag.
            if (ZInput.GetMouseButtonDown(1))
            {
                ItemDrop.ItemData item = Hovered(inv);
                if (item != null)
                {
                    s_paintMark = !s_marked.Contains(item);
                    s_painting = true;
                    Mark(p, item, s_paintMark);
                }
            }
            else if (s_painting && ZInput.GetMouseButton(1))
            {
                ItemDrop.ItemData item = Hovered(inv);
                if (item != null)
                {
                    Mark(p, item, s_paintMark);
                }
            }
            // Releasing the button always ends the drag.
            if (!ZInput.GetMouseButton(1))
            {
                s_painting = false;
            }
            // Only reached while the marking key is held, because Trash returns early otherwise.
            if (Settings.TrashDeleteKey.Value != KeyCode.None && ZInput.GetKeyDown(Settings.TrashDeleteKey.Value))
            {
                DeleteMarked(p, inv);
            }
        }

        static void Mark(Player p, ItemDrop.ItemData item, bool on)
        {
            // The player is told only when the set actually changed.
            if (on ? s_marked.Add(item) : s_marked.Remove(item))
            {
                Plugin.Say(p, string.Format("Marked {0} item(s) to delete. {1} ", s_marked.Count, KeyName(Settings.TrashDeleteKey.Value)) +
                    "deletes them, let go of " + KeyName(Settings.TrashHoldKey.Value) + " to cancel", true);
            }
        }

        static void DeleteMarked(Player p, Inventory inv)
        {
            if (s_marked.Count == 0)
            {
                return;
            }
            var took = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(s_marked))
            {
                // Quest items are skipped here as well. They stay in the inventory, and their mark
                // is dropped with the rest.
                if (item.m_shared.m_questItem)
                {
                    continue;
                }
                ItemDrop.ItemData taken = Moves.Take(inv, item, p);
                if (taken != null)
                {
                    took.Add(taken);
                }
            }
            // All marks are dropped, including those on items that could not be taken.
            s_marked.Clear();
            s_painting = false;
            if (took.Count == 0)
            {
                return;
            }
            // Marked items give nothing back, so no materials are recorded.
            Undo.Record(p, inv, took, null, string.Format("deleted {0} marked item(s)", took.Count));
            Plugin.Say(p, string.Format("Deleted {0} marked item(s)", took.Count) + Plugin.UndoHint(), true);
            if (Settings.LogActions.Value)
            {
                foreach (ItemDrop.ItemData t in took)
                {
                    Plugin.Log.LogInfo(string.Format("Trash: {0} q{1} x{2}", Yields.PrefabName(t), t.m_quality, t.m_stack));
                }
            }
            Refresh();
        }

        static string KeyName(KeyCode k)
        {
            return Settings.KeyText(k);
        }

        static void ClearMarks()
        {
            s_marked.Clear();
            s_painting = false;
        }

        // While the marking key is held, the game's own right-click action on
        // an item is skipped, so that right-click only marks
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        [HarmonyPrefix]
        static bool BeforeRightClick()
        {
            // Returning false skips the game's method.
            return !Holding();
        }

        // --- Red border around marked items ---

        // After the game has drawn the player's grid, each marked item gets a
        // border image on top of its element (made on first need, then shown
        // or hidden), tinted with the configured color
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        [HarmonyPostfix]
        static void AfterGridUpdate(InventoryGrid __instance)
        {
            Player p = Player.m_localPlayer;
            // Only the local player's own grid shows borders. Container grids are left alone.
            if (!p || __instance.GetInventory() != p.GetInventory())
            {
                return;
            }
            if (s_marked.Count == 0 && s_outlinesShown == 0)
            {
                return;
            }
            List<InventoryElement> elements = GuiAccess.Elements(__instance);
            if (elements == null)
            {
                return;
            }
            // The grid's elements are matched to the marked items by position
            s_markedPos.Clear();
            foreach (ItemDrop.ItemData marked in s_marked)
            {
                s_markedPos.Add(marked.m_gridPos);
            }
            Color color = Settings.TrashColor.Value;
            int shown = 0;
            foreach (InventoryElement e in elements)
            {
                if (!e)
                {
                    continue;
                }
                // An element is bordered when any marked item sits at its slot.
                bool mark = s_markedPos.Contains(e.Position);
                s_outlines.TryGetValue(e, out Image outline);
                // Unity's bool test is false for a missing image and for one destroyed with its
                // element alike, so either gets a new border.
                if (mark && !outline)
                {
                    outline = s_outlines[e] = MakeOutline(e);
                }
                if (outline)
                {
                    if (outline.gameObject.activeSelf != mark)
                    {
                        outline.gameObject.SetActive(mark);
                    }
                    if (mark)
                    {
                        outline.color = color;
                        shown++;
                    }
                }
            }
            s_outlinesShown = shown;
            if (shown == 0)
            {
                s_outlines.Clear();
            }
        }

        static Image MakeOutline(InventoryElement e)
        {
            var go = new GameObject("OdinsReclaim_Mark", typeof(RectTransform));
            go.transform.SetParent(e.transform, false);
            // Last sibling, so it is drawn over the icon and the amount.
            go.transform.SetAsLastSibling();
            var rt = (RectTransform)go.transform;
            // Stretched to cover the element exactly.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var img = go.AddComponent<Image>();
            img.sprite = Border();
            // Sliced keeps the frame the same width however large the slot is drawn.
            img.type = Image.Type.Sliced;
            img.raycastTarget = false; // never in the way of clicks on the item
            return img;
        }

        // A square frame with the middle empty, so the item icon and its amount
        // underneath can still be seen. Made once and kept
        static Sprite Border()
        {
            if (s_border)
            {
                return s_border;
            }
            // 32×32 pixels. Those with x or y below 3, or at 29 and above, are opaque, which gives
            // a 3-pixel frame around a clear 26×26 middle.
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.name = "OdinsReclaim_Border";
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    pixels[y * 32 + x] = x < 3 || y < 3 || x >= 29 || y >= 29
                        ? new Color32(255, 255, 255, 255) // white, tinted by the image's color
                        : new Color32(0, 0, 0, 0);
                }
            }
            tex.SetPixels32(pixels);
            // Drops the CPU copy of the pixels once they are uploaded.
            tex.Apply(false, true); // no longer readable
            // Keeps the texture from being unloaded as unused while only a static field holds it.
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            // The 4-pixel slice border is wider than the 3-pixel frame, so the stretched middle is
            // fully clear.
            s_border = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(4f, 4f, 4f, 4f)); // border (left, bottom, right, top)
            s_border.name = "OdinsReclaim_Border";
            s_border.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return s_border;
        }

        internal static bool IsMarked(ItemDrop.ItemData item)
        {
            return item != null && s_marked.Contains(item);
        }

        // The item under the mouse in a grid of the game's inventory window
        static ItemDrop.ItemData Hovered(Inventory inv)
        {
            InventoryGui gui = InventoryGui.instance;
            if (!gui)
            {
                return null;
            }
            var mouse = (Vector2)ZInput.pointerPosition;
            foreach (InventoryGrid grid in gui.GetComponentsInChildren<InventoryGrid>())
            {
                if (grid.GetInventory() != inv)
                {
                    continue;
                }
                List<InventoryElement> elements = GuiAccess.Elements(grid);
                if (elements == null)
                {
                    continue;
                }
                foreach (InventoryElement e in elements)
                {
                    if (!e)
                    {
                        continue;
                    }
                    RectTransform rt = e.GetElementRectTransform();
                    // Tested in the element's own space, so any scaling of the UI is taken into
                    // account.
                    if (!rt || !rt.rect.Contains(rt.InverseTransformPoint(mouse)))
                    {
                        continue;
                    }
                    // Looked up by slot, so an empty slot gives null.
                    return inv.GetItemAt(e.Position.x, e.Position.y);
                }
            }
            return null;
        }

        // The game's own refresh of the crafting buttons
        internal static void Refresh()
        {
            InventoryGui gui = InventoryGui.instance;
            // RefreshCrafting needs the lookups that Ok vouches for.
            if (gui && InventoryGui.IsVisible() && GuiAccess.Ok)
            {
                GuiAccess.RefreshCrafting(gui);
            }
        }
    }
}
