/*
 * Reads and writes three volumes under separate PlayerPrefs keys, each 1 when nothing is stored.
 * The master setter also pushes the value to AudioListener.volume, and the same ApplyMaster runs
 * once before the first scene loads. The music and effects setters only store their values.
 */
using UnityEngine;

namespace Firewall.Core
{
    /// <summary>
    /// Громкость (0..1) в PlayerPrefs. Общая громкость сразу применяется к слушателю;
    /// на диск пишет Save.
    /// </summary>
    public static class GameSettings
    {
        private const string MasterKey = "settings.master", MusicKey = "settings.music", SfxKey = "settings.sfx";

        public static float MasterVolume
        {
            get => PlayerPrefs.GetFloat(MasterKey, 1f);
            // The value is not clamped here, so it reaches the listener exactly as given.
            set
            {
                PlayerPrefs.SetFloat(MasterKey, value);
                ApplyMaster();
            }
        }

        public static float MusicVolume
        {
            get => PlayerPrefs.GetFloat(MusicKey, 1f);
            set => PlayerPrefs.SetFloat(MusicKey, value);
        }

        public static float SfxVolume
        {
            get => PlayerPrefs.GetFloat(SfxKey, 1f);
            set => PlayerPrefs.SetFloat(SfxKey, value);
        }

        public static void Save() => PlayerPrefs.Save();

        /// <summary>Applies the stored master volume at start-up.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ApplyMaster() => AudioListener.volume = MasterVolume;
    }
}
