/*
 * Decides what raid countdown the HUD should show. A host, a dedicated server or a single-player
 * session reads the siege timer directly from GameLogics, while a client relies on the last state
 * synced by RaidSync. Wait then turns the stored value into the displayed wait.
 */
using Fusion;
using UnityEngine;

namespace BaseRaidTimer.Runtime
{
    internal enum RaidState { Countdown, HostDataUnavailable }

    internal static class RaidCountdown
    {
        internal static bool TryGet(out RaidState state, out int seconds)
        {
            state = RaidState.Countdown;
            seconds = 0;
            GameLogics logic = GameLogics.code;
            Mainframe mainframe = Mainframe.code;
            if (logic == null || mainframe == null || mainframe.Networking == null) return false;

            if (!mainframe.Networking.IsDedicatedServer && !mainframe.Networking.IsInSinglePlayerGameSession && !mainframe.Networking.IsServerAndInGameSession)
            {
                if (!RaidSync.TryGet(out bool visible, out seconds))
                {
                    // Still returns true so the HUD shows a notice instead of hiding the timer.
                    state = RaidState.HostDataUnavailable;
                    return true;
                }
                state = RaidState.Countdown;
                return visible;
            }

            return TryGetHost(logic, out seconds);
        }

        internal static bool TryGetHost(GameLogics logic, out int seconds)
        {
            seconds = 0;
            Mainframe mainframe = Mainframe.code;
            if (logic == null || mainframe == null || mainframe.WorldManager == null) return false;

            GlobalData data = mainframe.GlobalData;
            if (data == null || data.Object == null) return false;
            // No countdown while raid difficulty is None or game time is at most 1, unless a
            // slaver attack is under way.
            if (mainframe.WorldManager.EnemyRaidDifficulty == EnemyRaidDifficulty.None && !logic.SlaverAttacking) return false;
            if (data.GameTime <= 1 && !logic.SlaverAttacking) return false;

            float raw = logic.nextSiegeTime;
            if (float.IsNaN(raw) || float.IsInfinity(raw)) return false;

            // Floors and clamps at zero, so 12.7 becomes 12 and -3.2 becomes 0.
            seconds = Mathf.Max(0, Mathf.FloorToInt(raw));
            return true;
        }

        internal static int Wait(int siege)
        {
            // At night the value is halved, rounding up: 7 gives 4 and 8 gives 4. Zero or a
            // negative value gives 0.
            if (siege <= 0) return 0;
            WorldScene scene = WorldScene.code;
            if (scene != null && scene.IsNight)
                return (siege + 1) / 2;
            return siege;
        }
    }
}
