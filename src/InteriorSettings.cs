/*
 * Binds one boolean entry per interior flow name under the "Interiors" section and caches it by
 * name. Each entry's default comes from two checks: facility variants start disabled, and so does
 * any interior listed in a retired comma-separated exclusion string. LegacyExclusionMigration owns
 * that retired entry. It deletes the entry from the file once the entry is blank or the interior
 * registry is ready, so the old exclusions can still seed defaults for interiors bound before
 * then. The legacyExclusions delegate is called at each new binding, so a default follows whatever
 * it returns at that moment.
 */
namespace EqualInteriors;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;

internal sealed class InteriorSettings
{
    /// <summary>
    /// Ordinal keys mean flow names that differ only in case get separate entries.
    /// </summary>
    private readonly Dictionary<string, ConfigEntry<bool>> entries = new(StringComparer.Ordinal);
    private readonly ConfigFile config;
    private readonly Func<string> legacyExclusions;
    /// <summary>
    /// Called once for each newly bound entry, with the entry, flow name and display name. Cache
    /// hits never call it.
    /// </summary>
    private readonly Action<ConfigEntry<bool>, string, string> onCreated;

    internal InteriorSettings(ConfigFile config, Func<string> legacyExclusions, Action<ConfigEntry<bool>, string, string> onCreated = null)
    {
        this.config = config;
        this.legacyExclusions = legacyExclusions;
        this.onCreated = onCreated;
    }

    internal int Count => entries.Count;

    internal ConfigEntry<bool> GetOrCreate(string flowName, string displayName)
    {
        if (entries.TryGetValue(flowName, out ConfigEntry<bool> existing)) return existing;

        // BepInEx only uses this default when the key is not already in the file, so a saved value
        // wins. Exclusion tokens match flow or display name case-insensitively; for example, "
        // mineshaft ,," disables the Mineshaft display name, and its empty tokens are skipped.
        bool defaultEnabled = !IsFacilityVariant(flowName) &&
            !IsLegacyExcluded(flowName, displayName, legacyExclusions());
        ConfigEntry<bool> entry = config.Bind("Interiors", GetConfigKey(flowName), defaultEnabled,
            $"{displayName} ({flowName}). True: allow on every playable moon. False: disable spawning. Enabled interiors have equal chances. Keep at least one enabled.");
        entries.Add(flowName, entry);
        onCreated?.Invoke(entry, flowName, displayName);
        return entry;
    }

    private static bool IsFacilityVariant(string flowName) =>
        flowName is "Level1FlowExtraLarge" or "Level1Flow3Exits";

    private static bool IsLegacyExcluded(string flowName, string displayName, string exclusions)
    {
        foreach (string item in (exclusions ?? string.Empty).Split(','))
        {
            string token = item.Trim();
            if (token.Length > 0 &&
                (string.Equals(token, flowName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, displayName, StringComparison.OrdinalIgnoreCase)))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Letters, digits, '_', '-' and '.' are kept as they are. Every other character becomes '%'
    /// plus four uppercase hex digits of its UTF-16 code, so "My Flow" becomes "My%0020Flow".
    /// </summary>
    internal static string GetConfigKey(string flowName)
    {
        var key = new StringBuilder();
        foreach (char c in flowName)
        {
            if (char.IsLetterOrDigit(c) || c is '_' or '-' or '.') key.Append(c);
            else key.Append('%').Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
        }

        return key.ToString();
    }
}

internal sealed class LegacyExclusionMigration
{
    private readonly ConfigFile config;
    /// <summary>
    /// Once set, later calls return at once, so the removal and save happen a single time.
    /// </summary>
    private bool complete;

    internal LegacyExclusionMigration(ConfigFile config)
    {
        this.config = config;
        Entry = config.Bind("General", "ExcludedInteriors", string.Empty,
            "Retired setting. Automatically migrated to individual interior checkboxes when the lobby loads.");
    }

    internal ConfigEntry<string> Entry { get; }

    internal void CompleteIfReady(bool registryReady)
    {
        // Keep a non-empty retired value until the interior registry is ready.
        if (complete || !registryReady && !string.IsNullOrWhiteSpace(Entry.Value)) return;

        // A blank or whitespace value is removed right away, even before the registry is ready.
        // Save then writes the file without the key.
        config.Remove(new ConfigDefinition("General", "ExcludedInteriors"));
        config.Save();
        complete = true;
    }
}
