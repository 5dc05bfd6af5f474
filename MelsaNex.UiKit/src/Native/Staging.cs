namespace MelsaNex.UiKit.Native;

using UnityEngine;

/// <summary>
/// Inactive, scene-persistent parent for clones while they are being prepared, created lazily on
/// first use.
/// </summary>
internal static class Staging
{
    private static GameObject? _root;

    public static Transform Root
    {
        get
        {
            if (_root == null)
            {
                _root = new GameObject("DM Staging");
                _root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_root);
            }
            return _root.transform;
        }
    }

    /// <summary>
    /// Walks up the parents, so any object under a "DM " or "MelsaNex" named ancestor counts,
    /// including clones under the staging root.
    /// </summary>
    public static bool IsOurs(Transform transform)
    {
        for (var t = transform; t != null; t = t.parent)
        {
            var name = t.name;
            if (name.StartsWith("DM ") || name.StartsWith("MelsaNex"))
                return true;
        }
        return false;
    }

    public static void Reset()
    {
        if (_root == null)
            return;
        // Destroy is deferred to the end of the frame, but the next Root access recreates a fresh
        // root.
        UnityEngine.Object.Destroy(_root);
        _root = null;
    }
}
