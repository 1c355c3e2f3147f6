// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony lacks: removes the patches made
// under this instance's ID, by Lib.Harmony's own UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
