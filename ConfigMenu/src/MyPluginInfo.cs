/*
 * Identity constants used for the plugin attribute and the UiKit scope key.
 */
namespace ConfigMenu;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "MelsaNex.ConfigMenu";
    public const string PLUGIN_NAME = "ConfigMenu";
    public const string PLUGIN_VERSION = "1.0.0";
}
