/*
 * Turns enemy damage, ember damage, ember light restore and XP gain events into pooled
 * FloatingNumber labels. Damage numbers follow the enemy and shift in color and size toward
 * bigDamage, and repeat hits on the same enemy within stackWindow climb to higher rows. Light loss
 * shows at once over the player's head. XP and restore amounts collect in buffers that Update
 * flushes as one summed number each, placed right and left of the head. Spawn caps numbers per
 * frame and adds optional sideways jitter.
 */
using System.Collections.Generic;
using Firewall.Enemies;
using Firewall.Player;
using Firewall.RPG;
using Firewall.Systems;
using UnityEngine;

namespace Firewall.UI
{
    /// <summary>
    /// Плывущие цифры: урон по монстрам, потеря света, EXP. Дизайн: вылезает с
    /// перелётом, всплывает по экрану и тает; несколько ударов по одному монстру
    /// встают стопкой, не налезая; цифры «догоняют» движущуюся цель. Всё через
    /// пул — без выделений в бою.
    /// </summary>
    public class FloatingNumbers : MonoBehaviour
    {
        [Header("Ссылки")]
        [SerializeField] private FloatingNumber prefab;
        [SerializeField] private Transform viewCamera;
        [SerializeField] private Transform player;
        [SerializeField] private EmberHealth emberHealth;
        [SerializeField] private ExperienceSystem experience;

        [Header("Урон по врагам")]
        [SerializeField] private bool showDamage = true;
        [SerializeField] private Color damageColor = new Color(1f, 0.95f, 0.82f);
        [SerializeField] private Color bigDamageColor = new Color(1f, 0.62f, 0.2f);
        [Tooltip("Урон, начиная с которого цифра чуть крупнее и оранжевая")]
        [SerializeField, Min(1f)] private float bigDamage = 40f;
        [SerializeField, Min(0.1f)] private float damageSize = 1f;
        [SerializeField, Min(1f)] private float bigDamageSizeMul = 1.25f;
        [Tooltip("Новая цифра на том же монстре за это время встаёт выше предыдущей (не налезают)")]
        [SerializeField, Min(0f)] private float stackWindow = 0.3f;
        [SerializeField, Min(0f)] private float stackStep = 0.22f;

        [Header("Потеря света Ember")]
        [SerializeField] private bool showLightLoss = true;
        [SerializeField] private Color lightLossColor = new Color(1f, 0.36f, 0.45f);
        [SerializeField, Min(0.1f)] private float lightLossSize = 1.1f;
        [SerializeField] private float playerHeadHeight = 1.25f;

        [Header("Восстановление света Ember")]
        [SerializeField] private bool showLightRestore = true;
        [SerializeField] private Color lightRestoreColor = new Color(0.62f, 1f, 0.45f);
        [SerializeField, Min(0.1f)] private float lightRestoreSize = 1f;
        [Tooltip("Восстановление за это окно (с) суммируется в одну цифру")]
        [SerializeField, Min(0f)] private float restoreMergeWindow = 0.3f;
        /// <summary>
        /// Sum and countdown for the restore buffer; they work like xpPending and xpTimer.
        /// </summary>
        private float restorePending;
        private float restoreTimer;
        /// <summary>
        /// Cached in OnEnable so OnDisable unsubscribes from the same instance.
        /// </summary>
        private EmberLight emberLight;

        [Header("Опыт")]
        [SerializeField] private bool showXp = true;
        [SerializeField] private Color xpColor = new Color(0.5f, 0.95f, 1f);
        [SerializeField, Min(0.1f)] private float xpSize = 0.9f;
        [Tooltip("Опыт за это окно (с) суммируется в одну цифру — без мельтешения при сборе россыпи")]
        [SerializeField, Min(0f)] private float xpMergeWindow = 0.35f;

        [Header("Общее")]
        [SerializeField] private float headOffset = 0.15f;
        [SerializeField] private float sideJitter = 0.12f;
        [Tooltip("Не больше стольких цифр за кадр (защита от лавины при массовом уроне)")]
        [SerializeField, Min(1)] private int maxPerFrame = 12;

        /// <summary>
        /// Per enemy: time of the last hit and the row its number used.
        /// </summary>
        private readonly Dictionary<EnemyHealth, Stack> stacks = new Dictionary<EnemyHealth, Stack>();
        private int spawnedThisFrame;
        /// <summary>
        /// The frame Spawn last counted in; used to reset spawnedThisFrame once per frame.
        /// </summary>
        private int frame;
        private float xpPending;
        private float xpTimer;

        private struct Stack
        {
            public float time;
            public int index;
        }

        private void OnEnable()
        {
            EnemyHealth.OnAnyEnemyDamaged += HandleEnemyDamaged;
            if (emberHealth != null)
            {
                emberHealth.OnDamaged += HandleLightLost;
            }
            if (experience != null)
            {
                experience.OnXPGained += HandleXp;
            }
            emberLight = emberHealth != null ? emberHealth.Light : null;
            if (emberLight != null)
            {
                emberLight.OnRestored += HandleRestored;
            }
        }

        private void OnDisable()
        {
            EnemyHealth.OnAnyEnemyDamaged -= HandleEnemyDamaged;
            if (emberHealth != null)
            {
                emberHealth.OnDamaged -= HandleLightLost;
            }
            if (experience != null)
            {
                experience.OnXPGained -= HandleXp;
            }
            if (emberLight != null)
            {
                emberLight.OnRestored -= HandleRestored;
            }
        }

        private void Update()
        {
            // Буфер EXP: по истечении окна — одна суммарная цифра
            if (xpPending > 0f)
            {
                // The timer is set only by the first amount in a batch, so the window counts from
                // that amount and later ones do not extend it.
                xpTimer -= Time.deltaTime;
                if (xpTimer <= 0f)
                {
                    FlushXp();
                }
            }
            // То же по восстановлению: быстрые алтари сливаются в одну цифру
            if (restorePending > 0f)
            {
                restoreTimer -= Time.deltaTime;
                if (restoreTimer <= 0f)
                {
                    FlushRestore();
                }
            }
        }

        private void HandleRestored(float amount)
        {
            if (!showLightRestore || amount <= 0f)
            {
                return;
            }
            if (restorePending <= 0f)
            {
                restoreTimer = restoreMergeWindow;
            }
            restorePending += amount;
            // A zero window shows each amount straight away.
            if (restoreMergeWindow <= 0f)
            {
                FlushRestore();
            }
        }

        private void FlushRestore()
        {
            float v = restorePending;
            restorePending = 0f;
            // Sums below 0.5 would round to "+0" and are dropped.
            if (player == null || v < 0.5f)
            {
                return;
            }
            // Чуть в стороне от цифры EXP: обе могут всплыть одновременно (сундук,
            // награда элитки) — и должны остаться читаемыми
            Vector3 right = viewCamera != null ? viewCamera.right : Vector3.right;
            Vector3 pos = player.position + Vector3.up * (playerHeadHeight + 0.3f + headOffset)
                          - right * 0.95f;
            // The number follows the player, and there is no jitter.
            Spawn(pos, "+{0:0}", Mathf.Round(v), lightRestoreColor, lightRestoreSize, player, false);
        }

        private void HandleEnemyDamaged(EnemyHealth enemy, float dealt)
        {
            if (!showDamage || dealt <= 0f || enemy == null)
            {
                return;
            }
            // Example with defaults: bigDamage 40 and 20 dealt give 0.5, so the color is halfway
            // and the size is 1.125.
            float big01 = Mathf.Clamp01(dealt / bigDamage);
            Color c = Color.Lerp(damageColor, bigDamageColor, big01);
            float size = damageSize * Mathf.Lerp(1f, bigDamageSizeMul, big01);

            float now = Time.time;
            int stackIndex = 0;
            if (stacks.TryGetValue(enemy, out Stack st) && now - st.time < stackWindow)
            {
                // Rows cycle 0 to 3, so a fifth hit in quick succession goes back to the bottom.
                // The window counts from the previous hit, so a steady stream keeps cycling.
                stackIndex = (st.index + 1) % 4;
            }
            stacks[enemy] = new Stack { time = now, index = stackIndex };

            Vector3 up = viewCamera != null ? viewCamera.up : Vector3.up;
            // Rows stack along the camera's up axis; row 2 sits 0.44 higher with stackStep 0.22.
            Vector3 pos = enemy.TopPoint + Vector3.up * headOffset + up * (stackIndex * stackStep);
            // Rounded, with a minimum of 1, so a hit of 0.3 shows "1" rather than "0".
            Spawn(pos, "{0:0}", Mathf.Max(1f, Mathf.Round(dealt)), c, size, enemy.transform, true);
        }

        private void HandleLightLost(float dealt)
        {
            if (!showLightLoss || dealt <= 0f || player == null)
            {
                return;
            }
            Vector3 pos = player.position + Vector3.up * (playerHeadHeight + headOffset);
            // Shown at once with no buffering; the number follows the player.
            Spawn(pos, "-{0:0}", Mathf.Max(1f, Mathf.Round(dealt)), lightLossColor, lightLossSize, player, false);
        }

        private void HandleXp(float amount)
        {
            if (!showXp || amount <= 0f)
            {
                return;
            }
            if (xpPending <= 0f)
            {
                xpTimer = xpMergeWindow;
            }
            xpPending += amount;
            if (xpMergeWindow <= 0f)
            {
                FlushXp();
            }
        }

        private void FlushXp()
        {
            float v = xpPending;
            xpPending = 0f;
            // Both flushes empty the buffer before checking, so an amount dropped here is not
            // retried.
            if (player == null || v <= 0f)
            {
                return;
            }
            // Сдвиг в сторону: не над самой головой среди прочих цифр
            Vector3 right = viewCamera != null ? viewCamera.right : Vector3.right;
            Vector3 pos = player.position + Vector3.up * (playerHeadHeight + 0.3f + headOffset)
                          + right * 0.95f;
            Spawn(pos, "+{0:0} XP", Mathf.Max(1f, Mathf.Round(v)), xpColor, xpSize, player, false);
        }

        private void Spawn(Vector3 pos, string format, float value, Color color,
            float size, Transform follow, bool jitter)
        {
            if (prefab == null || ObjectPool.Instance == null)
            {
                return;
            }
            // The first Spawn of each frame resets the counter.
            if (frame != Time.frameCount)
            {
                frame = Time.frameCount;
                spawnedThisFrame = 0;
                // Записи о погибших монстрах не удаляются — не даём словарю расти без конца
                if (stacks.Count > 256)
                {
                    stacks.Clear();
                }
            }
            // Numbers past maxPerFrame in one frame are dropped, not delayed.
            if (++spawnedThisFrame > maxPerFrame)
            {
                return;
            }

            Vector3 drift = Vector3.zero;
            if (jitter)
            {
                Vector3 right = viewCamera != null ? viewCamera.right : Vector3.right;
                // One random side value sets both the start shift (up to sideJitter) and a drift
                // of the same sign (up to 0.12), so the number keeps moving outward.
                float side = Random.Range(-1f, 1f);
                pos += right * (side * sideJitter);
                drift = right * (side * 0.12f);
            }
            // Get places the object at pos before Show reads that position as the origin.
            FloatingNumber fn = ObjectPool.Instance.Get(prefab, pos, Quaternion.identity);
            fn.Show(format, value, color, size, viewCamera, follow, drift);
        }
    }
}
