// Stand-in for LethalLevelLoader, which registers the installed interiors and picks one by rarity
// on each landing. Only what EqualInteriors patches and reads, and what the example registers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen.Graph;

namespace LethalLevelLoader;

public sealed class ExtendedDungeonFlow
{
    public string DungeonName;
    public DungeonFlow DungeonFlow;
}

public sealed class ExtendedDungeonFlowWithRarity(ExtendedDungeonFlow extendedDungeonFlow, int rarity)
{
    public ExtendedDungeonFlow extendedDungeonFlow = extendedDungeonFlow;
    public int rarity = rarity;
}

public sealed class ExtendedLevel
{
    public string NumberlessPlanetName;
    /// <summary>The interiors this moon's own mods allow, with their rarities.</summary>
    public List<ExtendedDungeonFlowWithRarity> Interiors = new();
}

public static class PatchedContent
{
    public static List<ExtendedDungeonFlow> ExtendedDungeonFlows { get; } = new();
}

public static class DungeonManager
{
    /// <summary>A new list, so a caller's changes leave the level's own rarities alone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<ExtendedDungeonFlowWithRarity> GetValidExtendedDungeonFlows(ExtendedLevel extendedLevel, bool debugResults) =>
        extendedLevel.Interiors.Where(r => r.rarity > 0)
            .Select(r => new ExtendedDungeonFlowWithRarity(r.extendedDungeonFlow, r.rarity)).ToList();
}
