// The start: plays the game's part around the plugin, as its users run it. Loads the plugin as
// BepInEx and Unity do, builds the game's world from the options, then runs Unity's frame loop
// and prints the HUD clock whenever it changes. README.md lists the options.
using Fusion;
using ModSettingsMenu.Api;
using SunkenlandLocalizationAPI.Api;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;

public static class Program
{
    private static readonly FieldInfo HudClock = typeof(UICombat).GetField("tmpHour", BindingFlags.Instance | BindingFlags.NonPublic);
    private static GameLogics _logic;
    private static UICombat _hud;

    /// <summary>The HUD clock's text; null on a dedicated server, which has no HUD.</summary>
    public static string Clock { get { return _hud == null ? null : ((TextMeshProUGUI)HudClock.GetValue(_hud)).text; } }

    public static void Main(string[] args)
    {
        if (!args.Contains("--no-plugin")) Load();
        PrintSettings();
        string language = Option(args, "--language", null);
        if (language != null)
        {
            LocalizationApi.Language = language;
            PrintSettings();
        }

        Build(args);
        string shown = null;
        Stopwatch clock = Stopwatch.StartNew();
        for (float seconds = Number(args, "--seconds", "5"); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(100))
        {
            Frame((float)clock.Elapsed.TotalSeconds);
            if (Clock != shown) Console.WriteLine(shown = Clock);
        }
        Mainframe.code.Networking.CurrentRunner?.Shutdown();
    }

    /// <summary>BepInEx creates the plugin on the game's start; Unity calls its Awake.</summary>
    public static void Load()
    {
        new GameObject().AddComponent<BaseRaidTimer.BaseRaidTimer>();
    }

    /// <summary>Leaves the running session, if any, and starts the world and a session of the options' role.</summary>
    public static void Build(params string[] args)
    {
        Mainframe.code?.Networking.CurrentRunner?.Shutdown();
        GameMode role = Enum.Parse<GameMode>(Option(args, "--role", "single"), true);
        string[] time = Option(args, "--clock", "12:00").Split(':');
        WorldScene.code = new WorldScene { IsNight = args.Contains("--night"), Hours = int.Parse(time[0]), Minutes = int.Parse(time[1]) };
        Mainframe.code = new Mainframe
        {
            Networking = new Networking(),
            WorldManager = new WorldManager { EnemyRaidDifficulty = Enum.Parse<EnemyRaidDifficulty>(Option(args, "--raids", "Normal"), true) },
            GlobalData = new GlobalData { Object = new NetworkObject(), GameTime = Number(args, "--game-time", "100") }
        };
        Mainframe.code.Networking.StartSession(role, (int)Number(args, "--port", "27015"));
        _hud = role == GameMode.Server ? null : new UICombat();
        _logic = new GameLogics { nextSiegeTime = Number(args, "--siege", "3600"), SlaverAttacking = args.Contains("--slavers") };
        _logic.Start();
    }

    /// <summary>One of Unity's frames at the given game time.</summary>
    public static void Frame(float time)
    {
        Time.time = time;
        Mainframe.code.Networking.CurrentRunner?.Poll();
        _logic.CS();
        _hud?.Update();
    }

    private static void PrintSettings()
    {
        foreach (ModSettingsModOptions mod in ModSettingsRegistry.Mods.Values)
            Console.WriteLine($"[Mod settings] {mod.LocalizedName()} {mod.Version} by {mod.Author}: {mod.Description}");
    }

    private static string Option(string[] args, string name, string fallback)
    {
        int i = Array.IndexOf(args, name);
        return i < 0 ? fallback : args[i + 1];
    }

    private static float Number(string[] args, string name, string fallback)
    {
        return float.Parse(Option(args, name, fallback), CultureInfo.InvariantCulture);
    }
}
