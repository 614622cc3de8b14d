/*
 * A sound asset that maps each SoundId to its clips and playback settings. Get builds an array
 * indexed by the enum's integer value on first use, then serves each lookup by direct indexing;
 * OnValidate clears that array so inspector edits take effect.
 */
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Библиотека звуков: SoundId → AudioClip[] + параметры.
    /// </summary>
    [CreateAssetMenu(menuName = "FIREWALL/Sound Library", fileName = "SoundLibrary")]
    public class SoundLibrary : ScriptableObject
    {
        [System.Serializable]
        public class Entry
        {
            public SoundId id;
            public AudioClip[] clips;

            [Tooltip("Звучит и на паузе (интерфейс, стинги)")]
            public bool ignorePause;

            /// <summary>
            /// Volume can go up to 1.5 in the inspector.
            /// </summary>
            [Range(0f, 1.5f)] public float volume = 0.6f;

            /// <summary>
            /// Lower and upper pitch bounds in x and y.
            /// </summary>
            public Vector2 pitchRange = new Vector2(0.95f, 1.05f);

            [Tooltip("Минимальный интервал между повторами, с (анти-спам)"), Min(0f)]
            public float minInterval = 0.03f;

            [Tooltip("Максимум одновременно звучащих копий"), Min(1)]
            public int maxVoices = 4;
        }

        public Entry[] entries = System.Array.Empty<Entry>();

        private Entry[] byId;

        /// <summary>Запись по id из массива, собранного при первом обращении.</summary>
        public Entry Get(SoundId id)
        {
            if (byId == null || byId.Length == 0)
            {
                // The array length is the number of SoundId members. An entry whose integer id is
                // at or beyond that length is left out, and a later entry with the same id
                // overwrites an earlier one.
                byId = new Entry[System.Enum.GetValues(typeof(SoundId)).Length];

                foreach (Entry entry in entries)
                {
                    if (entry != null && (int)entry.id < byId.Length)
                    {
                        byId[(int)entry.id] = entry;
                    }
                }
            }

            int index = (int)id;
            // Returns null for ids with no entry and for ids outside the array.
            return index < byId.Length ? byId[index] : null;
        }

        private void OnValidate()
        {
            // Edits in the inspector clear the cached array, so the next Get rebuilds it from the
            // current entries.
            byId = null;
        }
    }
}
