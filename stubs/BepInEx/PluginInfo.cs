// Stand-in for BepInEx's PluginInfo (a loaded plugin as the chainloader keeps it).
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public object Instance { get; set; }
    }
}
