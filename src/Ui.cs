using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace OdinsReclaim;

/// Shared bits of UI: the mod's own icons and the game's Yes/No popup.
internal static class Ui
{
    private static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();

    /// The PNG embedded in the mod under this name, as a sprite; loaded once.
    /// Null (with one error in the log) when it is missing.
    internal static Sprite Icon(string name)
    {
        if (s_icons.TryGetValue(name, out Sprite known))
            return known;
        Sprite sprite = null;
        using (Stream stream = typeof(Ui).Assembly.GetManifestResourceStream(name))
        {
            if (stream == null)
            {
                Plugin.Log.LogError("The image " + name + " is missing from the mod");
            }
            else
            {
                var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                var tex = new Texture2D(2, 2);
                tex.LoadImage(bytes.ToArray());
                sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }
        s_icons[name] = sprite;
        return sprite;
    }

    /// The game's Yes/No popup: Yes closes it and runs onYes, No just closes it.
    /// False, and nothing shown, when the game can't show a popup now.
    internal static bool Confirm(string title, string message, Action onYes)
    {
        if (!UnifiedPopup.IsAvailable())
            return false;
        UnifiedPopup.Push(new YesNoPopup(title, message, () =>
        {
            UnifiedPopup.Pop();
            onYes();
        }, () => UnifiedPopup.Pop(), false));
        return true;
    }
}
