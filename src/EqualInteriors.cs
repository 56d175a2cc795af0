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
    internal static new ManualLogSource Log;
    internal static ConfigEntry<bool> AllowEverywhere;
    internal static ConfigEntry<string> Excluded;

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

        // Applies every patch class in this assembly.
        new Harmony(MyPluginInfo.PLUGIN_GUID).PatchAll(typeof(Plugin).Assembly);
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

        // Apply the exclusion list, but never let it empty the pool.
        var excluded = new System.Collections.Generic.HashSet<string>(
            Plugin.Excluded.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        // Names are matched without regard to case, and entries that are blank after trimming are
        // dropped, so an empty setting excludes nothing.
        var kept = __result.Where(r => !excluded.Contains(r.extendedDungeonFlow.DungeonName)).ToList();
        // If every interior would be excluded, the unfiltered list stays, so the pick always has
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
