// Stand-in for the one HarmonyX member (the Harmony fork that ships with BepInEx) the plug-in calls
// and Lib.Harmony lacks; it hands on to Lib.Harmony's UnpatchAll for this instance's own id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes only the patches registered under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
