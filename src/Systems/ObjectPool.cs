/*
 * Keeps one scene-wide pool per prefab so objects are reused instead of instantiated and
 * destroyed. Awake registers the single Instance and fills the inspector prewarm list, with
 * Prewarm topping each pool up. Every instance is made by CreateInstance, which records its owning
 * pool in poolsByInstance and caches its IPoolable components in poolables. Get pops or creates an
 * instance, places and activates it, then calls OnSpawned on each cached component. Release takes
 * the reverse path: OnDespawned, deactivate, reparent to the pool container, push back onto the
 * stack.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Firewall.Systems
{
    /// <summary>
    /// Пулинг объектов, чтобы не нагружать сборщик мусора.
    /// Компоненты IPoolable получают OnSpawned/OnDespawned.
    /// </summary>
    [DefaultExecutionOrder(-90)]
    public class ObjectPool : MonoBehaviour
    {
        // ---------------------------------------------------------------
        //  Единый экземпляр (сцена)
        // ---------------------------------------------------------------

        public static ObjectPool Instance { get; private set; }

        /// <summary>
        /// One inspector row: which prefab to preload, where to park its instances, and how many
        /// inactive copies to have ready.
        /// </summary>
        [Serializable]
        public class PrewarmEntry
        {
            public GameObject prefab;

            [Tooltip("Куда складывать объекты. Пусто — дочерний контейнер пула.")]
            public Transform container;

            [Min(0)]
            public int count = 10;
        }

        [SerializeField]
        private List<PrewarmEntry> prewarm = new List<PrewarmEntry>();

        [Tooltip("Писать в лог, если объект создаётся во время игры (пул пуст).")]
        [SerializeField]
        private bool logRuntimeInstantiation = false;

        // ---------------------------------------------------------------
        //  Состояние
        // ---------------------------------------------------------------

        private class Pool
        {
            public GameObject Prefab;
            public Transform Container;
            /// <summary>
            /// Instances waiting for reuse, all inactive; the most recently released one is handed
            /// out first.
            /// </summary>
            public readonly Stack<GameObject> Inactive = new Stack<GameObject>();
            /// <summary>
            /// Counts every instance this pool has ever instantiated, both prewarmed and
            /// runtime-created; it only appears in the runtime instantiation log.
            /// </summary>
            public int TotalCreated;
        }

        /// <summary>
        /// Pool lookup for Get and Prewarm, keyed by the prefab asset.
        /// </summary>
        private readonly Dictionary<GameObject, Pool> poolsByPrefab = new Dictionary<GameObject, Pool>();
        /// <summary>
        /// Reverse lookup filled by CreateInstance; Release uses it to find an instance's pool and
        /// to reject objects the pool did not create.
        /// </summary>
        private readonly Dictionary<GameObject, Pool> poolsByInstance = new Dictionary<GameObject, Pool>();
        /// <summary>
        /// IPoolable components of each instance, including inactive children, gathered once at
        /// creation so Get and Release avoid a hierarchy search each time.
        /// </summary>
        private readonly Dictionary<GameObject, IPoolable[]> poolables = new Dictionary<GameObject, IPoolable[]>();

        private void Awake()
        {
            // A later duplicate loses: only this component is destroyed, not its GameObject, and
            // the first pool keeps its state.
            if (Instance != null && Instance != this)
            {
                Debug.LogError("[ObjectPool] Второй экземпляр удалён. Пул должен быть один.", this);
                Destroy(this);
                return;
            }

            Instance = this;

            // Entries with no prefab are skipped, so empty inspector rows are harmless.
            foreach (PrewarmEntry entry in prewarm)
            {
                if (entry.prefab == null)
                {
                    continue;
                }

                Prewarm(entry.prefab, entry.count, entry.container);
            }
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static, so a destroyed duplicate cannot null
            // out the live pool.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ---------------------------------------------------------------
        //  API
        // ---------------------------------------------------------------

        /// <summary>Заранее создать N неактивных объектов.</summary>
        public void Prewarm(GameObject prefab, int count, Transform container = null)
        {
            Pool pool = GetOrCreatePool(prefab, container);

            // The loop starts at the current inactive count, so count is a target, not an
            // addition. With 4 inactive and count 10 it creates 6; with 12 inactive it creates
            // none.
            for (int i = pool.Inactive.Count; i < count; i++)
            {
                GameObject instance = CreateInstance(pool);
                instance.SetActive(false);
                pool.Inactive.Push(instance);
            }
        }

        /// <summary>Взять активный экземпляр в заданной позиции и с заданным поворотом.</summary>
        public GameObject Get(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }

            // Get never passes a container, so it uses an existing pool's container unchanged, or
            // creates a pool with the default child container.
            Pool pool = GetOrCreatePool(prefab, null);

            GameObject instance = null;

            // Destroyed instances left on the stack compare equal to null in Unity, so they are
            // popped and skipped until a live one turns up or the stack empties.
            while (pool.Inactive.Count > 0 && instance == null)
            {
                instance = pool.Inactive.Pop();
            }

            if (instance == null)
            {
                instance = CreateInstance(pool);

                if (logRuntimeInstantiation)
                {
                    Debug.Log($"[ObjectPool] Создан новый '{prefab.name}' (всего {pool.TotalCreated}). Увеличьте prewarm.", prefab);
                }
            }

            Transform t = instance.transform;
            // With worldPositionStays false the parent change keeps local values. The next line
            // then sets the world pose, so the final position is the same whichever parent is
            // chosen.
            t.SetParent(parent != null ? parent : pool.Container, false);
            t.SetPositionAndRotation(position, rotation);
            // Activation follows placement so OnEnable code sees the new pose. OnSpawned runs
            // after it, on components that are already active.
            instance.SetActive(true);

            // The indexer needs the instance to be in poolables; CreateInstance is the only thing
            // that adds instances, and it registers them here.
            IPoolable[] components = poolables[instance];
            for (int i = 0; i < components.Length; i++)
            {
                components[i].OnSpawned();
            }

            return instance;
        }

        /// <summary>Как Get, и сразу возвращает компонент.</summary>
        public T Get<T>(T prefab, Vector3 position, Quaternion rotation, Transform parent = null) where T : Component
        {
            // A typed shortcut: it resolves the prefab's GameObject, then fetches T from the
            // spawned root.
            return Get(prefab.gameObject, position, rotation, parent).GetComponent<T>();
        }

        /// <summary>Вернуть в пул. Чужой объект — предупреждение и уничтожение; уже неактивный пропускается.</summary>
        public void Release(GameObject instance)
        {
            if (instance == null)
            {
                return;
            }

            // Objects the pool never created are destroyed rather than adopted, so the pool's
            // stacks only ever hold its own instances.
            if (!poolsByInstance.TryGetValue(instance, out Pool pool))
            {
                Debug.LogWarning($"[ObjectPool] '{instance.name}' не из пула — уничтожаю.", instance);
                Destroy(instance);
                return;
            }

            // An instance that is already inactive is treated as released. This keeps a second
            // Release from pushing the same object twice and handing it out to two callers.
            if (!instance.activeSelf)
            {
                return;
            }

            // OnDespawned runs while the object is still active, before deactivation and
            // reparenting.
            IPoolable[] components = poolables[instance];
            for (int i = 0; i < components.Length; i++)
            {
                components[i].OnDespawned();
            }

            instance.SetActive(false);
            // Reparenting brings the instance back under the pool container, even if Get placed it
            // under another parent.
            instance.transform.SetParent(pool.Container, false);
            pool.Inactive.Push(instance);
        }

        /// <summary>Этот экземпляр принадлежит пулу.</summary>
        public bool IsPooled(GameObject instance)
        {
            return instance != null && poolsByInstance.ContainsKey(instance);
        }

        private Pool GetOrCreatePool(GameObject prefab, Transform container)
        {
            // For an existing pool, a non-null container replaces the old one, and later releases
            // park instances there. A null container keeps the current one.
            if (poolsByPrefab.TryGetValue(prefab, out Pool existing))
            {
                if (container != null)
                {
                    existing.Container = container;
                }

                return existing;
            }

            if (container == null)
            {
                // The default container is a child named "Pool_" plus the prefab name, created
                // under the pool's own transform.
                var content = new GameObject("Pool_" + prefab.name);
                content.transform.SetParent(transform, false);
                container = content.transform;
            }

            var pool = new Pool { Prefab = prefab, Container = container };
            poolsByPrefab.Add(prefab, pool);
            return pool;
        }

        private GameObject CreateInstance(Pool pool)
        {
            GameObject instance = Instantiate(pool.Prefab, pool.Container);
            // Renaming drops the "(Clone)" suffix Unity appends, so pooled objects keep the
            // prefab's name.
            instance.name = pool.Prefab.name;
            pool.TotalCreated++;

            poolsByInstance.Add(instance, pool);
            // Passing true includes inactive children, so components that start disabled still get
            // the spawn and despawn calls.
            poolables.Add(instance, instance.GetComponentsInChildren<IPoolable>(true));
            return instance;
        }
    }
}
