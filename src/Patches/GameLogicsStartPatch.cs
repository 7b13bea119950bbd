/*
 * After GameLogics.Start, binds RaidSync to the current network runner so a joining client can
 * request state right away.
 */
using BaseRaidTimer.Runtime;
using HarmonyLib;

namespace BaseRaidTimer.Patches
{
    [HarmonyPatch(typeof(GameLogics), "Start")]
    internal static class GameLogicsStartPatch
    {
        private static void Postfix()
        {
            RaidSync.Bind();
        }
    }
}
