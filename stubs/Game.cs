// Stand-in for the game's own classes: the fields EqualInteriors reads, and the methods it patches
// by name. Those bodies do only the bookkeeping the plugin reads back; NoInlining keeps every call
// going through the method, so Harmony's patches run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DunGen;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public sealed class SelectableLevel : ScriptableObject
{
    public string sceneName;
}

public sealed class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public SelectableLevel currentLevel;
    public bool inShipPhase = true;
    public bool beganLoadingNewLevel;
    public int connectedPlayersAmount;
    public List<ulong> fullyLoadedPlayers = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SceneManager_OnLoad(ulong clientId, string sceneName, AsyncOperation asyncOperation) { }

    /// <summary>A client has finished loading the scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SceneManager_OnLoadComplete1(ulong clientId, string sceneName) => fullyLoadedPlayers.Add(clientId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void openingDoorsSequence() { }
}

public sealed class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public RuntimeDungeon dungeonGenerator;
    public List<ulong> playersFinishedGeneratingFloor = new();

    /// <summary>This client's interior is built.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingLevel() => playersFinishedGeneratingFloor.Add(NetworkManager.Singleton.LocalClientId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GeneratedFloorPostProcessing() { }
}

public sealed class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public TMP_Text loadingText;
}

public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public int connectedPlayers;
}
