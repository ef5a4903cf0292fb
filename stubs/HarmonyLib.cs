// Stand-in for the one member of HarmonyX that the real Lib.Harmony package lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes only the patches made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
