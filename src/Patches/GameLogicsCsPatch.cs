/*
 * After every GameLogics.CS call, passes the instance to RaidSync.Tick, which binds the runner and
 * then sends or requests countdown state.
 */
using BaseRaidTimer.Runtime;
using HarmonyLib;

namespace BaseRaidTimer.Patches
{
    [HarmonyPatch(typeof(GameLogics), "CS")]
    internal static class GameLogicsCsPatch
    {
        private static void Postfix(GameLogics __instance)
        {
            RaidSync.Tick(__instance);
        }
    }
}
