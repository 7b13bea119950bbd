// Stand-in for the game itself (Assembly-CSharp, global namespace): the world state the plugin reads,
// the siege check, the combat HUD clock, and the networking that starts sessions. Harmony finds the
// patched methods, fields and parameters by these names.
using Fusion;
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public enum EnemyRaidDifficulty { None, Easy, Normal, Hard }

public class Mainframe : MonoBehaviour
{
    public static Mainframe code;

    public Networking Networking;
    public WorldManager WorldManager;
    public GlobalData GlobalData;
}

public class Networking
{
    public NetworkRunner CurrentRunner;

    public bool IsDedicatedServer { get { return CurrentRunner != null && !CurrentRunner.IsClient; } }
    public bool IsInSinglePlayerGameSession { get { return CurrentRunner != null && CurrentRunner.GameMode == GameMode.Single; } }
    public bool IsServerAndInGameSession { get { return CurrentRunner != null && CurrentRunner.IsServer; } }

    /// <summary>Starts a session with the game's callbacks registered, then loads the world scene.</summary>
    public void StartSession(GameMode mode, int port)
    {
        CurrentRunner = new NetworkRunner();
        CurrentRunner.AddCallbacks(new NetworkRunnerCallbackManager());
        CurrentRunner.StartGame(mode, port);
        CurrentRunner.LoadScene();
    }
}

/// <summary>The game's own Fusion callbacks.</summary>
public class NetworkRunnerCallbackManager : INetworkRunnerCallbacks
{
    public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ArraySegment<byte> data)
    {
        Console.WriteLine($"[Game] reliable data from player {player.PlayerId}: {BitConverter.ToString(data.Array, data.Offset, data.Count)}");
    }

    public void OnDisconnectedFromServer(NetworkRunner runner)
    {
        // The host went: the client leaves the session.
        Console.WriteLine("[Game] disconnected from the host");
        if (Mainframe.code.Networking.CurrentRunner == runner) Mainframe.code.Networking.CurrentRunner = null;
    }

    public void OnPlayerLeft(NetworkRunner runner, PlayerRef player) { }
    public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason) { }
    public void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken) { }
    public void OnSceneLoadStart(NetworkRunner runner) { }
}

public class WorldManager : MonoBehaviour
{
    public EnemyRaidDifficulty EnemyRaidDifficulty;
}

public class GlobalData : MonoBehaviour
{
    /// <summary>Set once the object is spawned on the network.</summary>
    public NetworkObject Object;
    public float GameTime;
}

public class WorldScene : MonoBehaviour
{
    public static WorldScene code;

    public bool IsNight;
    /// <summary>The time of day that the HUD clock shows.</summary>
    public int Hours;
    public int Minutes;
}

public class GameLogics : MonoBehaviour
{
    public static GameLogics code;

    public bool SlaverAttacking;
    /// <summary>Seconds until the next base raid.</summary>
    public float nextSiegeTime;
    private float lastSiegeCheck;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        code = this;
        lastSiegeCheck = Time.time;
    }

    /// <summary>The siege check: the host counts the raid timer down by the time elapsed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CS()
    {
        if (Mainframe.code.Networking.IsServerAndInGameSession) nextSiegeTime -= Time.time - lastSiegeCheck;
        lastSiegeCheck = Time.time;
    }
}

public class UICombat : MonoBehaviour
{
    private readonly TextMeshProUGUI tmpHour = new TextMeshProUGUI();
    private int lastEnviroHoursShown = int.MinValue;
    private int lastEnviroMinutesShown;

    /// <summary>Writes HH:MM into the clock when the shown hour or minute changes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        WorldScene scene = WorldScene.code;
        if (scene == null || scene.Hours == lastEnviroHoursShown && scene.Minutes == lastEnviroMinutesShown) return;
        lastEnviroHoursShown = scene.Hours;
        lastEnviroMinutesShown = scene.Minutes;
        tmpHour.text = $"{scene.Hours:D2}:{scene.Minutes:D2}";
    }
}
