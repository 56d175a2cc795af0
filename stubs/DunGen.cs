// Stand-in for DunGen, the game's interior generator. No rooms are built: a run only raises the
// generator's events in the order a real generation goes through its stages.
using System;
using System.Collections;
using UnityEngine;

namespace DunGen.Graph
{
    /// <summary>Its Unity name is the flow name, e.g. Level1Flow.</summary>
    public sealed class DungeonFlow : ScriptableObject { }
}

namespace DunGen
{
    public enum GenerationStatus
    {
        NotStarted, PreProcessing, TidyingUp, MainPath, Branching, BranchPruning,
        InstantiatingTiles, PostProcessing, Complete, Failed,
    }

    public sealed class DungeonGenerator
    {
        public static event Action<DungeonGenerator> OnAnyDungeonGenerationStarted;
        public static event Action<DungeonGenerator, GenerationStatus> OnAnyDungeonGenerationStatusChanged;
        public event Action Retrying;

        /// <summary>
        /// Runs one generation as a coroutine, a stage a step. The main path fails
        /// <paramref name="retries"/> times and is retried; with <paramref name="fail"/> the last
        /// attempt fails too and the run ends there.
        /// </summary>
        public IEnumerator Generate(int retries = 0, bool fail = false)
        {
            OnAnyDungeonGenerationStarted?.Invoke(this);
            yield return ChangeStatus(GenerationStatus.PreProcessing);
            for (int attempt = 0; ; attempt++)
            {
                yield return ChangeStatus(GenerationStatus.TidyingUp);
                yield return ChangeStatus(GenerationStatus.MainPath);
                if (attempt < retries)
                {
                    Retrying?.Invoke();
                    yield return null;
                }
                else if (fail)
                {
                    yield return ChangeStatus(GenerationStatus.Failed);
                    yield break;
                }
                else break;
            }

            foreach (GenerationStatus status in new[] { GenerationStatus.Branching, GenerationStatus.BranchPruning,
                         GenerationStatus.InstantiatingTiles, GenerationStatus.PostProcessing, GenerationStatus.Complete })
                yield return ChangeStatus(status);
        }

        private GenerationStatus ChangeStatus(GenerationStatus status)
        {
            OnAnyDungeonGenerationStatusChanged?.Invoke(this, status);
            return status;
        }
    }

    public sealed class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator { get; } = new();
    }
}
