// Stand-in for Photon Fusion 1.x, the game's networking: a runner whose single, host, server or
// client session runs over TCP on 127.0.0.1, carrying length-prefixed messages unchanged, and
// callbacks raised from its per-frame Poll. Host migration needs Photon's cloud: it never happens here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Fusion
{
    public enum GameMode { Single, Host, Server, Client }

    /// <summary>
    /// Only Ok exists here, while Fusion's ShutdownReason has many more values for failed or
    /// refused sessions.
    /// </summary>
    public enum ShutdownReason { Ok }

    public sealed class HostMigrationToken { }

    public sealed class NetworkObject { }

    public readonly record struct PlayerRef(int PlayerId);

    /// <summary>
    /// Only six callbacks are declared here. Fusion's interface also declares OnPlayerJoined,
    /// OnInput, OnConnectedToServer and others, which any implementer there must provide.
    /// </summary>
    public interface INetworkRunnerCallbacks
    {
        void OnPlayerLeft(NetworkRunner runner, PlayerRef player);
        void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason);
        void OnDisconnectedFromServer(NetworkRunner runner);
        void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken);
        void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ArraySegment<byte> data);
        void OnSceneLoadStart(NetworkRunner runner);
    }

    /// <summary>Callbacks as delegates: each one that is set runs when the runner raises its event.</summary>
    public sealed class FusionCallbacksHandler : INetworkRunnerCallbacks
    {
        public Action<NetworkRunner, PlayerRef> PlayerLeft { get; set; }
        public Action<NetworkRunner, ShutdownReason> Shutdown { get; set; }
        public Action<NetworkRunner> DisconnectedFromServer { get; set; }
        public Action<NetworkRunner, HostMigrationToken> HostMigration { get; set; }
        public Action<NetworkRunner, PlayerRef, ArraySegment<byte>> ReliableDataReceived { get; set; }
        public Action<NetworkRunner> SceneLoadStart { get; set; }

        public void OnPlayerLeft(NetworkRunner runner, PlayerRef player) { PlayerLeft?.Invoke(runner, player); }
        public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason) { Shutdown?.Invoke(runner, shutdownReason); }
        public void OnDisconnectedFromServer(NetworkRunner runner) { DisconnectedFromServer?.Invoke(runner); }
        public void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken) { HostMigration?.Invoke(runner, hostMigrationToken); }
        public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ArraySegment<byte> data) { ReliableDataReceived?.Invoke(runner, player, data); }
        public void OnSceneLoadStart(NetworkRunner runner) { SceneLoadStart?.Invoke(runner); }
    }

    public sealed class NetworkRunner
    {
        /// <summary>No player: a dedicated server's own, and the server's as a client sees it.</summary>
        private static readonly PlayerRef None = new PlayerRef(-1);

        private readonly List<INetworkRunnerCallbacks> _callbacks = new List<INetworkRunnerCallbacks>();
        private readonly Dictionary<PlayerRef, TcpClient> _peers = new Dictionary<PlayerRef, TcpClient>();
        private TcpListener _listener;
        private int _nextPlayer = 1;

        public GameMode GameMode { get; private set; }
        public bool IsServer { get { return GameMode != GameMode.Client; } }
        public bool IsClient { get { return GameMode != GameMode.Server; } }
        public PlayerRef LocalPlayer { get { return GameMode == GameMode.Server ? None : new PlayerRef(0); } }
        public IEnumerable<PlayerRef> ActivePlayers { get { return _peers.Keys.Append(LocalPlayer).Where(p => p != None); } }
        /// <summary>The port a host or server listens on.</summary>
        public int Port { get; private set; }

        /// <summary>Starts the session; a host or server listens on the port (0 picks a free one), a client connects to it.</summary>
        public void StartGame(GameMode mode, int port)
        {
            // Starting is synchronous here and takes a port, whereas Fusion's StartGame takes
            // StartGameArgs and returns a task that completes once the session has started or
            // failed.
            GameMode = mode;
            Port = port;
            if (mode == GameMode.Client)
            {
                _peers[None] = new TcpClient(IPAddress.Loopback.ToString(), port);
            }
            else if (mode != GameMode.Single)
            {
                _listener = new TcpListener(IPAddress.Loopback, port);
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            }
        }

        public void AddCallbacks(INetworkRunnerCallbacks callbacks) { _callbacks.Add(callbacks); }
        public void RemoveCallbacks(INetworkRunnerCallbacks callbacks) { _callbacks.Remove(callbacks); }

        public void SendReliableDataToPlayer(PlayerRef player, byte[] data)
        {
            if (_peers.TryGetValue(player, out TcpClient peer)) Send(peer, data);
        }

        public void SendReliableDataToServer(byte[] data) { SendReliableDataToPlayer(None, data); }

        /// <summary>The game loads a scene: raises SceneLoadStart.</summary>
        public void LoadScene() { Raise(c => c.OnSceneLoadStart(this)); }

        /// <summary>Runs once a frame: accepts players, hands on each received message, notices peers that went.</summary>
        public void Poll()
        {
            while (_listener != null && _listener.Pending())
                _peers[new PlayerRef(_nextPlayer++)] = _listener.AcceptTcpClient();
            foreach (KeyValuePair<PlayerRef, TcpClient> peer in _peers.ToList())
            {
                Stream stream = peer.Value.GetStream();
                while (peer.Value.Available > 0)
                {
                    ArraySegment<byte> data = Read(stream, BitConverter.ToInt32(Read(stream, 4)));
                    Raise(c => c.OnReliableDataReceived(this, peer.Key, data));
                }
                if (!peer.Value.Client.Poll(0, SelectMode.SelectRead) || peer.Value.Available > 0) continue;
                peer.Value.Close();
                _peers.Remove(peer.Key);
                if (IsServer) Raise(c => c.OnPlayerLeft(this, peer.Key));
                else Raise(c => c.OnDisconnectedFromServer(this));
            }
        }

        public void Shutdown()
        {
            // This closes everything and raises OnShutdown before returning, whereas in Fusion
            // Shutdown is asynchronous and returns a task.
            _listener?.Stop();
            _listener = null;
            foreach (TcpClient peer in _peers.Values) peer.Close();
            _peers.Clear();
            Raise(c => c.OnShutdown(this, ShutdownReason.Ok));
        }

        private void Raise(Action<INetworkRunnerCallbacks> callback)
        {
            foreach (INetworkRunnerCallbacks callbacks in _callbacks.ToList()) callback(callbacks);
        }

        private static void Send(TcpClient peer, byte[] data)
        {
            Stream stream = peer.GetStream();
            stream.Write(BitConverter.GetBytes(data.Length));
            stream.Write(data);
        }

        private static byte[] Read(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }
    }
}
