// Stand-in for UnityEngine.Debug and Application's log event (messages go to the console or to logMessageReceived).
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        internal static void ResetStatics() => logMessageReceived = EngineLoop.KeepEngineHandlers(logMessageReceived);

        internal static void Write(string message, string stack, LogType type)
        {
            var handlers = logMessageReceived;
            // Once any handler is subscribed, the message goes only to the handlers and is not
            // written to the console, unlike Unity, which still writes it to its log as well.
            if (handlers != null) handlers(message, stack, type);
            else Console.WriteLine($"[Unity {type}] {message}");
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Application.Write(message?.ToString(), string.Empty, LogType.Error);
        public static void LogException(Exception exception) =>
            Application.Write($"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? string.Empty, LogType.Exception);
    }
}
