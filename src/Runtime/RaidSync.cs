/*
 * Syncs the host's raid countdown to clients over Fusion reliable data, following whichever runner
 * the game currently uses. A client sends Hello; the host records that player, replies, and on
 * every Tick pushes state to each recorded client. Clients treat a state as valid for five seconds
 * and ask again, within limits, once it goes stale. All state is static and tied to the bound
 * runner; shutdown, disconnect, host migration and scene loads clear it.
 */
using Fusion;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BaseRaidTimer.Runtime
{
    internal static class RaidSync
    {
        internal static void Bind()
        {
            NetworkRunner runner = GetRunner();
            // Called on every Tick, so an unchanged runner returns here; a different runner
            // unbinds the old one first.
            if (ReferenceEquals(_runner, runner)) return;
            Unbind();
            _runner = runner;
            if (_runner == null) return;

            _callbacks = new FusionCallbacksHandler
            {
                PlayerLeft = OnPlayerLeft,
                Shutdown = OnShutdown,
                DisconnectedFromServer = OnDisconnected,
                HostMigration = OnHostMigration,
                ReliableDataReceived = OnData,
                SceneLoadStart = OnSceneLoadStart
            };
            _runner.AddCallbacks(_callbacks);
            // A pure client asks for state right away, bypassing the request limits.
            if (_runner.IsClient && !_runner.IsServer) Request(_runner, true);
        }

        internal static void Tick(GameLogics logic)
        {
            Bind();
            NetworkRunner runner = _runner;
            if (runner == null) return;
            // The host pushes state on every call; a client only asks when its copy is older than
            // StateTimeout.
            if (runner.IsServer)
                Broadcast(runner, logic);
            else if (runner.IsClient && !IsFresh())
                Request(runner, false);
        }

        /// <summary>
        /// Returns false when nothing fresh has arrived, which RaidCountdown reports as host data
        /// unavailable; visible is false for a Hidden message.
        /// </summary>
        internal static bool TryGet(out bool visible, out int seconds)
        {
            visible = false;
            seconds = 0;
            if (!IsFresh()) return false;
            visible = _visible;
            seconds = _seconds;
            return true;
        }

        internal static bool IsPacket(ArraySegment<byte> data)
        {
            byte[] bytes = data.Array;
            // Checks only the four-byte marker at the segment's offset, not length or version;
            // TryRead does the full validation.
            if (bytes == null || data.Count < 4) return false;
            int i = data.Offset;
            return bytes[i] == 66 && bytes[i + 1] == 82 && bytes[i + 2] == 84 && bytes[i + 3] == 83;
        }

        private static NetworkRunner GetRunner()
        {
            Mainframe mainframe = Mainframe.code;
            return mainframe == null || mainframe.Networking == null ? null : mainframe.Networking.CurrentRunner;
        }

        private static void Broadcast(NetworkRunner runner, GameLogics logic)
        {
            // Nothing is built or sent until some client has said Hello.
            if (Clients.Count == 0) return;
            byte[] packet = CreateState(logic);
            foreach (PlayerRef player in runner.ActivePlayers)
            {
                if (player != runner.LocalPlayer && Clients.Contains(player))
                    runner.SendReliableDataToPlayer(player, packet);
            }
        }

        private static void SendState(NetworkRunner runner, PlayerRef player)
        {
            if (player == runner.LocalPlayer) return;
            runner.SendReliableDataToPlayer(player, CreateState(GameLogics.code));
        }

        private static byte[] CreateState(GameLogics logic)
        {
            if (!RaidCountdown.TryGetHost(logic, out int seconds))
                return CreatePacket(MessageType.Hidden, 0);
            return CreatePacket(MessageType.Countdown, seconds);
        }

        private static void Request(NetworkRunner runner, bool force)
        {
            float now = Time.time;
            // Non-forced requests need fewer than MaxRequests already sent and RequestInterval
            // elapsed; the -2 start lets the first one go at once. For example, a forced request
            // at bind makes the count 1, then requests at 2 s and 4 s bring it to 3, and then
            // nothing more is sent until state arrives.
            if (!force && (_requestCount >= MaxRequests || now - _lastRequestAt < RequestInterval)) return;
            runner.SendReliableDataToServer(CreatePacket(MessageType.Hello, 0));
            _lastRequestAt = now;
            _requestCount++;
        }

        private static void OnData(NetworkRunner runner, PlayerRef player, ArraySegment<byte> data)
        {
            if (!ReferenceEquals(runner, _runner) || !TryRead(data, out MessageType type, out int seconds)) return;
            if (runner.IsServer)
            {
                // HashSet.Add returns false for a repeated Hello, so only a player's first Hello
                // gets an immediate reply; later ones rely on the regular broadcasts.
                if (type == MessageType.Hello && Clients.Add(player))
                    SendState(runner, player);
                return;
            }
            if (!runner.IsClient || type == MessageType.Hello) return;

            // Every accepted Hidden or Countdown message refreshes the timestamp and resets the
            // request counter.
            _hasState = true;
            _visible = type == MessageType.Countdown;
            _seconds = _visible ? seconds : 0;
            _receivedAt = Time.time;
            _requestCount = 0;
        }

        private static void OnPlayerLeft(NetworkRunner runner, PlayerRef player)
        {
            if (ReferenceEquals(runner, _runner) && runner.IsServer) Clients.Remove(player);
        }

        private static void OnShutdown(NetworkRunner runner, ShutdownReason reason) { Drop(runner); }
        private static void OnDisconnected(NetworkRunner runner) { Drop(runner); }

        private static void OnHostMigration(NetworkRunner runner, HostMigrationToken token)
        {
            // Keeps the runner and its callbacks but clears clients, received state and request
            // limits.
            if (ReferenceEquals(runner, _runner)) Reset();
        }

        private static void OnSceneLoadStart(NetworkRunner runner)
        {
            if (ReferenceEquals(runner, _runner))
            {
                // Clears received state and request limits but, unlike Reset, keeps the host's
                // client list.
                ClearState();
                _lastRequestAt = -2f;
                _requestCount = 0;
            }
        }

        private static bool IsFresh()
        {
            // For example, state received at 10.0 s stays fresh until 15.0 s.
            return _hasState && Time.time - _receivedAt <= StateTimeout;
        }

        private static bool TryRead(ArraySegment<byte> data, out MessageType type, out int seconds)
        {
            type = MessageType.Hello;
            seconds = 0;
            // Accepts only exactly PacketSize bytes carrying the marker, ProtocolVersion 1 and a
            // known type.
            if (data.Count != PacketSize || !IsPacket(data)) return false;
            byte[] bytes = data.Array;
            int i = data.Offset;
            if (bytes[i + 4] != ProtocolVersion) return false;
            type = (MessageType)bytes[i + 5];
            if (type != MessageType.Hello && type != MessageType.Hidden && type != MessageType.Countdown) return false;
            // Rebuilds the value little-endian; a value with the top bit set comes out negative
            // and is rejected, but only for Countdown.
            seconds = bytes[i + 8] | bytes[i + 9] << 8 | bytes[i + 10] << 16 | bytes[i + 11] << 24;
            return type != MessageType.Countdown || seconds >= 0;
        }

        private static byte[] CreatePacket(MessageType type, int seconds)
        {
            // Layout: the marker in bytes 0-3, then version, type, two zero bytes and the seconds
            // little-endian. For example, 300 gives 44, 1, 0, 0 in bytes 8-11.
            return new byte[]
            {
                66, 82, 84, 83, ProtocolVersion, (byte)type, 0, 0,
                (byte)seconds, (byte)(seconds >> 8), (byte)(seconds >> 16), (byte)(seconds >> 24)
            };
        }

        private static void Unbind()
        {
            NetworkRunner runner = _runner;
            FusionCallbacksHandler callbacks = _callbacks;
            _runner = null;
            _callbacks = null;
            Reset();
            if (runner != null && callbacks != null) runner.RemoveCallbacks(callbacks);
        }

        private static void Drop(NetworkRunner runner)
        {
            // On shutdown or disconnect only references and state are cleared; the callbacks are
            // not removed from that runner.
            if (!ReferenceEquals(runner, _runner)) return;
            _runner = null;
            _callbacks = null;
            Reset();
        }

        private static void Reset()
        {
            Clients.Clear();
            ClearState();
            _lastRequestAt = -2f;
            _requestCount = 0;
        }

        private static void ClearState()
        {
            _hasState = false;
            _visible = false;
            _seconds = 0;
            _receivedAt = 0f;
        }

        private static NetworkRunner _runner;
        private static FusionCallbacksHandler _callbacks;
        private static readonly HashSet<PlayerRef> Clients = new HashSet<PlayerRef>();
        private static bool _hasState;
        private static bool _visible;
        private static int _seconds;
        private static float _receivedAt;
        private static float _lastRequestAt = -2f;
        private static int _requestCount;
        private const int PacketSize = 12;
        private const byte ProtocolVersion = 1;
        private const float StateTimeout = 5f;
        private const float RequestInterval = 2f;
        private const int MaxRequests = 3;

        private enum MessageType : byte { Hello = 0, Hidden = 1, Countdown = 2 }
    }
}
