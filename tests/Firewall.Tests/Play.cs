using System;
using System.Collections.Generic;
using System.IO;
using Firewall.Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Firewall.Tests
{
    /// <summary>Starts the game as the host does and drives it with typed commands.</summary>
    internal static class Play
    {
        private static string prefsFile;

        /// <summary>
        /// Boots with a fresh prefs file holding `prefs`; with keepPrefs the last file is kept, as on a
        /// restart of the program.
        /// </summary>
        public static void Boot(Dictionary<string, object> prefs = null, bool keepPrefs = false)
        {
            if (!keepPrefs || prefsFile == null)
            {
                if (prefsFile != null) File.Delete(prefsFile);
                prefsFile = Path.Combine(Path.GetTempPath(), "firewall-prefs-" + Guid.NewGuid().ToString("N") + ".txt");
            }
            Environment.SetEnvironmentVariable("FIREWALL_PREFS", prefsFile);
            if (prefs != null)
            {
                Engine.Reset();
                foreach (KeyValuePair<string, object> p in prefs)
                {
                    if (p.Value is int i) PlayerPrefs.SetInt(p.Key, i);
                    else PlayerPrefs.SetFloat(p.Key, (float)p.Value);
                }
                PlayerPrefs.Save();
            }
            Program.Boot();
        }

        public static string Do(params string[] commands)
        {
            var output = new StringWriter();
            foreach (string c in commands) Program.Execute(c, output);
            return output.ToString();
        }

        public static string Screen() => Do("screen");

        public static T Find<T>() where T : Component
        {
            foreach (GameObject go in Engine.AllObjects)
            {
                T c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }
}
