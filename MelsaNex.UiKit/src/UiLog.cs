/*
 * Writes to one BepInEx log source set through SetLogger. Before it is set, every message is
 * dropped. The Once variants print a message only the first time its key is seen. One shared key
 * set serves all three levels and is locked for concurrent callers. Any exception thrown while
 * logging is swallowed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace MelsaNex.UiKit;

internal static class UiLog
{
    private static ManualLogSource? _log;
    /// <summary>
    /// The set is shared, so a key already used by Once also suppresses InfoOnce and OnceError for
    /// that key.
    /// </summary>
    private static readonly HashSet<string> OnceKeys = new();

    public static void SetLogger(ManualLogSource log)
    {
        _log = log;
    }

    /// <summary>
    /// Clearing the keys lets every once-only message print again.
    /// </summary>
    public static void ResetOnce()
    {
        lock (OnceKeys)
        {
            OnceKeys.Clear();
        }
    }

    public static void Info(string message) => Write(log => log.LogInfo(message));
    public static void Warn(string message) => Write(log => log.LogWarning(message));
    public static void Error(string message) => Write(log => log.LogError(message));

    public static void Once(string key, string message)
    {
        lock (OnceKeys)
        {
            // HashSet.Add returns false for a key already present, which suppresses the repeat.
            if (!OnceKeys.Add(key))
            {
                return;
            }
        }
        Warn(message);
    }

    public static void InfoOnce(string key, string message)
    {
        lock (OnceKeys)
        {
            if (!OnceKeys.Add(key))
            {
                return;
            }
        }
        Info(message);
    }

    public static void OnceError(string key, string message)
    {
        lock (OnceKeys)
        {
            if (!OnceKeys.Add(key))
            {
                return;
            }
        }
        Error(message);
    }

    /// <summary>
    /// The logger is read into a local once, so a concurrent SetLogger cannot change it mid-call.
    /// </summary>
    private static void Write(Action<ManualLogSource> write)
    {
        var log = _log;
        if (log == null)
        {
            return;
        }
        try
        {
            write(log);
        }
        catch
        {
            // Logging must never break UI work.
        }
    }
}
