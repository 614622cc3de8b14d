/*
 * Builds a read-only text list of the player's current stats from several player components. It
 * shows the list in a panel opened by a button or either Alt key. Refresh fills a reused
 * StringBuilder line by line through Line, picks Russian or English text through L, and then
 * resizes the panel to the text height. While the panel is open, Update refreshes it every
 * refreshInterval of unscaled time, so values keep updating during a pause. On game over or
 * victory it closes the panel and hides the button.
 */
using System.Text;
using Firewall.Core;
using Firewall.Player;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Firewall.UI
{
    /// <summary>
    /// Панель характеристик только для просмотра. Тоггл — кнопка внизу слева и Alt. Открытие на паузу
    /// не влияет; со смертью/победой панель сама закрывается.
    /// </summary>
    public class StatsPanel : MonoBehaviour
    {
        [Header("Источники")]
        [SerializeField] private EmberStats stats;
        [SerializeField] private EmberCombat combat;
        [SerializeField] private EmberAbilities abilities;
        [SerializeField] private EmberLight emberLight;

        [Header("UI")]
        [SerializeField] private Button toggleButton;
        [SerializeField] private GameObject panel;
        [SerializeField] private TMP_Text title;
        [SerializeField] private TMP_Text body;
        [SerializeField] private TMP_Text buttonLabel;
        [Tooltip("Как часто обновлять открытую панель, с")]
        [SerializeField, Min(0.05f)] private float refreshInterval = 0.25f;
        [Tooltip("Высота панели сверх текста (заголовок + поля), px")]
        [SerializeField] private float bodyPadding = 126f;

        /// <summary>
        /// Cleared and reused on every refresh, so no new builder is made each time.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder(1024);
        private float nextRefresh;

        public bool IsOpen => panel != null && panel.activeSelf;

        private void Awake()
        {
            if (toggleButton != null)
            {
                toggleButton.onClick.AddListener(Toggle);
            }

            if (panel != null)
            {
                // The panel starts closed, whatever its state in the scene.
                panel.SetActive(false);
            }

            if (buttonLabel != null)
            {
                buttonLabel.SetText(L("Характеристики", "Stats"));
            }
        }

        private void OnDestroy()
        {
            if (toggleButton != null)
            {
                toggleButton.onClick.RemoveListener(Toggle);
            }
        }

        public void Toggle()
        {
            if (panel == null)
            {
                return;
            }

            panel.SetActive(!panel.activeSelf);
            // Opening refreshes at once, so the first view is current instead of waiting for the
            // timer.
            if (panel.activeSelf)
            {
                Refresh();
            }
        }

        private void Update()
        {
            Keyboard kb = Keyboard.current;
            if (kb != null && (kb.leftAltKey.wasPressedThisFrame || kb.rightAltKey.wasPressedThisFrame))
            {
                Toggle();
            }

            // На смерти/победе кнопка пропадает, открытая панель закрывается — старые цифры не нужны.
            GameManager gm = GameManager.Instance;
            bool endScreen = gm != null && (gm.CurrentState == GameState.GameOver || gm.CurrentState == GameState.Victory);
            if (endScreen && IsOpen)
            {
                panel.SetActive(false);
            }

            // SetActive runs only when the button's state is wrong for the moment: visible outside
            // the end screen, hidden on it.
            if (toggleButton != null && toggleButton.gameObject.activeSelf == endScreen)
            {
                toggleButton.gameObject.SetActive(!endScreen);
            }

            if (IsOpen && Time.unscaledTime >= nextRefresh)
            {
                Refresh();
            }
        }

        /// <summary>
        /// The language is picked at each call, so a switch shows at the next refresh; this is also
        /// why Refresh rewrites the title and button label.
        /// </summary>
        private static string L(string ru, string en) => Loc.IsEnglish ? en : ru;

        private void Line(string ru, string en, string value)
        {
            // The TextMeshPro pos tag starts the value at 62% of the line width, which gives a
            // right-hand column inside one text object.
            sb.Append(L(ru, en)).Append("<pos=62%><color=#FFD27A>").Append(value).Append("</color>\n");
        }

        /// <summary>
        /// Rounds to the nearest whole percent: 0.25 becomes 25%.
        /// </summary>
        private static string Pct(float v) => Mathf.RoundToInt(v * 100f) + "%";

        private static string Signed(float v)
        {
            // Only non-negative values get a plus: 0.3 gives +30% and -0.1 gives -10%.
            return (v >= 0f ? "+" : "") + Mathf.RoundToInt(v * 100f) + "%";
        }

        private void Refresh()
        {
            nextRefresh = Time.unscaledTime + refreshInterval;
            if (title != null)
            {
                title.SetText(L("ХАРАКТЕРИСТИКИ", "STATS"));
            }

            if (buttonLabel != null)
            {
                buttonLabel.SetText(L("Характеристики", "Stats"));
            }

            if (body == null || stats == null)
            {
                return;
            }

            sb.Clear();
            if (emberLight != null)
            {
                // Current is rounded up and max to the nearest whole number: 12.2 of 100 shows as
                // 13 / 100.
                Line("Свет", "Light", Mathf.CeilToInt(emberLight.Current) + " / " + Mathf.RoundToInt(emberLight.Max));
            }

            // Фолбэк без комбата — чтение панели не должно рушиться, если ссылки не заданы.
            float damage = combat != null ? combat.CurrentDamage : stats.FireBoltDamage + stats.FlatHitDamage;
            Line("Урон выстрела", "Shot damage", damage.ToString("0.#"));
            // An interval of 0.5 s shows 2. The 0.01 floor avoids dividing by zero and caps the
            // shown value at 100.
            Line("Атак в секунду", "Attacks per second", (1f / Mathf.Max(0.01f, stats.AttackInterval)).ToString("0.##"));
            Line("Снарядов", "Projectiles", stats.ProjectileCount.ToString());
            Line("Пробивание", "Pierce", stats.Pierce.ToString());
            float crit = abilities != null ? abilities.CritChance : 0f;
            Line("Шанс крита", "Crit chance", Pct(crit));
            if (crit > 0f && abilities != null)
            {
                // Crit damage is listed only when there is some crit chance to apply it to.
                Line("Урон крита", "Crit damage", "×" + abilities.CritMultiplier.ToString("0.##"));
            }
            // Shows the share of damage removed: a multiplier of 0.8 shows 20%, and a multiplier
            // above 1 shows a negative percent.
            Line("Защита", "Defense", Pct(1f - stats.DamageTakenMultiplier));
            Line("Скорость", "Move speed", stats.MoveSpeed.ToString("0.#"));
            Line("Дальность атаки", "Attack range", stats.TargetRadius.ToString("0.#") + L(" м", " m"));
            Line("Радиус подбора", "Pickup radius", stats.PickupRadius.ToString("0.#") + L(" м", " m"));
            Line("Цена выстрела", "Shot cost", Pct(stats.LightCostMultiplier));
            Line("Свет в секунду", "Light per second", "+" + stats.LightRegenPerSecond.ToString("0.##"));
            Line("Свет за убийство", "Light per kill", "+" + stats.LightPerKill.ToString("0.##"));
            Line("Сила искр", "Spark power", Pct(stats.SparkRestoreMultiplier));
            Line("Опыт", "XP gain", Pct(stats.XpMultiplier));
            // From here, optional lines appear only when their value is above zero, so the list
            // grows as the build gains effects.
            if (stats.LastReserveDamage > 0f)
            {
                Line("Урон на последнем резерве", "Last reserve damage", Signed(stats.LastReserveDamage));
            }

            if (abilities != null)
            {
                if (abilities.IgniteChance > 0f)
                {
                    Line("Шанс поджога", "Ignite chance", Pct(abilities.IgniteChance));
                }

                if (abilities.PiercingRayChance > 0f)
                {
                    Line("Шанс луча", "Ray chance", Pct(abilities.PiercingRayChance));
                }

                if (abilities.TripleSparkChance > 0f)
                {
                    Line("Шанс тройного", "Triple chance", Pct(abilities.TripleSparkChance));
                }

                if (abilities.ShadowBurstChance > 0f)
                {
                    Line("Шанс взрыва тени", "Shadow burst chance", Pct(abilities.ShadowBurstChance));
                }

                if (abilities.LeechPercent > 0f)
                {
                    Line("Вампиризм", "Light leech", Pct(abilities.LeechPercent));
                }
            }

            body.SetText(sb);

            // Высота панели подгоняется под число строк, без пустого остатка.
            if (panel != null && panel.transform is RectTransform rt)
            {
                // ForceMeshUpdate makes preferredHeight reflect the text just set instead of the
                // last layout.
                body.ForceMeshUpdate();
                float height = bodyPadding + body.preferredHeight;
                // Resizes only on a change of more than 1 px, so sizeDelta is not rewritten every
                // refresh. For example, a text height of 400 px plus padding of 126 gives 526.
                if (Mathf.Abs(rt.sizeDelta.y - height) > 1f)
                {
                    rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
                }
            }
        }
    }
}
