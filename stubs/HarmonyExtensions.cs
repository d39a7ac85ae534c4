// Stand-in for the one HarmonyX member that the plugin calls and Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
