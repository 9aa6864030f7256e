using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace OdinsReclaim
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "com.dalvibex.odinsreclaim";
        internal const string PluginName = "OdinsReclaim";
        internal const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;

        private Harmony _harmony;
        private float _nextErrorLog;

        private void Awake()
        {
            Log = Logger;
            // Settings are bound before patching, since the patches read them.
            Settings.Bind(Config);
            GuiAccess.Init();
            // The Harmony id is the plugin GUID, so UnpatchSelf on destroy removes only these
            // patches.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        private void Update()
        {
            Banner.Tick();
            try { InventoryKeys.Tick(); }
            catch (System.Exception e)
            {
                // Never let a binding hiccup break the frame, but say so once
                // every few seconds or the keys just look dead.
                if (Time.unscaledTime < _nextErrorLog) return;
                // This uses unscaled time, so the throttle keeps running while the game is paused.
                _nextErrorLog = Time.unscaledTime + 10f;
                Log.LogError("Inventory keys failed (check the keys in F1): " + e);
            }
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        internal static void Say(Player p, string text, bool always = false)
        {
            // `always` shows the message even with ShowReasons off.
            if (!p || (!always && !Settings.ShowReasons.Value)) return;
            // Two near-identical centre banners on one press read as a stutter.
            if (!Banner.Show(text))
                p.Message(MessageHud.MessageType.Center, text);
        }

        // " (Alt+R to undo)" etc, or empty when undo is off.
        internal static string UndoHint()
        {
            if (Settings.UndoSeconds.Value <= 0) return "";
            var s = Settings.UndoShortcut.Value;
            // No hint is shown when undo has no key bound.
            return s.MainKey != KeyCode.None ? " (" + Settings.ShortcutText(s) + " to undo)" : "";
        }
    }
}
