// Stand-in for BepInEx's Paths (only the config folder; the host sets it).
namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = "BepInEx/config";
    }
}
