/*
 * Harmony postfix on ItemData.GetTooltip(int): it puts a red "Marked to delete" line above the
 * tooltip of marked items and, when the tooltip setting is on, the local player exists and the
 * inventory is open, adds a line with what reclaiming would return or why it cannot be reclaimed.
 */
using System;
using HarmonyLib;

namespace OdinsReclaim
{
    [HarmonyPatch]
    internal static class TooltipLine
    {
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[] { typeof(int) })]
        [HarmonyPostfix]
        private static void AfterTooltip(ItemDrop.ItemData __instance, ref string __result)
        {
            if (__instance == null) return;

            // The mark line is added before the TooltipYield check, so it shows even when reclaim
            // lines are turned off.
            if (InventoryKeys.IsMarked(__instance))
                __result = "<color=#ff4a3d>Marked to delete</color>\n" + __result;

            if (!Settings.TooltipYield.Value) return;

            var player = Player.m_localPlayer;
            if (!player || !InventoryGui.IsVisible()) return;

            try
            {
                // A Way.Preview plan lets the tooltip show what reclaiming would give; items with
                // no recipe get no reclaim line.
                var plan = Yields.Make(__instance, player, Way.Preview, null, null);
                if (!plan.Recipe) return;
                __result = __result + (plan.Ok
                    ? "\n\n<color=orange>Reclaim:</color> " + plan.OutputText() +
                      (plan.NeedStation
                          ? " (" + Localization.instance.Localize(plan.NeedStation.m_name) +
                            (plan.NeedLevel > 1 ? string.Format(" level {0}", plan.NeedLevel) : "") + ")"
                          : "")
                    : "\n\n<color=orange>Reclaim:</color> no (" + plan.Problem + ")");
            }
            catch (Exception e)
            {
                // A failure is logged and the tooltip keeps the text it had up to that point.
                Plugin.Log.LogWarning("Tooltip line failed: " + e.Message);
            }
        }
    }
}
