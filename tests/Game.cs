// The plugin and its display keep static state, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EqualInteriors.Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Example;
using HarmonyLib;
using LethalConfig;
using LethalLevelLoader;
using UnityEngine;

/// <summary>
/// The game as the example host runs it, in a fresh folder with the given .cfg: the interiors
/// installed, the plugin loaded and a hosted lobby in orbit on Vow, before its Start. Dispose undoes
/// what would outlive the test.
/// </summary>
internal sealed class Game : IDisposable
{
    internal const string Scene = "Vow";
    private const string CfgPath = "BepInEx/config/" + MyPluginInfo.PLUGIN_GUID + ".cfg";
    private readonly TextWriter console = Console.Out;

    internal Game(string cfg, params string[] interiors)
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory("BepInEx/config");
        if (cfg != null) File.WriteAllText(CfgPath, cfg);
        Console.SetOut(Log);
        Level = Program.Install(Scene, interiors);
        Program.Load();
        Round = Program.Lobby(Scene);
    }

    internal string Cfg => File.ReadAllText(CfgPath);
    internal StringWriter Log { get; } = new();
    internal ExtendedLevel Level { get; }
    internal StartOfRound Round { get; }
    internal AsyncOperation SceneLoad { get; } = new();

    internal List<ExtendedDungeonFlowWithRarity> Land() => DungeonManager.GetValidExtendedDungeonFlows(Level, true);

    internal void BeginLoading()
    {
        Round.beganLoadingNewLevel = true;
        Round.SceneManager_OnLoad(0, Scene, SceneLoad);
    }

    /// <summary>One frame, past the display's redraw interval, and what its view shows; null when hidden.</summary>
    internal (float Fill, string Title, string Detail, Color Color)? Frame()
    {
        Thread.Sleep(110);
        Program.Call("Update");
        return Program.View();
    }

    public void Dispose()
    {
        Program.Call("OnDestroy");
        new Harmony(MyPluginInfo.PLUGIN_GUID).UnpatchAll(MyPluginInfo.PLUGIN_GUID);
        typeof(LoadingScreen).GetField("faulted", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        PatchedContent.ExtendedDungeonFlows.Clear();
        LethalConfigManager.Items.Clear();
        StartOfRound.Instance = null;
        Console.SetOut(console);
    }
}
