// Stand-in for the game engine (UnityEngine): application, logging, screen, device and helpers.
// Values that the engine would take from the device are set by the host or read from this machine.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static RuntimePlatform platform { get; set; }
        public static string persistentDataPath { get; set; }
        public static string dataPath { get; set; }
        public static string streamingAssetsPath { get; set; }
        public static NetworkReachability internetReachability { get; set; }

        static Application()
        {
            internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        }

        /// <summary>Destroys the scene objects not kept by DontDestroyOnLoad and builds level index, at the end of the frame.</summary>
        public static void LoadLevel(int index)
        {
            Host.mLevelToLoad = index;
        }

        /// <summary>
        /// This only logs the address; Unity opens it on the device.
        /// </summary>
        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL: " + url);
        }

        internal static void Log(object message, LogType type)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (typeof(Application))
            {
                Console.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
            }
            LogCallback callback = logMessageReceived;
            // Listeners always get an empty stack trace here, where Unity passes the stack trace
            // of the log call.
            if (callback != null) callback(text, string.Empty, type);
        }
    }

    public static class Debug
    {
        /// <summary>
        /// This is always true in this stub; Unity reports whether the player is a development
        /// build.
        /// </summary>
        public static bool isDebugBuild { get { return true; } }
        public static void Log(object message) { Application.Log(message, LogType.Log); }
        public static void LogWarning(object message) { Application.Log(message, LogType.Warning); }
        public static void LogError(object message) { Application.Log(message, LogType.Error); }
    }

    public static class Screen
    {
        public static int width { get; set; }
        public static int height { get; set; }
        public static int sleepTimeout { get; set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class SystemInfo
    {
        public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
        public static string deviceName { get { return Environment.MachineName; } }
        public static string deviceModel { get { return ReadFirstLine("/sys/devices/virtual/dmi/id/product_name", Environment.MachineName); } }
        public static string deviceUniqueIdentifier { get { return ReadFirstLine("/etc/machine-id", Environment.MachineName); } }

        public static int systemMemorySize
        {
            get
            {
                string line = ReadFirstLine("/proc/meminfo", "MemTotal: 0 kB");
                return (int)(long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024);
            }
        }

        static string ReadFirstLine(string path, string fallback)
        {
            return File.Exists(path) ? File.ReadAllLines(path)[0].Trim() : fallback;
        }
    }

    public static class Random
    {
        static readonly System.Random sRandom = new System.Random();
        public static int Range(int min, int max) { return max <= min ? min : sRandom.Next(min, max); }
        public static float Range(float min, float max) { return min + (float)sRandom.NextDouble() * (max - min); }
    }

    public static class Resources
    {
        public static void UnloadAsset(Object assetToUnload)
        {
            if (!ReferenceEquals(assetToUnload, null)) assetToUnload.DestroyNow();
        }

        /// <summary>
        /// This frees nothing and returns no operation; Unity's version unloads assets that are no
        /// longer referenced and returns an AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets() { }
    }

    public struct NetworkPlayer
    {
        public string ipAddress
        {
            get
            {
                foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork) return address.ToString();
                }
                return IPAddress.Loopback.ToString();
            }
        }
    }

    public static class Network
    {
        public static NetworkPlayer player { get { return new NetworkPlayer(); } }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequest { }
}
