/*
 * Shows one short-lived text notice over the inventory gui. Show builds it on first use, then sets
 * the text and restarts a four-second deadline. Tick must be called repeatedly to fade it, and to
 * hide it once the deadline passes or the inventory closes. Place applies the configured offset
 * and does nothing before the first build.
 */
using UnityEngine;
using UnityEngine.UI;

namespace OdinsReclaim;

/// Result notice parented to the gui, hidden when the inventory is.
internal static class Banner
{
    private const float Seconds = 4f, FadeSeconds = 0.5f;
    private static GameObject s_root;
    private static CanvasGroup s_group;
    private static TMPro.TMP_Text s_text;
    /// <summary>
    /// Deadline in unscaled time, so a paused or slowed game does not stretch the notice.
    /// </summary>
    private static float s_until;

    internal static bool Show(string text)
    {
        InventoryGui gui = InventoryGui.instance;
        // Returns false when there is no visible inventory, so the caller knows nothing was shown.
        if (!gui || !InventoryGui.IsVisible())
            return false;
        // A destroyed root also compares as false here, so the notice is rebuilt when the gui
        // object it hung on is gone.
        if (!s_root && !Build(gui))
            return false;
        s_text.text = text;
        s_root.SetActive(true);
        s_group.alpha = 1f;
        s_until = Time.unscaledTime + Seconds;
        return true;
    }

    internal static void Tick()
    {
        if (!s_root || !s_root.activeSelf)
            return;
        float left = s_until - Time.unscaledTime;
        // Over the last half second, alpha falls with the time left: 0.25 s left gives 0.25 / 0.5
        // = 0.5.
        if (left <= 0f || !InventoryGui.IsVisible())
            s_root.SetActive(false);
        else
            s_group.alpha = Mathf.Clamp01(left / FadeSeconds);
    }

    private static bool Build(InventoryGui gui)
    {
        Canvas canvas = gui.GetComponentInParent<Canvas>(); // the Valheim gui canvas, never our own
        Transform parent = canvas ? canvas.rootCanvas.transform : gui.transform;
        TMPro.TMP_Text font = gui.m_recipeName; // a live gui label, for the game's font
        // Without that label nothing is built and Show returns false, so the build is tried again
        // on the next Show.
        if (!font)
            return false;

        s_root = new GameObject("OdinsReclaim_Banner", typeof(RectTransform));
        s_root.transform.SetParent(parent, false);
        Canvas own = s_root.AddComponent<Canvas>(); // own order above the gui, for the fade
        own.overrideSorting = true;
        own.sortingOrder = 30000;
        s_group = s_root.AddComponent<CanvasGroup>();
        // Clicks pass through the notice to the gui below.
        s_group.blocksRaycasts = false;
        s_group.interactable = false;

        RectTransform rt = (RectTransform)s_root.transform;
        // Anchor and pivot are at the top centre, so Place's offset is measured down from the top
        // edge.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        Place();
        rt.sizeDelta = new Vector2(1100f, 46f);

        Image bg = s_root.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.8f);
        bg.raycastTarget = false;

        var textObj = new GameObject("Text", typeof(RectTransform));
        textObj.transform.SetParent(s_root.transform, false);
        var textRect = (RectTransform)textObj.transform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(18f, 4f);
        textRect.offsetMax = new Vector2(-18f, -4f);
        var text = textObj.AddComponent<TMPro.TextMeshProUGUI>();
        text.font = font.font;
        text.fontSharedMaterial = font.fontSharedMaterial;
        text.enableAutoSizing = true;
        text.fontSizeMin = 14;
        text.fontSizeMax = 24;
        text.alignment = TMPro.TextAlignmentOptions.Center;
        text.color = new Color(1.0f, 0.92f, 0.75f);
        text.richText = true;
        text.raycastTarget = false;
        s_text = text;

        s_root.SetActive(false);
        return true;
    }

    internal static void Place()
    {
        if (!s_root)
            return;
        ((RectTransform)s_root.transform).anchoredPosition = new Vector2(0f, -24f) + Settings.BannerOffset.Value;
    }
}
