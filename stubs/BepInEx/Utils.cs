// Stand-in for BepInEx's BepInEx.Unity.IL2CPP.Utils namespace, which a mod imports but calls nothing from.
namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
    }
}
