// Stand-in for LethalConfig, the in-game settings menu. It keeps the mod description and the items
// added to it, in order, so that a host can list the menu; nothing is drawn.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        public static string ModDescription { get; private set; }
        public static List<BoolCheckBoxConfigItem> Items { get; } = new();

        /// <summary>Items are never generated here, so there is nothing to skip.</summary>
        public static void SkipAutoGen() { }

        public static void SetModDescription(string description) => ModDescription = description;

        public static void AddConfigItem(BoolCheckBoxConfigItem item) => Items.Add(item);
    }
}

namespace LethalConfig.ConfigItems
{
    public sealed class BoolCheckBoxConfigItem(ConfigEntry<bool> configEntry, BoolCheckBoxOptions options)
    {
        public ConfigEntry<bool> Entry { get; } = configEntry;
        public BoolCheckBoxOptions Options { get; } = options;

        /// <summary>Whether the checkbox can be changed now: yes when no callback was given.</summary>
        public CanModifyResult CanModify() => Options.CanModifyCallback?.Invoke() ?? CanModifyResult.True();
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public sealed class BoolCheckBoxOptions
    {
        public string Name { get; set; }
        public string Section { get; set; }
        public string Description { get; set; }
        public bool RequiresRestart { get; set; }
        public Func<CanModifyResult> CanModifyCallback { get; set; }
    }

    public sealed class CanModifyResult
    {
        private CanModifyResult(bool allowed, string reason) => (Allowed, Reason) = (allowed, reason);

        public bool Allowed { get; }
        public string Reason { get; }

        public static CanModifyResult True() => new(true, null);
        public static CanModifyResult False(string reason) => new(false, reason);
    }
}
