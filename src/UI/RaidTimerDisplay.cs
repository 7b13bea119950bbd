/*
 * Rebuilds the HUD clock text as two-digit hours and minutes. When the timer is enabled and
 * RaidCountdown reports something to show, it adds a separator and either a localized countdown or
 * a host-data notice.
 */
using BaseRaidTimer.Configuration;
using BaseRaidTimer.Localization;
using BaseRaidTimer.Runtime;
using TMPro;

namespace BaseRaidTimer.UI
{
    internal static class RaidTimerDisplay
    {
        internal static void Append(TextMeshProUGUI timeText, int hours, int minutes)
        {
            // An hours value of int.MinValue leaves the text untouched.
            if (timeText == null || hours == int.MinValue) return;
            string time = $"{hours:D2}:{minutes:D2}";
            if (!ConfigManager.Enabled || !RaidCountdown.TryGet(out RaidState state, out int seconds))
            {
                // Rewrites the plain time so a previously appended countdown disappears; comparing
                // first avoids needless text updates.
                if (timeText.text != time) timeText.text = time;
                return;
            }

            timeText.enableWordWrapping = false;
            string text = time + Sep + GetText(state, seconds);
            if (timeText.text != text) timeText.text = text;
        }

        private static string GetText(RaidState state, int seconds)
        {
            if (state == RaidState.HostDataUnavailable)
                return I18n.Text("ui.raid.host_data_unavailable");
            return I18n.Text("ui.raid.countdown", FormatTime(RaidCountdown.Wait(seconds)));
        }

        private static string FormatTime(int totalSeconds)
        {
            // For example, 90061 s gives 1 day, 1 h, 1 min and 1 s and uses the days format, while
            // 3725 s gives 1 h, 2 min and 5 s.
            int days = totalSeconds / 86400;
            int hours = totalSeconds / 3600 % 24;
            int minutes = totalSeconds / 60 % 60;
            int seconds = totalSeconds % 60;
            if (days > 0)
                return I18n.Text("ui.duration.days", days, hours, minutes, seconds);
            return I18n.Text("ui.duration.time", hours, minutes, seconds);
        }

        private const string Sep = "  |  ";
    }
}
