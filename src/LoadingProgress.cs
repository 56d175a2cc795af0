/*
 * Models one landing's loading bar as a stage, a fill from 0 to 1, a title and an attempt count,
 * moved forward by calls from the game hooks. Begin starts the Scene stage. Scene loading fills
 * 0.02 to 0.25, interior phases set fixed marks from 0.30 to 0.78, finalizing sets 0.85 or 0.96,
 * the crew wait sets 0.92 and Ready sets 1. Ready and Failed are terminal: every later call except
 * Begin and Reset is ignored, which also freezes the elapsed time.
 */
namespace EqualInteriors;

using System;

internal enum LoadingStage
{
    None,
    Scene,
    SceneCrew,
    Interior,
    Finalizing,
    Crew,
    Ready,
    Failed,
}

/// <summary>The generator's stages, in the order they fill the bar.</summary>
internal enum InteriorPhase
{
    Preparing,
    MainPath,
    Branches,
    PlacingRooms,
    PostProcessing,
}

/// <summary>Pure client state for a loading sequence; no game dependencies.</summary>
internal sealed class LoadingProgress
{
    /// <summary>
    /// These are caller-supplied times in seconds. endedAt is set only by Ready or Failed.
    /// </summary>
    private double startedAt;
    private double endedAt;

    internal LoadingStage Stage { get; private set; }
    internal float Progress { get; private set; }
    internal string Title { get; private set; } = string.Empty;
    internal int Attempt { get; private set; }
    /// <summary>
    /// Once true, later generator phases and retries are ignored, so a late status event cannot
    /// pull the bar back from the crew wait.
    /// </summary>
    internal bool LocalInteriorReady { get; private set; }
    internal bool Active => Stage != LoadingStage.None;
    internal bool Terminal => Stage is LoadingStage.Ready or LoadingStage.Failed;

    internal void Begin(double now)
    {
        Reset();
        startedAt = now;
        Set(LoadingStage.Scene, 0.02f, "LOADING MOON");
    }

    internal void SceneProgress(float fraction)
    {
        if (Stage != LoadingStage.Scene || float.IsNaN(fraction)) return;
        // The clamped fraction maps into 0.02–0.25 and the fill never decreases. For example, 0.5
        // gives 0.135, and a later 0.4 (0.112) leaves it at 0.135. NaN is ignored.
        Progress = Math.Max(Progress, 0.02f + 0.23f * Math.Max(0f, Math.Min(1f, fraction)));
    }

    internal void SceneLoaded()
    {
        if (Stage == LoadingStage.Scene)
            Set(LoadingStage.SceneCrew, 0.25f, "WAITING FOR CREW TO LOAD MOON");
    }

    internal void Generating(InteriorPhase phase)
    {
        // Phases are also ignored once finalizing, so a late status cannot drop the bar from 0.85
        // back to an interior mark. Seeing any phase sets Attempt to at least 1.
        if (!Active || Terminal || LocalInteriorReady || Stage == LoadingStage.Finalizing) return;
        Attempt = Math.Max(1, Attempt);
        switch (phase)
        {
            case InteriorPhase.MainPath:
                Set(LoadingStage.Interior, 0.40f, "BUILDING CORRIDORS"); break;
            case InteriorPhase.Branches:
                Set(LoadingStage.Interior, 0.55f, "ADDING SIDE ROOMS"); break;
            case InteriorPhase.PlacingRooms:
                Set(LoadingStage.Interior, 0.68f, "PLACING INTERIOR ROOMS"); break;
            case InteriorPhase.PostProcessing:
                Set(LoadingStage.Interior, 0.78f, "FINISHING INTERIOR"); break;
            default:
                Set(LoadingStage.Interior, 0.30f, "PREPARING INTERIOR"); break;
        }
    }

    internal void Retrying()
    {
        if (!Active || Terminal || LocalInteriorReady || Stage == LoadingStage.Finalizing) return;
        // The first retry gives 2, whether Attempt was 0 or 1; the next gives 3. The fill falls
        // back to 0.30.
        Attempt = Math.Max(1, Attempt) + 1;
        Set(LoadingStage.Interior, 0.30f, "RETRYING INTERIOR GENERATION");
    }

    internal void Finalizing(bool placingObjects = false)
    {
        // LocalInteriorReady does not block this call, so Finalizing(true) after LocalFinished
        // moves the stage from Crew back to Finalizing at 0.96.
        if (!Active || Terminal) return;
        Set(LoadingStage.Finalizing, placingObjects ? 0.96f : 0.85f,
            placingObjects ? "PLACING LOOT AND OBJECTS" : "PREPARING LEVEL AND ENEMY PATHS");
    }

    internal void LocalFinished()
    {
        if (!Active || Terminal) return;
        LocalInteriorReady = true;
        Set(LoadingStage.Crew, 0.92f, "WAITING FOR CREW AND HOST");
    }

    internal void Ready(double now)
    {
        if (!Active || Terminal) return;
        endedAt = now;
        Set(LoadingStage.Ready, 1f, "READY TO LAND");
    }

    internal void Failed(double now)
    {
        if (!Active || Terminal) return;
        endedAt = now;
        // Failure keeps the current fill so the bar stops where generation broke.
        Set(LoadingStage.Failed, Progress, "INTERIOR GENERATION FAILED");
    }

    /// <summary>
    /// Returns 0 when inactive, uses endedAt once terminal, and clamps negative spans to 0.
    /// </summary>
    internal double Elapsed(double now) => Active ? Math.Max(0d, (Terminal ? endedAt : now) - startedAt) : 0d;
    /// <summary>
    /// Ready at 100.0 expires from 101.25 on. A Failed stage never expires here.
    /// </summary>
    internal bool CompletionExpired(double now) => Stage == LoadingStage.Ready && now - endedAt >= 1.25d;

    internal void Reset()
    {
        Stage = LoadingStage.None;
        Progress = 0f;
        Title = string.Empty;
        Attempt = 0;
        LocalInteriorReady = false;
        startedAt = endedAt = 0d;
    }

    private void Set(LoadingStage stage, float progress, string title)
    {
        Stage = stage;
        Progress = progress;
        Title = title;
    }
}
