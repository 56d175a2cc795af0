using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LethalLevelLoader;

namespace EqualInteriors;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> AllowEverywhere;
    internal static ConfigEntry<string> Excluded;
    internal static ConfigEntry<bool> ShowLoadingBar;
    internal static InteriorSettings Interiors;
    internal static LegacyExclusionMigration Migration;

    private void Awake()
    {
        Log = Logger;

        AllowEverywhere = Config.Bind(
            "General", "AllowAllInteriorsOnEveryMoon", false,
            "false: each moon only uses the interiors its mods allow for it (all at equal odds).\n" +
            "true: every installed interior can appear on every moon. Some interiors are built for " +
            "specific moons and may look or play oddly elsewhere.");

        Excluded = Config.Bind(
            "General", "ExcludedInteriors", "",
            "Comma-separated interior names that should never be picked, e.g. \"Mineshaft, Haunted Mansion\". " +
            "The names are printed in the log on every landing.");

        ShowLoadingBar = Config.Bind(
            "Loading Screen", "ShowLoadingBar", true,
            "Shows a loading bar with the current stage while this client loads a moon.");

        // Bind hands back the entry bound above, so the migration retires that same setting.
        Migration = new LegacyExclusionMigration(Config);
        Interiors = new InteriorSettings(Config, () => Excluded.Value, ConfigMenu.AddInterior);
        ConfigMenu.Initialize(AllowEverywhere);
        ConfigMenu.AddLoadingBar(ShowLoadingBar);
        ConfigMenu.AddVanillaEntries(Interiors);
        Migration.CompleteIfReady(false);

        // Applies every patch class in this assembly.
        new Harmony(MyPluginInfo.PLUGIN_GUID).PatchAll(typeof(Plugin).Assembly);
        LoadingScreen.Initialize();
    }

    // The game calls these on the plugin's MonoBehaviour each frame and on exit.
    private void Update() => LoadingScreen.Tick();

    private void OnDestroy() => LoadingScreen.Shutdown();
}

/// <summary>
/// Once the lobby has loaded, every installed interior is registered: each gets its own setting,
/// and the retired list can leave the file.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), "Start")]
internal static class LobbyLoadedPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        foreach (ExtendedDungeonFlow flow in PatchedContent.ExtendedDungeonFlows)
            Plugin.Interiors.GetOrCreate(flow.DungeonFlow.name, flow.DungeonName);
        Plugin.Migration.CompleteIfReady(true);
    }
}

/// <summary>
/// Rewrites the per-moon interior list: every eligible interior gets the same rarity, so
/// the rarity roll becomes an equal pick.
/// </summary>
[HarmonyPatch(typeof(DungeonManager), nameof(DungeonManager.GetValidExtendedDungeonFlows))]
internal static class EqualWeightsPatch
{
    // Any positive value gives equal odds, since the pick is weighed by rarity.
    private const int Weight = 100;

    [HarmonyPostfix]
    private static void Postfix(ExtendedLevel extendedLevel, bool debugResults,
        ref System.Collections.Generic.List<ExtendedDungeonFlowWithRarity> __result)
    {
        if (Plugin.AllowEverywhere.Value)
        {
            foreach (ExtendedDungeonFlow flow in PatchedContent.ExtendedDungeonFlows)
            {
                // Only interiors not already on the list are added, so none appears twice and
                // gains extra odds.
                if (!__result.Any(r => r.extendedDungeonFlow == flow))
                    __result.Add(new ExtendedDungeonFlowWithRarity(flow, Weight));
            }
        }

        // Apply the exclusion list and the per-interior settings, but never let them empty the pool.
        var excluded = new System.Collections.Generic.HashSet<string>(
            Plugin.Excluded.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        // Names are matched without regard to case, and entries that are blank after trimming are
        // dropped, so an empty setting excludes nothing.
        var kept = __result.Where(r => !excluded.Contains(r.extendedDungeonFlow.DungeonName) &&
            Plugin.Interiors.GetOrCreate(r.extendedDungeonFlow.DungeonFlow.name, r.extendedDungeonFlow.DungeonName).Value).ToList();
        // If every interior would be dropped, the unfiltered list stays, so the pick always has
        // something to choose from.
        if (kept.Count > 0)
            __result = kept;

        // Runs after filtering and adding, so entries that came with their own rarity are reset to
        // the same value. With three left, each has one in three.
        foreach (ExtendedDungeonFlowWithRarity entry in __result)
            entry.rarity = Weight;

        if (debugResults)
        {
            // Guards a null level so the log line still prints.
            string moon = extendedLevel != null ? extendedLevel.NumberlessPlanetName : "?";
            Plugin.Log.LogInfo($"{moon}: {__result.Count} interiors at equal odds " +
                               $"({100f / __result.Count:0.#}% each): " +
                               string.Join(", ", __result.Select(r => r.extendedDungeonFlow.DungeonName)));
        }
    }
}
