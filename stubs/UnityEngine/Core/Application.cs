// A plain stand-in for Unity's Application, written for this game so it runs as a .NET program.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        static string s_ProductName;
        static string s_Version;

        static Assembly Entry => Assembly.GetEntryAssembly() ?? typeof(Application).Assembly;

        // The entry assembly's product name (the build's Product property).
        public static string productName
        {
            get
            {
                if (s_ProductName == null)
                    s_ProductName = Entry.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? Entry.GetName().Name;
                return s_ProductName;
            }
        }
        public static string version
        {
            get
            {
                if (s_Version == null)
                {
                    string v = Entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                    if (v != null && v.IndexOf('+') >= 0) v = v.Substring(0, v.IndexOf('+'));
                    s_Version = v ?? Entry.GetName().Version?.ToString() ?? "1.0";
                }
                return s_Version;
            }
        }
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath
        {
            get
            {
                // Unlike Unity, which builds this path from the company and product names, this
                // stub uses the user's application-data folder plus the product name, and creates
                // the folder on every read.
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), productName);
                Directory.CreateDirectory(p);
                return p;
            }
        }

        /// <summary>
        /// Always true here, whereas Unity reports batch mode only when it was started with
        /// -batchmode.
        /// </summary>
        public static bool isBatchMode => true;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; } = true;
        /// <summary>
        /// This stub starts at 60, while Unity's default is -1, which means no set rate.
        /// </summary>
        public static int targetFrameRate { get; set; } = 60;
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        // Ends the frame loop after the current frame; StandIn.Run returns the code.
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            // Only the first exit code is kept, and later calls are ignored.
            if (StandIn.s_QuitRequested) return;
            StandIn.s_QuitRequested = true;
            StandIn.s_ExitCode = exitCode;
        }

        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            try { logMessageReceived?.Invoke(condition, stack, type); }
            catch (Exception e) { try { Console.Error.WriteLine("Exception in a log handler: " + e); } catch (ObjectDisposedException) { } }
            try { logMessageReceivedThreaded?.Invoke(condition, stack, type); }
            catch (Exception e) { try { Console.Error.WriteLine("Exception in a log handler: " + e); } catch (ObjectDisposedException) { } }
        }

        internal static void ResetEvents()
        {
            logMessageReceived = null;
            logMessageReceivedThreaded = null;
            targetFrameRate = 60;
        }
    }
}
