/*
 * Stand-in for the one Harmony member that the loader's own Harmony build has and the served
 * Lib.Harmony lacks: UnpatchSelf, which removes every patch made under this instance's ID.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
