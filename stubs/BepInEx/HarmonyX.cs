// Stand-in for HarmonyX, BepInEx's Harmony: its UnpatchSelf() over Lib.Harmony's UnpatchAll.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
