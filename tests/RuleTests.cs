/*
 * Checks the rules the jobs rest on, one unit or branch at a time. InteriorSettings is tested
 * directly on a temporary .cfg with a changeable old list. LoadingProgress is tested with explicit
 * clock values, so no waiting is needed. The remaining tests use the Game fixture to reach menu
 * locks, client filtering, the display switch and failure paths.
 */
namespace EqualInteriors.Tests;

using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using LethalConfig;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Settings_MatchTheOldListByEitherNameEscapeKeysAndReportEachNewEntryOnce()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.cfg");
        string exclusions = null;
        var created = new List<string>();
        // The old list is read through the closure on each GetOrCreate, so changing exclusions
        // affects only entries bound afterwards. The callback records each key when its entry is
        // first created.
        var settings = new InteriorSettings(new ConfigFile(path), () => exclusions, (_, flow, _) => created.Add(flow));

        Assert.True(settings.GetOrCreate("Level2Flow", "Haunted Mansion").Value);
        // Matching ignores case and blank items between commas. Mansion2 is caught by its display
        // name and TowerFlow by its key.
        exclusions = " ,haunted mansion,, TOWERFLOW";
        Assert.False(settings.GetOrCreate("Mansion2", "Haunted Mansion").Value);
        Assert.False(settings.GetOrCreate("TowerFlow", "Tower").Value);
        Assert.True(settings.GetOrCreate("Castle", "Castle").Value);
        // A second call with the same key returns the first entry whatever name it gets, and
        // creates nothing, so Castle is recorded once.
        Assert.Same(settings.GetOrCreate("Castle", "Castle"), settings.GetOrCreate("Castle", "Other"));
        Assert.Equal(new[] { "Level2Flow", "Mansion2", "TowerFlow", "Castle" }, created);

        // A space, code 0x20, becomes %0020 and the percent sign becomes %0025, while letters,
        // digits, underscore, hyphen and dot stay as they are.
        Assert.Equal("My%0020Flow", InteriorSettings.GetConfigKey("My Flow"));
        Assert.Equal("100%0025_a-b.c", InteriorSettings.GetConfigKey("100%_a-b.c"));
    }

    [Fact]
    public void Menu_AllowsPoolChangesWithoutARoundAndInOrbitButNotWhileLoading()
    {
        using var game = new Game(null);
        // Index 2 is the vanilla Facility, after the two general items.
        var facility = LethalConfigManager.Items[2];
        Assert.True(facility.CanModify().Allowed);
        // With no round there is nothing to protect, so the change is allowed.
        StartOfRound.Instance = null;
        Assert.True(facility.CanModify().Allowed);
        game.Round.beganLoadingNewLevel = true;
        StartOfRound.Instance = game.Round;
        Assert.False(facility.CanModify().Allowed);
    }

    [Fact]
    public void Progress_OnlyMovesForwardAndStopsItsClockAtTheEnd()
    {
        var progress = new LoadingProgress();
        progress.Begin(10d);
        // Begin starts the fill at 0.02, and a NaN scene progress leaves it there.
        progress.SceneProgress(float.NaN);
        Assert.Equal(0.02f, progress.Progress);
        progress.SceneProgress(0.5f);
        // 0.2 lies behind the 0.5 already reached, so the fill stays at 0.135.
        progress.SceneProgress(0.2f);
        Assert.Equal(0.135f, progress.Progress);
        progress.SceneLoaded();
        // SceneLoaded jumps to 0.25, and a late scene progress changes nothing.
        progress.SceneProgress(1f);
        Assert.Equal((LoadingStage.SceneCrew, 0.25f), (progress.Stage, progress.Progress));

        progress.Retrying();
        Assert.Equal(2, progress.Attempt);
        // From Finalizing at 0.85 onward, a late generation phase or retry neither moves the stage
        // back nor adds an attempt.
        progress.Finalizing();
        progress.Generating(InteriorPhase.MainPath);
        progress.Retrying();
        Assert.Equal((LoadingStage.Finalizing, 0.85f, 2), (progress.Stage, progress.Progress, progress.Attempt));
        progress.LocalFinished();
        progress.Generating(InteriorPhase.PostProcessing);
        Assert.Equal((LoadingStage.Crew, 0.92f), (progress.Stage, progress.Progress));

        // Ready stops the clock at 12, 2 s after Begin(10), so Elapsed(100) is 2, and a later
        // Failed leaves the stage at Ready.
        progress.Ready(12d);
        progress.Failed(13d);
        Assert.Equal((LoadingStage.Ready, 2d), (progress.Stage, progress.Elapsed(100d)));
        // The ready frame expires 1.25 s after Ready at 12: 13.2 is short of 13.25.
        Assert.False(progress.CompletionExpired(13.2d));
        Assert.True(progress.CompletionExpired(13.25d));
    }

    [Fact]
    public void Screen_IgnoresOtherClientsHidesWhenSwitchedOffAndStopsWithTheSession()
    {
        using var game = new Game(null);
        game.Round.beganLoadingNewLevel = true;
        // Client 1 is not the local client 0, so its scene load starts nothing.
        game.Round.SceneManager_OnLoad(1, Game.Scene, game.SceneLoad);
        Assert.Null(game.Frame());

        game.BeginLoading();
        game.Round.SceneManager_OnLoadComplete1(1, Game.Scene);
        Assert.Equal("LOADING MOON", game.Frame()?.Title);
        // While the bar is hidden, progress still follows the landing, so switching it back on
        // shows the crew stage reached meanwhile.
        Plugin.ShowLoadingBar.Value = false;
        game.Round.SceneManager_OnLoadComplete1(0, Game.Scene);
        Assert.Null(game.Frame());
        Plugin.ShowLoadingBar.Value = true;
        Assert.Equal("WAITING FOR CREW TO LOAD MOON", game.Frame()?.Title);

        // Disabling the round ends the session, and the display with it.
        game.Round.OnDisable();
        Assert.Null(game.Frame());
    }

    [Fact]
    public void Screen_ShowsAFailedGenerationWhereItStopped()
    {
        using var game = new Game(null);
        game.BeginLoading();
        var loading = game.Frame();
        for (var run = RoundManager.Instance.dungeonGenerator.Generator.Generate(fail: true); run.MoveNext();) { }
        var failed = game.Frame();
        // The bar stays at the 0.40 the failed run had reached, in a different color.
        Assert.Equal(("INTERIOR GENERATION FAILED", 0.40f), (failed?.Title, failed?.Fill ?? 0f));
        Assert.EndsWith("  |  Check the game log", failed?.Detail);
        Assert.NotEqual(loading?.Color, failed?.Color);
    }

    [Fact]
    public void Screen_AnErrorTurnsOnlyTheDisplayOff()
    {
        using var game = new Game(null, "Level1Flow=Facility:10", "Level2Flow=Haunted Mansion:50");
        // A null fullyLoadedPlayers makes the display fail once the scene is done. The error turns
        // off only the display, which stays off on the next landing while the pool still gets
        // equal rarities.
        game.Round.fullyLoadedPlayers = null;
        game.BeginLoading();
        game.SceneLoad.isDone = true;
        Assert.Null(game.Frame());
        Assert.Contains("Loading display disabled after an error; interior selection remains active.", game.Log.ToString());

        game.BeginLoading();
        Assert.Null(game.Frame());
        Assert.All(game.Land(), r => Assert.Equal(100, r.rarity));
        Assert.Contains("Vow: 2 interiors at equal odds", game.Log.ToString());
    }
}
