// Stand-in for the Unity engine: PlayerPrefs (a file), Application, Debug (standard error) and Screen. Not the engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A dictionary; Save writes it to FIREWALL_PREFS (else AppData/Firewall/prefs.txt), Engine.Reset reads it.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private static string file;

        public static int GetInt(string key, int defaultValue = 0) =>
            values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) =>
            values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;

        public static void SetInt(string key, int value) => values[key] = value;

        public static void SetFloat(string key, float value) => values[key] = value;

        public static bool HasKey(string key) => values.ContainsKey(key);

        public static void Save()
        {
            file ??= Where();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.WriteAllLines(file, values.Select(p => (p.Value is int ? "i" : "f") + "\t"
                + Uri.EscapeDataString(p.Key) + "\t" + Uri.EscapeDataString(Convert.ToString(p.Value, CultureInfo.InvariantCulture))));
        }

        internal static void Load()
        {
            values.Clear();
            file = Where();
            if (!File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] p = line.Split('\t');
                if (p.Length != 3) continue;
                string v = Uri.UnescapeDataString(p[2]);
                values[Uri.UnescapeDataString(p[1])] = p[0] == "i" ? int.Parse(v, CultureInfo.InvariantCulture)
                    : (object)float.Parse(v, CultureInfo.InvariantCulture);
            }
        }

        private static string Where()
        {
            string path = Environment.GetEnvironmentVariable("FIREWALL_PREFS");
            return string.IsNullOrEmpty(path)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Firewall", "prefs.txt")
                : path;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Always true here. In Unity it is false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;

        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Debug
    {
        /// <summary>
        /// The context argument is ignored here. Unity uses it to link the message to that object
        /// in the editor Console.
        /// </summary>
        public static void Log(object message, Object context = null) => Console.Error.WriteLine(message);

        public static void LogWarning(object message, Object context = null) => Console.Error.WriteLine("Warning: " + message);

        public static void LogError(object message, Object context = null) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here, and safeArea is the full 1920 by 1080. Unity reports the actual
        /// screen or window size.
        /// </summary>
        public static int width => 1920;

        public static int height => 1080;

        public static Rect safeArea => new Rect(0f, 0f, width, height);
    }
}
