/*
 * Registers the mod's settings in LethalConfig's menu by hand: a master enable checkbox, a
 * loading-bar checkbox and one checkbox per interior, filed under vanilla or modded sections. The
 * master switch and every interior checkbox share CanChangePool, which locks them while a round is
 * running or a level is loading, so the pool can only change in orbit. AddVanillaEntries binds the
 * five flows that AddInterior labels as vanilla, so they exist in the config before any lobby is
 * hosted.
 */
namespace EqualInteriors;

using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

internal static class ConfigMenu
{
    internal static void Initialize(ConfigEntry<bool> enabled)
    {
        // With auto-generation skipped, only the items added in this class show in the menu; other
        // bound entries, such as the retired exclusion string, stay hidden.
        LethalConfigManager.SkipAutoGen();
        LethalConfigManager.SetModDescription(
            "Equal chances on every playable moon. Check interiors to allow them; uncheck to disable them. " +
            "Configure extra scrap and size-based loot density under Loot, and the local loading bar under Loading Screen. " +
            "The host controls interior selection and loot. Apply gameplay changes in orbit for the next landing. " +
            "Host or join once to populate all installed modded interiors.");

        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(enabled, new BoolCheckBoxOptions
        {
            Name = "Enable Equal Interiors",
            Section = "General",
            RequiresRestart = false,
            CanModifyCallback = CanChangePool
        }));
    }

    /// <summary>
    /// This item has no CanModifyCallback, so the loading bar can be toggled at any time, including
    /// during a landing.
    /// </summary>
    internal static void AddLoadingBar(ConfigEntry<bool> entry) =>
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(entry, new BoolCheckBoxOptions
        {
            Name = "Show loading bar",
            Section = "Loading Screen",
            RequiresRestart = false
        }));

    /// <summary>
    /// The five known flows get fixed labels and the vanilla section. Any other flow is labelled
    /// with displayName, or with flowName when displayName is null, empty or whitespace. For
    /// example, flow "MyFlow" with display name "" becomes "MyFlow" under Modded interiors.
    /// </summary>
    internal static void AddInterior(ConfigEntry<bool> entry, string flowName, string displayName)
    {
        string label;
        bool vanilla = true;
        switch (flowName)
        {
            case "Level1Flow": label = "Facility"; break;
            case "Level2Flow": label = "Mansion"; break;
            case "Level3Flow": label = "Mineshaft"; break;
            case "Level1Flow3Exits": label = "Facility (three exits)"; break;
            case "Level1FlowExtraLarge": label = "Facility (extra large)"; break;
            default:
                label = string.IsNullOrWhiteSpace(displayName) ? flowName : displayName;
                vanilla = false;
                break;
        }

        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(entry, new BoolCheckBoxOptions
        {
            Name = label,
            Section = vanilla ? "Vanilla interiors" : "Modded interiors",
            Description = $"Checked: allow {label} on every playable moon. Unchecked: disable it. All checked interiors have equal chances. Keep at least one checked.",
            RequiresRestart = false,
            CanModifyCallback = CanChangePool
        }));
    }

    internal static void AddVanillaEntries(InteriorSettings settings)
    {
        // GetOrCreate returns the cached entry on repeat calls, so this can run more than once.
        // The display names given here only reach the config description and onCreated; the menu
        // label comes from AddInterior's switch, so "Haunted Mansion" appears as "Mansion".
        settings.GetOrCreate("Level1Flow", "Facility");
        settings.GetOrCreate("Level2Flow", "Haunted Mansion");
        settings.GetOrCreate("Level3Flow", "Mineshaft");
        settings.GetOrCreate("Level1Flow3Exits", "Facility3Exits");
        settings.GetOrCreate("Level1FlowExtraLarge", "FacilityExtraLarge");
    }

#pragma warning disable CS0618
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the pool is locked when a StartOfRound exists and is
    /// out of ship phase, or when a new level has begun loading. With no StartOfRound, as in the
    /// main menu, both tests are false and edits are allowed.
    /// </summary>
    private static CanModifyResult CanChangePool()
#pragma warning restore CS0618
    {
        StartOfRound sor = StartOfRound.Instance;
        return sor != null && !sor.inShipPhase || sor?.beganLoadingNewLevel == true
            ? CanModifyResult.False("Return to orbit before changing the interior pool.")
            : CanModifyResult.True();
    }
}
