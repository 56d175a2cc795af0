/*
 * Runs one hosted landing from the command line and prints what the plugin's loading view shows on
 * each frame. Install, Load and Lobby set up the interiors, the plugin and the lobby, which the
 * tests also reuse. Main then walks a landing step by step: a weighted interior pick, the scene
 * load, the interior generation and, unless it fails, the doors opening. Call sends Unity messages
 * to the single plugin that Load stores, so Load must run before any Call. Frame pairs an Update
 * with View and reports false once the view is hidden.
 */
namespace Example;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using DunGen;
using DunGen.Graph;
using EqualInteriors;
using LethalConfig;
using LethalLevelLoader;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Does the host's part and no more: BepInEx loads the plugin, the game runs a lobby and one landing,
/// LethalLevelLoader picks the interior and LethalConfig lists its menu.
/// </summary>
internal static class Program
{
    private const string Usage =
        "usage: dotnet run --project example -- <moon> <FlowName=Display Name[:rarity]>... [--retries N] [--fail]";

    /// <summary>
    /// Set by Load; Call invokes every message on this instance.
    /// </summary>
    private static Plugin plugin;

    private static int Main(string[] args)
    {
        string moon = null;
        int retries = 0;
        bool fail = false, wrong = false;
        var interiors = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // "--retries" takes the next argument, and wrong is set if that argument is missing or
            // not an integer. Any argument with '=' after its first character is an interior. The
            // first other word is the moon, and a second one is an error. For example, "Vow
            // A=B:100 --retries 2" gives moon Vow, one interior and 2 retries.
            if (args[i] == "--fail") fail = true;
            else if (args[i] == "--retries") wrong |= !(i + 1 < args.Length && int.TryParse(args[++i], out retries));
            else if (args[i].IndexOf('=') > 0) interiors.Add(args[i]);
            else if (moon == null) moon = args[i];
            else wrong = true;
        }

        if (wrong || moon == null || interiors.Count == 0)
        {
            Console.Error.WriteLine(Usage);
            return 1;
        }

        ExtendedLevel level = Install(moon, interiors);
        Load();
        // The settings file lies under the current directory, which the tests replace with a fresh
        // temporary folder.
        Console.WriteLine("Settings: " + System.IO.Path.GetFullPath("BepInEx/config/" + MyPluginInfo.PLUGIN_GUID + ".cfg"));
        StartOfRound round = Lobby(moon);
        RoundManager rounds = RoundManager.Instance;
        round.Start();
        Console.WriteLine("Menu: " + LethalConfigManager.ModDescription);
        // Each checkbox shows its current value, and "(locked)" marks one whose CanModify refuses
        // a change.
        foreach (var item in LethalConfigManager.Items)
            Console.WriteLine($"  {item.Options.Section} / {item.Options.Name}: {(item.Entry.Value ? "[x]" : "[ ]")}" +
                              (item.CanModify().Allowed ? "" : " (locked)"));

        // The landing: LethalLevelLoader rolls the interior by rarity.
        List<ExtendedDungeonFlowWithRarity> pool = DungeonManager.GetValidExtendedDungeonFlows(level, true);
        // The pick is weighted: each entry subtracts its rarity from roll, and the first to take
        // it below zero wins. With rarities 100 and 50, a roll of 120 becomes 20 and then -30, so
        // the second is picked. An empty pool sums to 0, Next(0) gives 0 and nothing matches, so
        // pick is null.
        int roll = Random.Shared.Next(pool.Sum(r => r.rarity));
        ExtendedDungeonFlowWithRarity pick = pool.FirstOrDefault(r => (roll -= r.rarity) < 0);
        if (pick == null)
        {
            Console.WriteLine($"No interior can be picked for {moon}.");
            return 1;
        }

        Console.WriteLine($"Picked: {pick.extendedDungeonFlow.DungeonName} ({pick.extendedDungeonFlow.DungeonFlow.name})");
        round.beganLoadingNewLevel = true;
        var scene = new AsyncOperation();
        round.SceneManager_OnLoad(0, moon, scene);
        Frame();
        // Each step raises the scene's progress so a later frame can show it.
        foreach (float loaded in new[] { 0.3f, 0.6f, 0.9f })
        {
            scene.progress = loaded;
            Frame();
        }

        scene.isDone = true;
        // Marks client 0 as fully loaded, which happens only after isDone is set.
        round.SceneManager_OnLoadComplete1(0, moon);
        Frame();
        // The coroutine advances one stage per frame. With N retries the main path fails N times
        // first, and with fail the run stops at Failed.
        for (var run = rounds.dungeonGenerator.Generator.Generate(retries, fail); run.MoveNext();) Frame();
        // A failed generation skips everything after it, including the door sequence.
        if (!fail)
        {
            rounds.FinishGeneratingLevel();
            Frame();
            rounds.GeneratedFloorPostProcessing();
            Frame();
            round.inShipPhase = false;
            round.beganLoadingNewLevel = false;
            round.openingDoorsSequence();
            // The last menu item is checked again once the ship has landed, to show whether it is
            // still locked and why.
            var checkbox = LethalConfigManager.Items.Last();
            var change = checkbox.CanModify();
            Console.WriteLine($"Landed. Can \"{checkbox.Options.Name}\" be changed? {(change.Allowed ? "yes" : "no: " + change.Reason)}");
        }

        // Until the bar is hidden after READY TO LAND, or a few frames of a failure.
        for (int frame = 0; frame < (fail ? 4 : 20) && Frame(); frame++) { }
        // Lets the plugin clean up, as when Unity destroys it.
        Call("OnDestroy");
        return 0;
    }

    /// <summary>
    /// LethalLevelLoader registers each "FlowName=Display Name" as installed, and puts the ones
    /// with ":rarity" on the moon's own list.
    /// </summary>
    internal static ExtendedLevel Install(string moon, IEnumerable<string> interiors)
    {
        var level = new ExtendedLevel { NumberlessPlanetName = moon };
        foreach (string interior in interiors)
        {
            // Only a ':' after the '=' counts, and only if the rest parses. "A=B:100" gives flow
            // A, display name B and rarity 100. "A=B:x" keeps "B:x" as its display name.
            int equals = interior.IndexOf('='), colon = interior.LastIndexOf(':'), rarity = 0;
            bool rated = colon > equals && int.TryParse(interior[(colon + 1)..], out rarity);
            var flow = new ExtendedDungeonFlow
            {
                DungeonName = interior[(equals + 1)..(rated ? colon : interior.Length)],
                DungeonFlow = new DungeonFlow { name = interior[..equals] },
            };
            PatchedContent.ExtendedDungeonFlows.Add(flow);
            // Unrated interiors are registered only. Rated ones with rarity 0 are listed, but
            // GetValidExtendedDungeonFlows drops them.
            if (rated) level.Interiors.Add(new ExtendedDungeonFlowWithRarity(flow, rarity));
        }

        return level;
    }

    /// <summary>BepInEx makes the plugin's MonoBehaviour, and Unity calls its Awake.</summary>
    internal static void Load()
    {
        plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Call("Awake");
    }

    /// <summary>The lobby before its Start: this process hosts, as client 0, with the ship in orbit.</summary>
    internal static StartOfRound Lobby(string moon)
    {
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        // Instance is set at once, because the other objects and the plugin read the round through
        // it.
        StartOfRound round = StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.currentLevel = new SelectableLevel { name = moon, sceneName = moon };
        RoundManager.Instance = new GameObject("RoundManager").AddComponent<RoundManager>();
        RoundManager.Instance.dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<RuntimeDungeon>();
        HUDManager.Instance = new GameObject("HUD").AddComponent<HUDManager>();
        HUDManager.Instance.loadingText = new GameObject("LoadingText").AddComponent<TextMeshProUGUI>();
        HUDManager.Instance.loadingText.font = new TMP_FontAsset { name = "3270-Regular SDF" };
        GameNetworkManager.Instance = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        // A lobby of just the host.
        GameNetworkManager.Instance.connectedPlayers = 1;
        return round;
    }

    /// <summary>Unity calls a MonoBehaviour's messages by name.</summary>
    internal static void Call(string message) =>
        typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);

    /// <summary>What the loading view shows, read from its UI objects; null while it is hidden.</summary>
    internal static (float Fill, string Title, string Detail, Color Color)? View()
    {
        // GameObject.Find returns only active objects, so a view hidden with SetActive(false)
        // gives null.
        GameObject view = GameObject.Find("EqualInteriorsLoadingView");
        if (view == null) return null;
        // LoadingView makes one filled Image and adds Title before Detail, so in hierarchy order
        // texts[0] is the title and texts[1] the detail.
        Image fill = view.GetComponentsInChildren<Image>().First(i => i.type == Image.Type.Filled);
        TextMeshProUGUI[] texts = view.GetComponentsInChildren<TextMeshProUGUI>();
        return (fill.fillAmount, texts[0].text, texts[1].text, fill.color);
    }

    /// <summary>One frame of the game, and what the loading view shows in it. False once nothing shows.</summary>
    private static bool Frame()
    {
        // The pause is longer than the display's redraw interval, which the tests cover with 110
        // ms.
        Thread.Sleep(150);
        Call("Update");
        // The positional pattern fails on null, so a hidden view ends the loop in Main.
        if (View() is not var (fill, title, detail, _))
        {
            Console.WriteLine("  frame: no loading bar");
            return false;
        }

        // Twenty characters stand for a full bar, so a fill of 0.6 prints 12 '#' padded to 20 and
        // then "60 %".
        Console.WriteLine($"  frame: [{new string('#', (int)(fill * 20)),-20}] {fill,4:P0} {title} | {detail}");
        return true;
    }
}
