using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsReclaim;

/// Reclaim-all button next to the chest's Take all / Stack all, in the game's own button
/// style. Click, then click again within the confirm window, to break every item in the
/// open chest. Shown for every container.
[HarmonyLib.HarmonyPatch]
internal static class ChestButton
{
    /// <summary>
    /// A negative s_armedUntil means not armed.
    /// </summary>
    private const float ConfirmSeconds = 4f;
    private static Button s_button;
    private static float s_armedUntil = -1f;
    private static Container s_armedFor;
    private static bool s_hooked;

    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Awake")]
    [HarmonyLib.HarmonyPostfix]
    private static void AfterAwake(InventoryGui __instance)
    {
        // A new gui instance drops any armed state left from the previous one.
        Disarm();
        if (!GuiAccess.Ok || !__instance.m_stackAllButton)
            return;
        try
        {
            // If anything below throws, s_button is reset to null, so the other patches and Place
            // skip the button.
            s_button = GuiAccess.CloneButton(__instance.m_stackAllButton, "OdinsReclaim_ReclaimAll", "", OnClick);
            MakeIcon(s_button);
            UITooltip tip = s_button.GetComponent<UITooltip>();
            if (tip)
                tip.m_text = "Reclaim all: break every item in this chest back into materials (drag to move)";
            s_button.gameObject.AddComponent<DragMover>().Moved = (pos) => Settings.ChestButtonPos.Value = pos;
            Place(__instance);
            // The setting handler is added only once across repeated Awakes. It reads
            // InventoryGui.instance instead of capturing __instance, so it always moves the
            // current button.
            if (!s_hooked)
            {
                s_hooked = true;
                Settings.ChestButtonPos.SettingChanged += (_, _) => Place(InventoryGui.instance);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Couldn't add the Reclaim all button: " + e);
            s_button = null;
        }
    }

    /// A recycle icon on the clone, so the button is instantly recognisable.
    private static void MakeIcon(Button button)
    {
        var rect = (RectTransform)button.transform;
        // Uses the laid-out height when there is one, otherwise sizeDelta, and never less than 36.
        float size = Mathf.Max(36f, rect.rect.height > 1f ? rect.rect.height : rect.sizeDelta.y);
        rect.sizeDelta = new Vector2(size, size); // square, so the icon is not squashed

        var iconObj = new GameObject("Icon", typeof(RectTransform));
        iconObj.transform.SetParent(button.transform, false);
        var iconRect = (RectTransform)iconObj.transform;
        iconRect.anchorMin = Vector2.zero;
        iconRect.anchorMax = Vector2.one;
        iconRect.offsetMin = new Vector2(4f, 4f);
        iconRect.offsetMax = new Vector2(-4f, -4f);
        var image = iconObj.AddComponent<Image>();
        image.sprite = Ui.Icon("ui_recycle.png");
        image.preserveAspect = true;
        image.raycastTarget = false;
    }

    /// Beside the chest's Stack all by default, or at the saved drag position.
    private static void Place(InventoryGui gui)
    {
        if (!gui || !s_button)
            return;
        var rect = (RectTransform)s_button.transform;
        Vector2 saved = Settings.ChestButtonPos.Value;
        if (saved != Vector2.zero) // dragged (zero is the unplaced marker)
        {
            rect.anchoredPosition = saved;
            return;
        }
        var take = (RectTransform)gui.m_takeAllButton.transform;
        var stack = (RectTransform)gui.m_stackAllButton.transform;
        Vector2 away = stack.anchoredPosition - take.anchoredPosition; // which way is Stack all from Take all
        // Steps past Stack all, away from Take all. With Take all at (0,0), Stack all at (120,0),
        // widths 100 and 40: direction (1,0), distance 50 + 20 + 8 = 78, so the button lands at
        // (198,0).
        rect.anchoredPosition = stack.anchoredPosition + away.normalized * (stack.rect.width / 2f + rect.rect.width / 2f + 8f);
        // If the two buttons overlap, the direction is zero. The fallback is one Stack all width
        // to the right.
        if (away.sqrMagnitude < 1f)
            rect.anchoredPosition = stack.anchoredPosition + new Vector2(stack.rect.width, 0f);
    }

    /// Shown/hidden when the gui becomes visible; disarmed when the chest changes.
    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    [HarmonyLib.HarmonyPostfix]
    private static void AfterUpdateContainer(InventoryGui __instance)
    {
        if (!s_button)
            return;
        Container chest = GuiAccess.CurrentContainer(__instance);
        // Shown only when the option is on, a container is open, and the game is showing Stack all
        // itself.
        bool shown = Settings.ChestEnabled.Value && chest && __instance.m_stackAllButton.gameObject.activeInHierarchy;
        if (s_button.gameObject.activeSelf != shown)
            s_button.gameObject.SetActive(shown);
        // The arm expires after its window, or when a different chest is open or none is.
        if (s_armedUntil >= 0f && (Time.time > s_armedUntil || chest != s_armedFor))
            Disarm();
    }

    private static void Disarm()
    {
        s_armedUntil = -1f;
        s_armedFor = null;
    }

    /// The chest's prefab name, for the chest rules.
    private static string ChestPrefab(Container chest) =>
        chest ? Utils.GetPrefabName(chest.gameObject) : null;

    /// <summary>
    /// A confirmed second click reclaims. Otherwise the items are counted, and either a dialog
    /// opens or the button arms for a second click.
    /// </summary>
    private static void OnClick()
    {
        InventoryGui gui = InventoryGui.instance;
        Player player = Player.m_localPlayer;
        Container chest = gui ? GuiAccess.CurrentContainer(gui) : null;
        if (!player || !chest || !Settings.ChestEnabled.Value)
            return;
        try
        {
            // Counts as confirmation only for the same chest, within 4 seconds of scaled time.
            if (s_armedUntil >= 0f && s_armedFor == chest && Time.time <= s_armedUntil) // confirmed
            {
                Disarm();
                ReclaimAll(player, chest);
                return;
            }

            int yieldable = 0;
            var reasons = new Dictionary<string, int>();
            string prefab = ChestPrefab(chest);
            foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
            {
                // These plans only feed the count. ReclaimAll makes the plans again, because the
                // contents may change in between.
                Plan plan = Yields.Make(item, player, Way.Chest, null, prefab);
                if (plan.Ok)
                    yieldable++;
                else
                    Tally(reasons, plan.Problem);
            }
            if (yieldable == 0)
            {
                Plugin.Say(player, "Nothing in this chest can be reclaimed here" + Reasons(reasons), true);
                return;
            }

            // A dialog, with the return rate: no way to miss it.
            float rate = Settings.Rate.Value;
            string message =
                $"Break {yieldable} item(s) in this chest back into materials? You get back about " +
                $"{Mathf.RoundToInt(rate * 100f)}% of what they took to make. This can't be undone.";
            // When Ui.Confirm returns true, the reclaim is left to its callback. Otherwise the
            // button falls back to click-twice arming.
            if (Ui.Confirm("Reclaim all", message, () => ReclaimAll(player, chest)))
                return;

            s_armedUntil = Time.time + ConfirmSeconds;
            s_armedFor = chest;
            Plugin.Say(player, $"Click again to reclaim {yieldable} item(s) from this chest", true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Reclaim all failed: " + e);
            Disarm();
        }
    }

    /// The actual reclaim, after the confirmation. The chest is re-checked: the
    /// player may have closed it since the dialog opened.
    private static void ReclaimAll(Player player, Container chest)
    {
        InventoryGui gui = InventoryGui.instance;
        // The chest may have been closed, or another one opened, between the dialog and its
        // confirmation.
        if (!player || !chest || !gui || GuiAccess.CurrentContainer(gui) != chest)
        {
            if (player)
                Plugin.Say(player, "The chest was closed, nothing was reclaimed", true);
            return;
        }
        Inventory inv = chest.GetInventory();
        // One unit above the chest is where materials go when Moves.Give doesn't place them in the
        // chest; those are counted in fell.
        Vector3 spot = chest.transform.position + Vector3.up;
        string prefab = ChestPrefab(chest);

        int done = 0, stuck = 0, fell = 0;
        var reasons = new Dictionary<string, int>();
        // Snapshot first: the materials go into the same inventory, which would
        // otherwise change the list while it is enumerated.
        foreach (ItemDrop.ItemData original in new List<ItemDrop.ItemData>(inv.GetAllItems()))
        {
            Plan plan = Yields.Make(original, player, Way.Chest, null, prefab);
            if (!plan.Ok)
            {
                Tally(reasons, plan.Problem);
                continue;
            }
            // Room is checked before taking, so no item is removed unless its materials can go in.
            if (!Moves.Fits(inv, plan.Outputs, 1))
            {
                stuck++; // no room for the materials, leave the item
                continue;
            }
            ItemDrop.ItemData taken = Moves.Take(inv, original);
            // A failed take is skipped without being counted as done or stuck.
            if (taken == null)
                continue;
            fell += Moves.Give(inv, plan.Outputs, taken.m_cheated, spot, player);
            done++;
            if (Settings.LogActions.Value)
                Plugin.Log.LogInfo($"Reclaim all: {Yields.PrefabName(taken)} q{taken.m_quality} x{taken.m_stack} -> {plan.OutputText()}");
        }
        // One crafting effect for the whole batch, and only when a station is near the player.
        if (done > 0)
        {
            var station = CraftingStation.GetCraftingStation(player.transform.position);
            if (station)
                station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
        }

        string message = $"Reclaimed {done} item(s)";
        if (stuck > 0) message += $", {stuck} skipped (chest full)";
        if (fell > 0) message += $", {fell} material(s) fell next to the chest";
        Plugin.Say(player, message + Reasons(reasons), true);
        // The chest's contents changed, so an open reclaim tab is refreshed.
        if (ReclaimTab.Active && GuiAccess.Ok)
            GuiAccess.RefreshCrafting(gui);
    }

    // Why items were left behind, tallied.
    private static void Tally(Dictionary<string, int> reasons, string why)
    {
        // Empty reasons aren't counted.
        if (string.IsNullOrEmpty(why))
            return;
        reasons.TryGetValue(why, out int n);
        reasons[why] = n + 1;
    }

    /// " (3 item(s): ...)" with the commonest reason items were skipped, when the option is on.
    private static string Reasons(Dictionary<string, int> reasons)
    {
        if (reasons.Count == 0 || !Settings.ShowReasons.Value)
            return "";
        string worst = "";
        int most = 0;
        foreach (var kv in reasons)
            if (kv.Value > most) { most = kv.Value; worst = kv.Key; }
        return $" ({most} item(s): {worst})";
    }
}
