// Stand-in for HarmonyX's Harmony.UnpatchSelf, which BepInEx 5 ships and the Lib.Harmony package lacks.
namespace HarmonyLib;

public static class HarmonyX {
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
