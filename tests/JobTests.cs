/*
 * Drives the plugin end to end through a Game fixture built from optional .cfg text and flow specs
 * written as key, display name and an optional rarity. Each test then checks what the plugin
 * produced: the written file (Cfg), the LethalConfig menu items, the Harmony patch, the pool that
 * Land() returns, the log, or the display frames. Frame() gives the current title, detail, fill
 * and color, or null while nothing shows. Round, RoundManager and the generator coroutine are
 * stepped by hand, so the order of calls in each test is the order of a real landing.
 */
namespace EqualInteriors.Tests;

using System.Linq;
using HarmonyLib;
using LethalConfig;
using LethalLevelLoader;
using UnityEngine;
using Xunit;

/// <summary>One test a job of shared/JOBS.md, through the plugin as the game loads it.</summary>
public class JobTests
{
    private static string[] Names(System.Collections.Generic.List<ExtendedDungeonFlowWithRarity> pool) =>
        pool.Select(r => r.extendedDungeonFlow.DungeonName).ToArray();

    [Fact]
    public void Load_BindsRegistersPatchesAndRunsTheDisplayUntilDestroyed()
    {
        using var game = new Game(null, "Level1Flow=Facility:10");
        // With no .cfg text every setting is written with its default, and Level1FlowExtraLarge
        // starts switched off while Level1Flow starts on.
        Assert.Matches(@"(?s)\[General].*AllowAllInteriorsOnEveryMoon = false.*\[Loading Screen].*ShowLoadingBar = true" +
            @".*\[Interiors].*Level1Flow = true.*Level1FlowExtraLarge = false", game.Cfg);
        // Seven items are the two general settings plus the five vanilla interiors, which are
        // listed even though only Level1Flow is installed here.
        Assert.Equal(7, LethalConfigManager.Items.Count);
        Assert.Contains(MyPluginInfo.PLUGIN_GUID,
            Harmony.GetPatchInfo(typeof(DungeonManager).GetMethod(nameof(DungeonManager.GetValidExtendedDungeonFlows))).Owners);

        game.BeginLoading();
        Assert.Equal("LOADING MOON", game.Frame()?.Title);
        // The first step of the generator coroutine is enough to move the title from the moon
        // scene to the interior.
        RoundManager.Instance.dungeonGenerator.Generator.Generate().MoveNext();
        Assert.Equal("PREPARING INTERIOR", game.Frame()?.Title);
        Example.Program.Call("OnDestroy");
        // Find only sees live, active objects, so null means the display object went away with the
        // plugin.
        Assert.Null(GameObject.Find("EqualInteriorsLoadingView"));
    }

    [Fact]
    public void EqualOdds_GivesEveryInteriorLeftOneRarityAndLogsThePool()
    {
        using var game = new Game(null, "Level1Flow=Facility:10", "Level2Flow=Haunted Mansion:300", "Level3Flow=Mineshaft:0");
        // Mineshaft has rarity 0 and is left out. Facility at 10 and Haunted Mansion at 300 both
        // become 100, so each holds 100 of 200, the 50% in the log.
        var pool = game.Land();
        Assert.Equal(new[] { "Facility", "Haunted Mansion" }, Names(pool));
        Assert.All(pool, r => Assert.Equal(100, r.rarity));
        Assert.Contains("Vow: 2 interiors at equal odds (50% each): Facility, Haunted Mansion", game.Log.ToString());
    }

    [Fact]
    public void EveryInteriorOnEveryMoon_AddsEachInstalledInteriorOnce()
    {
        using var game = new Game("[General]\nAllowAllInteriorsOnEveryMoon = true\n",
            "Level1Flow=Facility:10", "Level2Flow=Haunted Mansion", "Castle=Castle");
        // Each installed flow appears exactly once, including those given no rarity.
        Assert.Equal(new[] { "Facility", "Haunted Mansion", "Castle" }, Names(game.Land()));
    }

    [Fact]
    public void LeavingOut_DropsListedAndSwitchedOffInteriorsButNeverEmptiesThePool()
    {
        // Level3Flow is already in the file, so only the old list leaves Mineshaft out.
        using var game = new Game("[General]\nExcludedInteriors = , MINESHAFT ,\n[Interiors]\nLevel2Flow = false\nLevel3Flow = true\n",
            "Level1Flow=Facility:10", "Level2Flow=Haunted Mansion:10", "Level3Flow=Mineshaft:10");
        // MINESHAFT matches the old list without regard to case or blanks, and Level2Flow = false
        // drops Haunted Mansion, so only Facility is left.
        Assert.Equal(new[] { "Facility" }, Names(game.Land()));

        // Switching off the last interior would leave nothing, so the pool falls back to all three
        // at the same rarity.
        Plugin.Interiors.GetOrCreate("Level1Flow", "Facility").Value = false;
        var pool = game.Land();
        Assert.Equal(new[] { "Facility", "Haunted Mansion", "Mineshaft" }, Names(pool));
        Assert.All(pool, r => Assert.Equal(100, r.rarity));
    }

    [Fact]
    public void PerInteriorSettings_DefaultsKeepFileValuesAndCoverModdedFlowsAtLobby()
    {
        using var game = new Game("[Interiors]\nLevel1Flow3Exits = true\nLevel1Flow = false\nMy%0020Castle = false\n",
            "My Castle=Castle", "Tower=Tower");
        // A modded key in the file survives the saves at start, before its flow is bound.
        Assert.Matches(@"(?s)Level1Flow = false.*Level2Flow = true.*Level1Flow3Exits = true.*My%0020Castle = false", game.Cfg);
        // Tower is a modded flow, bound only once the round starts.
        Assert.DoesNotContain("Tower", game.Cfg);

        game.Round.Start();
        Assert.False(Plugin.Interiors.GetOrCreate("My Castle", "Castle").Value);
        // Starting the round binds My Castle under its escaped key, which picks up the false kept
        // from the file, and writes Tower with its default.
        Assert.Contains("Tower = true", game.Cfg);
    }

    [Fact]
    public void RetiringTheOldList_MovesItIntoTheSettingsAndDropsItOnceTheLobbyLoads()
    {
        // An empty old list is dropped at start.
        using (var empty = new Game("[General]\nExcludedInteriors = \n"))
            Assert.DoesNotContain("ExcludedInteriors", empty.Cfg);

        using var game = new Game("[General]\nExcludedInteriors = Mineshaft, Castle\n", "CastleFlow=Castle");
        // A non-empty list stays in the file until the lobby loads, while it already turns off the
        // vanilla Mineshaft, Level3Flow.
        Assert.Contains("ExcludedInteriors = Mineshaft, Castle", game.Cfg);
        Assert.Contains("Level3Flow = false", game.Cfg);
        // The round start binds the modded CastleFlow, which the list switches off, and only then
        // removes the list.
        game.Round.Start();
        Assert.DoesNotContain("ExcludedInteriors", game.Cfg);
        Assert.Contains("CastleFlow = false", game.Cfg);
    }

    [Fact]
    public void Menu_ListsDescriptionCheckboxesAndRefusesPoolChangesWhileLanded()
    {
        // A blank display name falls back to the key, which is why the last item reads Blank.
        using var game = new Game(null, "SDMLevel=Sector Beta", "Blank= ");
        game.Round.Start();
        Assert.StartsWith("Equal chances on every playable moon.", LethalConfigManager.ModDescription);
        Assert.Equal(new[]
            {
                "General/Enable Equal Interiors", "Loading Screen/Show loading bar", "Vanilla interiors/Facility",
                "Vanilla interiors/Mansion", "Vanilla interiors/Mineshaft", "Vanilla interiors/Facility (three exits)",
                "Vanilla interiors/Facility (extra large)", "Modded interiors/Sector Beta", "Modded interiors/Blank",
            },
            LethalConfigManager.Items.Select(i => i.Options.Section + "/" + i.Options.Name));
        // The menu shows AllowEverywhere under the label Enable Equal Interiors.
        Assert.Same(Plugin.AllowEverywhere, LethalConfigManager.Items[0].Entry);

        Assert.True(LethalConfigManager.Items.Last().CanModify().Allowed);
        // Outside the ship phase an interior item is locked with a reason, while the loading bar
        // switch at index 1 stays changeable.
        game.Round.inShipPhase = false;
        var result = LethalConfigManager.Items.Last().CanModify();
        Assert.False(result.Allowed);
        Assert.Equal("Return to orbit before changing the interior pool.", result.Reason);
        Assert.True(LethalConfigManager.Items[1].CanModify().Allowed);
    }

    [Fact]
    public void LoadingBar_FollowsALandingFromLoadingMoonToReadyThenHides()
    {
        using var game = new Game(null, "Level1Flow=Facility:10");
        game.BeginLoading();
        game.SceneLoad.progress = 0.45f;
        var frame = game.Frame();
        // 0.135 is the fill that LoadingProgress.SceneProgress(0.5) gives in RuleTests: 0.02 plus
        // half of the 0.23 up to the 0.25 where the moon stage ends.
        Assert.Equal(("LOADING MOON", 0.135f), (frame?.Title, frame?.Fill ?? 0f));
        Assert.Matches(@"^00:00 elapsed$", frame?.Detail);

        // Client 0 is the host itself, so its completed load is the only crew member: 1/1.
        game.Round.SceneManager_OnLoadComplete1(0, Game.Scene);
        frame = game.Frame();
        Assert.Equal(("WAITING FOR CREW TO LOAD MOON", "00:00 elapsed  |  1/1 crew loaded"), (frame?.Title, frame?.Detail));

        var titles = new System.Collections.Generic.List<string>();
        // With retries: 1 the run fails once, so the titles include the retry and the detail ends
        // with Attempt 2.
        for (var run = RoundManager.Instance.dungeonGenerator.Generator.Generate(retries: 1); run.MoveNext();)
            titles.Add(game.Frame()?.Title);
        Assert.Equal(new[] { "PREPARING INTERIOR", "BUILDING CORRIDORS", "RETRYING INTERIOR GENERATION", "ADDING SIDE ROOMS",
            "PLACING INTERIOR ROOMS", "FINISHING INTERIOR", "PREPARING LEVEL AND ENEMY PATHS" }, titles.Distinct());
        Assert.EndsWith("Attempt 2", game.Frame()?.Detail);

        RoundManager.Instance.FinishGeneratingLevel();
        frame = game.Frame();
        Assert.Equal(("WAITING FOR CREW AND HOST", true), (frame?.Title, frame?.Detail.EndsWith("Attempt 2  |  1/1 interiors ready")));
        // Post-processing moves the title on from waiting to placing loot, after the local
        // interior counted as ready.
        RoundManager.Instance.GeneratedFloorPostProcessing();
        Assert.Equal("PLACING LOOT AND OBJECTS", game.Frame()?.Title);
        // Doors open to READY TO LAND only once the ship phase and level loading flags are
        // cleared, and the bar fills to 1.
        game.Round.inShipPhase = game.Round.beganLoadingNewLevel = false;
        game.Round.openingDoorsSequence();
        Assert.Equal(("READY TO LAND", 1f), (game.Frame()?.Title, game.Frame()?.Fill ?? 0f));
        // The ready frame lingers for 1.25 seconds, the expiry that CompletionExpired shows in
        // RuleTests, so after 1250 ms nothing shows.
        System.Threading.Thread.Sleep(1250);
        Assert.Null(game.Frame());
    }
}
