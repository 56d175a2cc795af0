/*
 * Plugin identity constants, used by the BepInPlugin attribute and as the Harmony patch id.
 */
namespace EqualInteriors;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "GalsaNor.EqualInteriors";
    public const string PLUGIN_NAME = "EqualInteriors";
    public const string PLUGIN_VERSION = "1.0.0";
}
