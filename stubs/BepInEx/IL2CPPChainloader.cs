// Stand-in for BepInEx's IL2CPP chainloader (only its table of loaded plugins; the host fills it).
using System.Collections.Generic;

namespace BepInEx.Unity.IL2CPP
{
    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; set; }

        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}
