// A plain stand-in for Unity's Debug, written for this game so it runs as a .NET program.
// Messages go to standard error and to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        // A development build, but for the harness build (its product name ends in "Harness"), which
        // is built to play as the shipped game does.
        public static bool isDebugBuild => !Application.productName.EndsWith("Harness", StringComparison.Ordinal);

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
        }

        static readonly object s_Lock = new object();

        static void Write(LogType type, object message, string stack)
        {
            string text = message is null ? "Null" : message.ToString();
            if (stack == null) stack = type == LogType.Error || type == LogType.Assert ? new System.Diagnostics.StackTrace(2, false).ToString() : "";
            lock (s_Lock)
            {
                string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : type == LogType.Assert ? "Assert: " : "Error: ";
                try { Console.Error.WriteLine(prefix + text); } catch (ObjectDisposedException) { }
            }
            Application.RaiseLog(text, stack, type);
        }
    }
}
