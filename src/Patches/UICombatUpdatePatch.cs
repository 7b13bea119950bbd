/*
 * After each combat HUD update, reads the private hour text and the last shown hours and minutes
 * through Harmony's triple-underscore field injection, then hands them to RaidTimerDisplay to
 * rebuild the clock text.
 */
using BaseRaidTimer.UI;
using HarmonyLib;
using TMPro;

namespace BaseRaidTimer.Patches
{
    [HarmonyPatch(typeof(UICombat), "Update")]
    internal static class UICombatUpdatePatch
    {
        private static void Postfix(
            TextMeshProUGUI ___tmpHour,
            int ___lastEnviroHoursShown,
            int ___lastEnviroMinutesShown)
        {
            RaidTimerDisplay.Append(___tmpHour, ___lastEnviroHoursShown, ___lastEnviroMinutesShown);
        }
    }
}
