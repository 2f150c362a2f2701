// Stand-in for the one member the plug-in uses from the loader's Harmony fork, HarmonyX,
// which is not served: everything else is Lib.Harmony's.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Only this instance's id, so other owners' patches stay.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
