using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsReclaim
{
    /// <summary>
    /// A small box with the extra keys, next to the inventory window, so the
    /// keys can be found without looking them up. It follows our key settings
    /// and hides itself when there is nothing to show.
    /// </summary>
    [HarmonyPatch]
    internal static class KeyHints
    {
        static RectTransform s_box;
        static TMP_Text s_text;
        static float s_nextText;

        const string Key = "<color=#ffd84a>";
        const string End = "</color>";

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyPostfix]
        static void AfterAwake(InventoryGui __instance)
        {
            // Reset first, so a failed or skipped build leaves null and the updates do nothing.
            s_box = null;
            // Without the player window and the armor text there is neither a place nor a font.
            if (!__instance.m_player || !__instance.m_armor)
            {
                return;
            }
            try
            {
                Build(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't add the key hints: " + e);
                // A partly built box is destroyed, never left on screen.
                if (s_box)
                {
                    UnityEngine.Object.Destroy(s_box.gameObject);
                }
                s_box = null;
            }
        }

        static void Build(InventoryGui gui)
        {
            // The tab column beside the player window, when there is one
            Transform column = gui.m_weight ? TrashCan.TabOf(gui.m_armor.transform, gui.m_weight.transform) : null;
            var go = new GameObject("OdinsReclaim_KeyHints", typeof(RectTransform));
            // Beside the tab column when there is one, else under the player window
            go.transform.SetParent(column ? column.parent : gui.m_player, false);
            // Last sibling, so it is drawn above the rest.
            go.transform.SetAsLastSibling();
            s_box = (RectTransform)go.transform;
            // Top-left pivot, so the box hangs down and to the right from the corner it is placed
            // at.
            s_box.pivot = new Vector2(0f, 1f);
            s_box.sizeDelta = new Vector2(380f, 100f);

            var back = go.AddComponent<Image>();
            // A dark, half see-through background; letters in the font of
            // the game's armor text
            back.color = new Color(0.08f, 0.06f, 0.04f, 0.78f);
            back.raycastTarget = false;

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(go.transform, false);
            var textRt = (RectTransform)textGo.transform;
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(12f, 6f);
            textRt.offsetMax = new Vector2(-12f, -6f);
            var text = textGo.AddComponent<TextMeshProUGUI>();
            text.font = gui.m_armor.font;
            text.fontSharedMaterial = gui.m_armor.fontSharedMaterial;
            text.enableAutoSizing = true;
            text.fontSizeMin = 11f;
            text.fontSizeMax = 17f;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.color = new Color(0.93f, 0.88f, 0.76f);
            text.richText = true;
            text.raycastTarget = false;
            s_text = text;

            // Stays hidden until an update finds lines to show.
            go.SetActive(false);
        }

        // The place follows the window on every update; the text is renewed
        // once a second - changed keys are rare
        [HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
        [HarmonyPostfix]
        static void AfterUpdateInventory(InventoryGui __instance)
        {
            if (!s_box)
            {
                return;
            }
            // Lines are built on every update to decide whether the box is shown, even though the
            // text is only written once a second.
            List<string> lines = Settings.ShowKeyHints.Value ? Lines() : null;
            bool shown = lines != null && lines.Count > 0;
            if (s_box.gameObject.activeSelf != shown)
            {
                s_box.gameObject.SetActive(shown);
                // Zero makes the text be written in this same call whenever the box appears.
                s_nextText = 0f;
            }
            if (!shown)
            {
                return;
            }
            var corners = new Vector3[4];
            __instance.m_player.GetWorldCorners(corners); // bottom left, top left, top right, bottom right
            // The player window's bottom right corner, then a small gap and
            // the offset setting
            s_box.position = corners[3];
            // With a zero offset setting the box sits 8 units right of and 8 below the window's
            // corner, in the parent's units.
            s_box.anchoredPosition += new Vector2(8f, -8f) + Settings.KeyHintsOffset.Value;
            if (Time.unscaledTime < s_nextText)
            {
                return;
            }
            s_nextText = Time.unscaledTime + 1f;
            s_text.text = string.Join("\n", lines);
            // Example: 3 lines give 14 + 22 × 3 = 80 tall, with 12 of the 14 taken by the text's
            // top and bottom padding.
            s_box.sizeDelta = new Vector2(380f, 14f + 22f * lines.Count);
        }

        // The box is hidden with the inventory window
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        [HarmonyPostfix]
        static void AfterHide()
        {
            if (s_box)
            {
                s_box.gameObject.SetActive(false);
            }
        }

        static List<string> Lines()
        {
            var lines = new List<string>();
            if (Settings.TrashEnabled.Value && Settings.TrashHoldKey.Value != KeyCode.None)
            {
                string key = Settings.KeyText(Settings.TrashHoldKey.Value);
                lines.Add("Hold " + Key + key + End + " + " + Key + "right-click" + End + ": mark items to delete");
                if (Settings.TrashDeleteKey.Value != KeyCode.None)
                {
                    lines.Add("Hold " + Key + key + End + " + " + Key + Settings.KeyText(Settings.TrashDeleteKey.Value).ToLowerInvariant() + End +
                        ": delete the marked items");
                }
            }
            if (Settings.TrashCanEnabled.Value)
            {
                lines.Add("Pick an item up, click the " + Key + "trash can" + End + ": delete it");
            }
            // Shown only to players who are allowed to use the key.
            if (Settings.KeyEnabled.Value && (!Settings.KeyAdminsOnly.Value ||
                Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin))
            {
                lines.Add(Key + Settings.ShortcutText(Settings.KeyShortcut.Value) + End + ": delete the item under the mouse, get its materials");
            }
            // No undo line when undo time is zero or the shortcut has no main key.
            if (Settings.UndoSeconds.Value > 0 && Settings.UndoShortcut.Value.MainKey != KeyCode.None)
            {
                lines.Add(Key + Settings.ShortcutText(Settings.UndoShortcut.Value) + End + ": undo");
            }
            return lines;
        }
    }
}
