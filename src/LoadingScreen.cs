/*
 * Drives a LoadingProgress from Harmony hooks on the game's round code and from DunGen generator
 * events, and draws it through a LoadingView built on the HUD loading text's font. A landing
 * begins when the local client starts loading the current level's scene. After that, scene
 * progress, generator statuses and retries, level finishing and the door-opening sequence advance
 * the stages. Tick polls the scene operation, marks Ready, cancels when the session, network or
 * Ready timeout ends, and redraws. All state is static; every hook runs through Guard, and any
 * exception turns the display off for good while interior selection carries on.
 */
namespace EqualInteriors;

using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using DunGen;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;

internal static class LoadingScreen
{
    private static readonly LoadingProgress progress = new LoadingProgress();
    private static Harmony patches;
    /// <summary>
    /// The StartOfRound that began the current landing. Hooks from any other instance are ignored.
    /// </summary>
    private static StartOfRound session;
    private static AsyncOperation sceneOperation;
    private static DungeonGenerator watchedGenerator;
    private static LoadingView view;
    private static bool faulted;
    /// <summary>
    /// Throttles redraws; it is reset to 0 in Begin so a new landing draws at once.
    /// </summary>
    private static double nextRefresh;
    private static double Now => Time.realtimeSinceStartupAsDouble;

    internal static void Initialize()
    {
        try
        {
            patches = new Harmony("torvilix.equalinteriors.loading");
            patches.PatchAll(typeof(SceneBeginPatch));
            patches.PatchAll(typeof(SceneCompletePatch));
            patches.PatchAll(typeof(FinalizePatch));
            patches.PatchAll(typeof(PlaceObjectsPatch));
            patches.PatchAll(typeof(ReadyPatch));
            patches.PatchAll(typeof(CancelPatch));
            DungeonGenerator.OnAnyDungeonGenerationStarted += DungeonStarted;
            DungeonGenerator.OnAnyDungeonGenerationStatusChanged += DungeonStatus;
        }
        catch (Exception exception)
        {
            // If a patch fails partway, the patches already applied are undone before the display
            // is disabled.
            patches?.UnpatchSelf();
            DisableAfterError(exception);
        }
    }

    internal static void Shutdown()
    {
        // Shutdown does not clear faulted, so a display disabled by an error stays off.
        DungeonGenerator.OnAnyDungeonGenerationStarted -= DungeonStarted;
        DungeonGenerator.OnAnyDungeonGenerationStatusChanged -= DungeonStatus;
        Unwatch();
        patches?.UnpatchSelf();
        patches = null;
        view?.Dispose();
        view = null;
        progress.Reset();
        session = null;
        sceneOperation = null;
    }

    internal static void Tick()
    {
        if (faulted) return;
        try
        {
            if (!progress.Active)
            {
                view?.Hide();
                return;
            }

            NetworkManager network = NetworkManager.Singleton;
            // The landing is dropped if StartOfRound was replaced, networking stopped or is
            // shutting down, or Ready has shown for 1.25 seconds.
            if (session == null || session != StartOfRound.Instance || network == null || !network.IsListening ||
                network.ShutdownInProgress || progress.CompletionExpired(Now))
            {
                Cancel();
                return;
            }

            if (sceneOperation != null && progress.Stage == LoadingStage.Scene)
            {
                // Unity reports AsyncOperation.progress up to 0.9 before activation, so dividing
                // by 0.9 maps it to 0–1. For example, 0.45 becomes 0.5, which fills the bar to
                // 0.135.
                progress.SceneProgress(sceneOperation.progress / 0.9f);
                if (sceneOperation.isDone) progress.SceneLoaded();
            }

            // Once the ship is neither in orbit nor loading, Ready is reached here even if the
            // openingDoorsSequence hook never runs.
            if (!session.inShipPhase && !session.beganLoadingNewLevel && !progress.Terminal)
                progress.Ready(Now);

            // Tracking, cancelling and Ready all happen above this check, so the state stays
            // correct while the bar is hidden. Hiding is not throttled.
            if (!Plugin.ShowLoadingBar.Value)
            {
                view?.Hide();
                return;
            }
            else if (Now < nextRefresh) return;
            // Redraws happen at most every 0.1 seconds of real time.
            nextRefresh = Now + 0.1d;

            HUDManager hud = HUDManager.Instance;
            if (hud == null) return;
            TMP_Text label = hud.loadingText;
            if (label == null || label.font == null) return;
            // When there is no view or IsAlive reports false, the old view is disposed and a new
            // one is built with the current HUD font.
            if (view == null || !view.IsAlive)
            {
                view?.Dispose();
                view = new LoadingView(label.font);
            }

            int elapsed = (int)progress.Elapsed(Now);
            // 125 seconds reads "02:05 elapsed". A third attempt adds "  |  Attempt 3"; the first
            // attempt adds nothing.
            string detail = (elapsed / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (elapsed % 60).ToString("00", CultureInfo.InvariantCulture) + " elapsed"
                + (progress.Attempt > 1 ? "  |  Attempt " + progress.Attempt : string.Empty);
            string players = CrewDetail();
            if (players.Length > 0) detail += "  |  " + players;
            if (progress.Stage == LoadingStage.Failed) detail += "  |  Check the game log";
            view.Show(progress.Progress, progress.Title, detail, progress.Stage == LoadingStage.Failed);
        }
        catch (Exception exception)
        {
            DisableAfterError(exception);
        }
    }

    private static string CrewDetail()
    {
        if (session == null) return string.Empty;
        // The expected count comes from GameNetworkManager's connectedPlayers when present,
        // otherwise from connectedPlayersAmount + 1, and is never below 1.
        int expected = Math.Max(1, GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.connectedPlayers : session.connectedPlayersAmount + 1);
        if (progress.Stage == LoadingStage.SceneCrew)
            return ReadyCount(session.fullyLoadedPlayers, expected) + " crew loaded";
        if (progress.Stage != LoadingStage.Crew) return string.Empty;
        RoundManager round = RoundManager.Instance;
        // The server shows a count from the floor-finished list; every other client shows a fixed
        // line.
        return round != null && round.IsServer
            ? ReadyCount(round.playersFinishedGeneratingFloor, expected) + " interiors ready"
            : "Your interior is ready";
    }

    /// <summary>
    /// Repeated ids count once and the total is capped at expected, so ids {1,1,2,5} with expected
    /// 2 give "2/2".
    /// </summary>
    private static string ReadyCount(List<ulong> ids, int expected) =>
        Math.Min(new HashSet<ulong>(ids).Count, expected) + "/" + expected;

    [HarmonyPatch(typeof(StartOfRound), "SceneManager_OnLoad")]
    private static class SceneBeginPatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance, ulong clientId, string sceneName, AsyncOperation asyncOperation)
        {
            Guard(() => Begin(__instance, clientId, sceneName, asyncOperation));
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "SceneManager_OnLoadComplete1")]
    private static class SceneCompletePatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance, ulong clientId, string sceneName)
        {
            Guard(() =>
            {
                NetworkManager network = NetworkManager.Singleton;
                // Only the local client finishing the current level's scene for this session
                // counts.
                if (session == __instance && network != null && clientId == network.LocalClientId &&
                    __instance.currentLevel != null && sceneName == __instance.currentLevel.sceneName)
                    progress.SceneLoaded();
            });
        }
    }

    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingLevel")]
    private static class FinalizePatch
    {
        /// <summary>
        /// Harmony runs this prefix before other prefixes and the postfix below after other
        /// postfixes, so Finalizing covers the whole patched method and LocalFinished comes only at
        /// its end.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix() => Guard(() => progress.Finalizing());

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix() => Guard(progress.LocalFinished);
    }

    [HarmonyPatch(typeof(RoundManager), "GeneratedFloorPostProcessing")]
    private static class PlaceObjectsPatch
    {
        [HarmonyPrefix]
        private static void Prefix() => Guard(() => progress.Finalizing(true));
    }

    [HarmonyPatch(typeof(StartOfRound), "openingDoorsSequence")]
    private static class ReadyPatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance) => Guard(() =>
        {
            if (session == __instance) progress.Ready(Now);
        });
    }

    [HarmonyPatch(typeof(StartOfRound), "OnDisable")]
    private static class CancelPatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance) => Guard(() =>
        {
            if (session == __instance) Cancel();
        });
    }

    private static void Begin(StartOfRound round, ulong clientId, string sceneName, AsyncOperation operation)
    {
        NetworkManager network = NetworkManager.Singleton;
        // Begin ignores other clients, other scenes, and rounds that are neither in orbit nor
        // loading a new level.
        if (network == null || clientId != network.LocalClientId || round.currentLevel == null ||
            sceneName != round.currentLevel.sceneName || (!round.inShipPhase && !round.beganLoadingNewLevel))
            return;
        // A repeated callback for the same operation is ignored, so the timer and fill are not
        // restarted.
        if (session == round && progress.Active && sceneOperation == operation) return;

        // Drops any generator watched during an earlier landing before the new one starts.
        Unwatch();
        session = round;
        sceneOperation = operation;
        nextRefresh = 0d;
        progress.Begin(Now);
    }

    /// <summary>
    /// Only the RoundManager's own generator counts, and only while a landing is active and not
    /// terminal.
    /// </summary>
    private static bool IsMainGenerator(DungeonGenerator generator)
    {
        RoundManager round = RoundManager.Instance;
        return progress.Active && !progress.Terminal && session != null && round != null &&
            round.dungeonGenerator != null && round.dungeonGenerator.Generator == generator;
    }

    /// <summary>
    /// Retrying carries no generator argument, so the handler is attached to one watched generator
    /// at a time and moved when a different one reports.
    /// </summary>
    private static void Watch(DungeonGenerator generator)
    {
        if (watchedGenerator == generator) return;
        Unwatch();
        watchedGenerator = generator;
        watchedGenerator.Retrying += DungeonRetrying;
    }

    private static void Unwatch()
    {
        if (watchedGenerator != null) watchedGenerator.Retrying -= DungeonRetrying;
        watchedGenerator = null;
    }

    private static void DungeonStarted(DungeonGenerator generator) => Guard(() =>
    {
        if (!IsMainGenerator(generator)) return;
        Watch(generator);
        progress.Generating(InteriorPhase.Preparing);
    });

    private static void DungeonRetrying() => Guard(progress.Retrying);

    private static void DungeonStatus(DungeonGenerator generator, GenerationStatus status) => Guard(() =>
    {
        if (!IsMainGenerator(generator)) return;
        Watch(generator);
        switch (status)
        {
            case GenerationStatus.PreProcessing:
            case GenerationStatus.TidyingUp:
                progress.Generating(InteriorPhase.Preparing); break;
            case GenerationStatus.MainPath:
                progress.Generating(InteriorPhase.MainPath); break;
            case GenerationStatus.Branching:
            case GenerationStatus.BranchPruning:
                progress.Generating(InteriorPhase.Branches); break;
            case GenerationStatus.InstantiatingTiles:
                progress.Generating(InteriorPhase.PlacingRooms); break;
            case GenerationStatus.PostProcessing:
                progress.Generating(InteriorPhase.PostProcessing); break;
            case GenerationStatus.Complete:
                // Complete moves the bar to 0.85 unless the local finish already happened, so a
                // late Complete cannot pull it back from the crew wait.
                if (!progress.LocalInteriorReady) progress.Finalizing(); break;
            case GenerationStatus.Failed:
                progress.Failed(Now); break;
        }
    });

    private static void Cancel()
    {
        Unwatch();
        progress.Reset();
        session = null;
        sceneOperation = null;
        view?.Hide();
    }

    private static void Guard(Action action)
    {
        if (faulted) return;
        // Any exception from a hook is caught here, so the game's own code around the hook still
        // runs.
        try { action(); }
        catch (Exception exception) { DisableAfterError(exception); }
    }

    private static void DisableAfterError(Exception exception)
    {
        if (faulted) return;
        // faulted is never cleared in this class. Tick and Guard become no-ops, and the patches
        // and DunGen subscriptions stay attached but do nothing.
        faulted = true;
        Plugin.Log.LogError("Loading display disabled after an error; interior selection remains active. " + exception);
        progress.Reset();
        Unwatch();
        view?.Hide();
    }
}
