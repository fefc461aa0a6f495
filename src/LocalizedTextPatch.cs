using HarmonyLib;
using StunShared.UI;

namespace VBloodTracker
{
    // Text the game writes to the active tracking line between frames is replaced at once, not on
    // the next frame. ApplyText's _isApplying keeps its own ForceSet from coming back here.
    [HarmonyPatch(typeof(LocalizedText), nameof(LocalizedText.ForceSet))]
    internal static class LocalizedTextPatch
    {
        private static void Postfix(LocalizedText __instance)
        {
            if (__instance.Pointer == VBloodTrackerPlugin.ActiveTextPtr)
            {
                VBloodTrackerPlugin.ApplyText(__instance);
            }
        }
    }
}
