// Stand-in for HarmonyX's Harmony.UnpatchSelf (BepInEx ships HarmonyX; Lib.Harmony 2.4.3 lacks it).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// Removes only the patches made with this Harmony instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
