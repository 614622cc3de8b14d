using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace Firewall.Enemies
{
    /// <summary>
    /// Статический список живых врагов. Наполняется в OnSpawned, очищается
    /// в OnDespawned/OnDisable, при смерти и при выгрузке сцены.
    /// </summary>
    public static class EnemyRegistry
    {
        private static readonly List<EnemyController> active = new List<EnemyController>(256);

        public static IReadOnlyList<EnemyController> ActiveEnemies => active;
        public static int Count => active.Count;

        public static void Register(EnemyController enemy)
        {
            // The duplicate check keeps a second OnSpawned (Start plus the pool) from adding the
            // enemy twice.
            if (enemy != null && !active.Contains(enemy))
                active.Add(enemy);
        }

        public static void Unregister(EnemyController enemy)
        {
            int i = active.IndexOf(enemy);
            if (i < 0) return;

            // Swap-remove: O(1) removal, but the list order changes, so do not rely on it or
            // remove while iterating by index.
            int last = active.Count - 1;
            active[i] = active[last];
            active.RemoveAt(last);
        }

        public static void Clear() => active.Clear();

        // Доменный перезапуск (Enter Play Mode options): без него между запусками
        // остаются ссылки на уничтоженные объекты сцены
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Init()
        {
            active.Clear();
            // Unsubscribe before subscribing so a domain-less restart does not attach the handler
            // twice.
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        /// <summary>
        /// Clears everything on any scene unload, even one whose enemies are still alive in a scene
        /// that stays loaded.
        /// </summary>
        private static void OnSceneUnloaded(Scene _) => active.Clear();
    }
}
