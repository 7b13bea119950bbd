/*
 * Skips the game's reliable-data handler for any payload that starts with the raid marker, while
 * other payloads reach it unchanged; RaidSync reads its own packets through the runner callbacks
 * added in Bind.
 */
using BaseRaidTimer.Runtime;
using Fusion;
using HarmonyLib;
using System;

namespace BaseRaidTimer.Patches
{
    [HarmonyPatch(typeof(NetworkRunnerCallbackManager), "OnReliableDataReceived", new[] { typeof(NetworkRunner), typeof(PlayerRef), typeof(ArraySegment<byte>) })]
    internal static class ReliableDataLogPatch
    {
        private static bool Prefix(ArraySegment<byte> data)
        {
            return !RaidSync.IsPacket(data);
        }
    }
}
