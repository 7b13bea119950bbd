/*
 * Drives the BaseRaidTimer plugin through the Program example. Each test rebuilds the game with
 * Program.Build options, steps time with Frame and reads the HUD text from Program.Clock. Network
 * tests pair the plugin's runner with extra runners made by Peer; whatever those runners receive
 * collects in _received and is compared with arrays built by Packet. The config test instead
 * starts the example in a child process, because this process has already loaded the plugin.
 */
using BaseRaidTimer;
using Fusion;
using HarmonyLib;
using ModSettingsMenu.Api;
using SunkenlandLocalizationAPI.Api;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The plugin is loaded once, as the example loads it, and plays each role against a second runner
/// on loopback. Its state is static, so the tests run one after another (one class).
/// </summary>
public sealed class PluginTests : IDisposable
{
    private const string Unavailable = "12:00  |  Raid: host data unavailable";
    /// <summary>
    /// Console output of Program.Load, captured once by the static constructor and searched by the
    /// load test.
    /// </summary>
    private static readonly string Log;
    /// <summary>
    /// Runners opened by Peer during one test. Dispose shuts them down, and client tests rely on
    /// index 0 being the host peer that JoinAsClient creates first.
    /// </summary>
    private readonly List<NetworkRunner> _peers = new List<NetworkRunner>();
    /// <summary>
    /// Every reliable message any of this test's peers receives, copied into plain arrays so
    /// Assert.Equal compares their contents.
    /// </summary>
    private readonly List<byte[]> _received = new List<byte[]>();
    private PlayerRef _client;

    static PluginTests()
    {
        // A config file left by an earlier run would feed stored values into Bind, so the folder
        // is removed before the plugin loads and writes the file afresh.
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        Log = Printed(Program.Load);
    }

    public void Dispose()
    {
        // xUnit calls Dispose after each test, so every runner the test opened is shut down and
        // its sockets are closed before the next test starts.
        foreach (NetworkRunner peer in _peers) peer.Shutdown();
    }

    [Fact]
    public void Load_LogsTheBannerBindsEnabledRegistersSettingsAndPatchesTheGame()
    {
        Assert.Contains("BaseRaidTimer is initializing...", Log);
        Assert.Contains("Author: IxtaVex", Log);
        Assert.Contains("BaseRaidTimer is initialized.", Log);
        Assert.DoesNotContain("Failed", Log);
        // The file exists only because Bind writes it, and the static constructor removed any
        // older copy, so the default value is what appears.
        Assert.Contains("Enabled = true", File.ReadAllText("BepInEx/config/IxtaVex.Sunkenland.BaseRaidTimer.cfg"));
        ModSettingsModOptions entry = ModSettingsRegistry.Mods[PluginInfo.PLUGIN_GUID];
        Assert.Equal(("Base Raid Timer", "Shows the time until the next base raid next to the HUD clock."), (entry.LocalizedName(), entry.Description));
        // Lists the names of every method Harmony has patched, sorted, so the plugin must patch
        // exactly these four and nothing more.
        Assert.Equal(new[] { "CS", "OnReliableDataReceived", "Start", "Update" }, Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
    }

    [Fact]
    public void Hud_AppendsTheCountdownToTheClockAndCountsDown()
    {
        // 3700 seconds is 1 h 1 min 40 s, shown as 01:01:40, and one second of frames later it
        // reads 01:01:39.
        Program.Build("--siege", "3700", "--clock", "08:15");
        Frame(0);
        Assert.Equal("08:15  |  Raid in 01:01:40", Program.Clock);
        Frame(1);
        Assert.Equal("08:15  |  Raid in 01:01:39", Program.Clock);
    }

    [Theory]
    [InlineData("--siege 7 --night", "12:00  |  Raid in 00:00:04")]
    [InlineData("--siege 90061", "12:00  |  Raid in 1d 01:01:01")]
    [InlineData("--siege -5", "12:00  |  Raid in 00:00:00")]
    [InlineData("--raids None", "12:00")]
    [InlineData("--raids None --slavers", "12:00  |  Raid in 01:00:00")]
    [InlineData("--game-time 1", "12:00")]
    [InlineData("--siege NaN", "12:00")]
    public void Hud_FollowsTheCountdownRules(string options, string expected)
    {
        // 90061 is 86400 + 3600 + 60 + 1, so the row expects one day and 01:01:01. 7 with --night
        // shows 00:00:04, half of 7 rounded up, and -5 is held at zero.
        Program.Build(options.Split(' '));
        Frame(0);
        Assert.Equal(expected, Program.Clock);
    }

    [Fact]
    public void Hud_LeavesAClockNotYetShownAlone()
    {
        Program.Build();
        // With WorldScene.code null, the frame must pass without throwing and leave Program.Clock
        // unset.
        WorldScene.code = null;
        Frame();
        Assert.Null(Program.Clock);
    }

    [Theory]
    [InlineData("Enabled = false", "12:00")]
    [InlineData("Enabled = maybe", "12:00  |  Raid in 00:59:59")]
    public void Config_EnabledFalseShowsTheClockAloneAndAnUnreadableValueFallsBack(string line, string expected)
    {
        // The temp folder acts as the game folder, and the child process runs there, so the stub's
        // relative config path resolves to the file written below.
        string game = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", PluginInfo.PLUGIN_GUID + ".cfg"), $"[Base Raid Timer]\n{line}\n");
        ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\" --seconds 1") { WorkingDirectory = game, RedirectStandardOutput = true };
        using Process example = Process.Start(start);
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        // Only the last printed line is compared. For maybe, converting to bool throws
        // FormatException, which Bind catches, so Enabled keeps its default of true and the
        // countdown still shows.
        Assert.Equal(expected, output.Trim().Split('\n').Last());
    }

    [Fact]
    public void Host_AnswersHelloAtOnceThenEveryTickOnlyToClientsThatSaidHello()
    {
        Program.Build("--role", "host", "--port", "0");
        NetworkRunner host = Mainframe.code.Networking.CurrentRunner;
        NetworkRunner client = Peer(GameMode.Client, host.Port);
        NetworkRunner silent = Peer(GameMode.Client, host.Port);
        client.SendReliableDataToServer(Packet(0, 0));
        // Accepts both clients and hands the hello to the plugin, whose answer the client then
        // reads.
        host.Poll();
        client.Poll();
        Assert.Equal(Packet(2, 3600), Assert.Single(_received));
        Frame(1);
        client.Poll();
        silent.Poll();
        // Both clients feed the same _received, so exactly two entries show that the tick went to
        // the client that said hello and not to silent. The count has dropped from 3600 to 3599.
        Assert.Equal(new[] { Packet(2, 3600), Packet(2, 3599) }, _received);
        Assert.Equal("12:00  |  Raid in 00:59:59", Program.Clock);
    }

    [Fact]
    public void GameHandler_GetsOtherDataButNeverThePluginPackets()
    {
        Program.Build("--role", "host", "--port", "0");
        NetworkRunner client = Peer(GameMode.Client, Mainframe.code.Networking.CurrentRunner.Port);
        client.SendReliableDataToServer(Packet(0, 0));
        client.SendReliableDataToServer(new byte[] { 1, 2, 3 });
        // The hello and three other bytes arrive in one frame, and only the second message reaches
        // the game's handler. It comes from player 1, the first number the stub's listener hands
        // out.
        Assert.Equal("[Game] reliable data from player 1: 01-02-03", Printed(() => Frame()).Trim());
    }

    [Fact]
    public void Client_SaysHelloOnJoiningAndShowsTheHostStateWithItsOwnNightHalving()
    {
        JoinAsClient("--night");
        Assert.Equal(Packet(0, 0), Assert.Single(_received));
        Frame();
        Assert.Equal(Unavailable, Program.Clock);
        Send(Packet(2, 7));
        Assert.Equal("12:00  |  Raid in 00:00:04", Program.Clock);
        // 7 seconds halved by --night shows 4. The same value is still shown 4.9 seconds on, and
        // 5.1 seconds after arrival it counts as gone.
        Frame(4.9f);
        Assert.Equal("12:00  |  Raid in 00:00:04", Program.Clock);
        Frame(0.2f);
        Assert.Equal(Unavailable, Program.Clock);
        Send(Packet(1, 0));
        Assert.Equal("12:00", Program.Clock);
    }

    [Fact]
    public void Client_ReRequestsAtMostThreeTimesTwoSecondsApart()
    {
        JoinAsClient();
        // No re-request comes before 2 seconds, and after about 9.9 seconds there are 3 messages
        // in all, the hello included.
        Run(1.9f);
        Assert.Single(_received);
        Run(8);
        Assert.Equal(3, _received.Count);
    }

    [Fact]
    public void Client_DropsTheHostStateOnSceneLoadAndWhenTheHostGoes()
    {
        JoinAsClient();
        Send(Packet(2, 60));
        // A scene load on the plugin's runner drops the host state until the host sends again.
        Mainframe.code.Networking.CurrentRunner.LoadScene();
        Frame();
        Assert.Equal(Unavailable, Program.Clock);
        Send(Packet(2, 60));
        Assert.Equal("12:00  |  Raid in 00:01:00", Program.Clock);
        // Shutting the host peer closes its socket, and the test expects the next frame to notice
        // this and drop the state.
        _peers[0].Shutdown();
        Frame();
        Assert.Equal(Unavailable, Program.Clock);
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(4, 2)]
    [InlineData(5, 3)]
    [InlineData(11, 255)]
    [InlineData(12, 0)]
    public void Client_IgnoresAWrongMarkerVersionTypeOrSizeAndANegativeCountdown(int index, byte value)
    {
        JoinAsClient();
        byte[] packet = Packet(2, 60);
        // Each row breaks one thing in a valid 12-byte countdown: byte 0 spoils the marker, byte 4
        // the version, byte 5 the type, and a 13th byte the size. Writing 255 into byte 11 turns
        // 60 (60,0,0,0 little-endian) into a negative count.
        Array.Resize(ref packet, Math.Max(12, index + 1));
        packet[index] = value;
        Send(packet);
        Assert.Equal(Unavailable, Program.Clock);
    }

    [Fact]
    public void LanguageChange_RegistersTheSettingsEntryAgainInTheNewLanguage()
    {
        LocalizationApi.Language = "de";
        ModSettingsModOptions entry = ModSettingsRegistry.Mods[PluginInfo.PLUGIN_GUID];
        (string, string) shown = (entry.LocalizedName(), entry.Description);
        // English is restored before asserting, so a failure does not leave later tests in German.
        LocalizationApi.Language = "en";
        Assert.Equal(("Basisüberfall-Timer", "Zeigt die Zeit bis zum nächsten Basisüberfall neben der HUD-Uhr."), shown);
    }

    private static string Printed(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        // The console is restored in finally, so an action that throws does not leave later output
        // captured.
        try { action(); }
        finally { Console.SetOut(console); }
        return printed.ToString();
    }

    private static void Frame(float seconds = 0.1f)
    {
        Program.Frame(Time.time + seconds);
    }

    private static byte[] Packet(byte type, int seconds)
    {
        // Bytes 0–3 are the marker and byte 4 the version that the tamper test spoils, and byte 5
        // is the message type. Bytes 8–11 hold the seconds in machine byte order, so 3600 gives
        // 16,14,0,0 on little-endian hardware.
        byte[] packet = { 66, 82, 84, 83, 1, type, 0, 0, 0, 0, 0, 0 };
        BitConverter.GetBytes(seconds).CopyTo(packet, 8);
        return packet;
    }

    private NetworkRunner Peer(GameMode mode, int port)
    {
        NetworkRunner peer = new NetworkRunner();
        peer.AddCallbacks(new FusionCallbacksHandler { ReliableDataReceived = (runner, player, data) => _received.Add(data.ToArray()) });
        peer.StartGame(mode, port);
        _peers.Add(peer);
        return peer;
    }

    /// <summary>The example plays a client of a host peer that has said nothing yet.</summary>
    private void JoinAsClient(params string[] options)
    {
        NetworkRunner host = Peer(GameMode.Host, 0);
        Program.Build(options.Concat(new[] { "--role", "client", "--port", host.Port.ToString() }).ToArray());
        host.Poll();
        // The first active player other than the host peer's own is the plugin's client.
        _client = host.ActivePlayers.First(p => p != host.LocalPlayer);
    }

    private void Send(byte[] packet)
    {
        // Sends from the host peer to the plugin's client, then runs one frame so the plugin reads
        // the message.
        _peers[0].SendReliableDataToPlayer(_client, packet);
        Frame();
    }

    private void Run(float seconds)
    {
        // Runs frames of 0.1 s, polling the host peer after each, so re-requests land in
        // _received. The loop ends only if Time.time rises as frames run.
        for (float end = Time.time + seconds; Time.time < end; _peers[0].Poll()) Frame();
    }
}
