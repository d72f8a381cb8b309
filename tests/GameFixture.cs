using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bots.Tests;

/// <summary>The stand-in game with the plug-in loaded once for all tests, and its log.</summary>
public class GameFixture
{
    public static readonly List<string> Log = new();
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "bots-tests-" + Guid.NewGuid().ToString("N")[..8]);

    public GameFixture()
    {
        Paths.ConfigPath = Path.Combine(Root, "config");
        Application.persistentDataPath = Path.Combine(Root, "data");
        ManualLogSource.Sink = l => { lock (Log) Log.Add(l); };
        UnityEngine.Debug.Sink = l => { lock (Log) Log.Add(l); };
        Game.Boot();
        Chainloader.Load<RepoBots.Plugin>();
        Engine.Frame();
    }

    /// <summary>Hosts a new game and goes into a level with the given number of bots.</summary>
    public static void HostLevel(int bots)
    {
        RepoBots.Plugin.BotCount.Value = bots;
        // Each level plays out the same whichever tests ran before it.
        UnityEngine.Random.InitState(12345);
        SemiFunc.MenuActionHostGame(null, null);
        Engine.Frame();
        Game.NextLevel();
        Engine.Run(3f);
    }

    public static bool Logged(string text) { lock (Log) return Log.Any(l => l.Contains(text)); }

    /// <summary>The log lines since that count.</summary>
    public static List<string> Since(int from) { lock (Log) return Log.Skip(from).ToList(); }

    public static bool LoggedSince(int from, string text) => Since(from).Any(l => l.Contains(text));

    /// <summary>Runs frames until the condition holds or the seconds run out.</summary>
    public static bool RunUntil(Func<bool> done, float seconds)
    {
        var end = Time.time + seconds;
        while (!done() && Time.time < end) Engine.Frame();
        return done();
    }

    /// <summary>Runs the example (the start) with the given input and settings folder; returns what it printed.</summary>
    public static string RunExample(string input, string configDir)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "Example.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\"") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        psi.Environment["BEPINEX_CONFIG"] = configDir;
        psi.Environment["UNITY_PERSISTENT_DATA"] = Path.Combine(configDir, "data");
        using var p = Process.Start(psi);
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
