/*
 * Shows a horizontal roulette whenever any treasure chest opens, ending on a prize that
 * UpgradeManager has already picked by weight. Run waits a real-time delay and then waits for the
 * Playing state. It rolls the prize, switches the game to LevelUp and fills sequence with random
 * display entries, putting the prize at index spinItems. Each frame it drives Layout with an eased
 * offset. When the spin ends it shows the result and the take button, and pulses the center slot
 * until Take grants the prize and returns the game to Playing. If no prize can be rolled, the
 * player gets half of their maximum light back and no panel appears.
 */
using System.Collections;
using System.Collections.Generic;
using Firewall.Core;
using Firewall.RPG;
using Firewall.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Firewall.UI
{
    /// <summary>
    /// Рулетка открытого сундука: барабан поворачивается и выбегает на
    /// предмет, который заранее выбран по весам (UpgradeManager.RollChestPrize).
    /// Анимация — на Mathf, без каждодневной перекомпоновки: на слоты ложится
    /// только виртуальная позиция в последовательности. Звук — тик на каждом
    /// проходе центра, как у аркадных рулеток.
    /// </summary>
    public class ChestRoulettePanel : MonoBehaviour
    {
        [SerializeField] private UpgradeManager upgrades;
        [SerializeField] private GameObject root;
        [SerializeField] private CanvasGroup group;
        [SerializeField] private TMP_Text resultText;
        [SerializeField] private Button takeButton;

        /// <summary>
        /// The middle slot, slots.Length / 2 (index 3 for seven slots), is where the prize stops.
        /// slotNames, slotRarity and slotFrames are indexed by the same slot number, so they need
        /// at least as many entries as slots.
        /// </summary>
        [SerializeField] private RectTransform[] slots = new RectTransform[7];
        [SerializeField] private TMP_Text[] slotNames = new TMP_Text[7];
        [SerializeField] private TMP_Text[] slotRarity = new TMP_Text[7];
        [SerializeField] private Image[] slotFrames = new Image[7];
        /// <summary>
        /// Pixel distance between neighbouring slot centers. Layout also divides by it to measure
        /// each slot's distance from center in slot widths.
        /// </summary>
        [SerializeField] private float spacing = 250f;
        [SerializeField, Min(0.5f)] private float spinTime = 3.4f;
        /// <summary>
        /// Both the prize's index in sequence and the number of positions the strip travels. Four
        /// extra entries are added, so when the strip stops at spinItems the three slots right of
        /// center (with seven slots) still have entries to show.
        /// </summary>
        [SerializeField, Min(8)] private int spinItems = 36;
        [SerializeField, Min(0f)] private float openDelay = 0.7f;

        /// <summary>
        /// Rebuilt on every spin; Layout reads it by virtual position.
        /// </summary>
        private readonly List<(UpgradeData data, Rarity rarity)> sequence =
            new List<(UpgradeData, Rarity)>();
        /// <summary>
        /// Filled by RollChestPrize in Run and handed to Grant in Take.
        /// </summary>
        private UpgradeManager.Offer prize;
        /// <summary>
        /// True only while the result is on screen. It keeps the pulse loop in Run going and lets
        /// Take act.
        /// </summary>
        private bool waitingTake;

        private void Awake()
        {
            if (root != null)
            {
                // The panel stays hidden until a spin starts.
                root.SetActive(false);
            }
            if (takeButton != null)
            {
                takeButton.onClick.AddListener(Take);
            }
        }

        private void OnEnable()
        {
            // While this component is disabled, chest openings are not handled and get no
            // roulette.
            TreasureChest.OnAnyOpened += OnChestOpened;
        }

        private void OnDisable()
        {
            TreasureChest.OnAnyOpened -= OnChestOpened;
        }

        private void OnChestOpened(TreasureChest chest)
        {
            // Only the chest's minimum rarity is carried into the coroutine.
            StartCoroutine(Run(chest.MinRarity));
        }

        private IEnumerator Run(Rarity minRarity)
        {
            // WaitForSecondsRealtime ignores Time.timeScale, so the delay holds even if the game
            // is paused or slowed.
            yield return new WaitForSecondsRealtime(openDelay);
            GameManager gm = GameManager.Instance;
            // Параллельный выбор уровня дождался бы отказа двери: ждём Playing,
            // а за это время забег мог скончаться — тогда молча закрываемся.
            while (gm != null && gm.CurrentState != GameState.Playing)
            {
                if (gm.CurrentState == GameState.GameOver ||
                    gm.CurrentState == GameState.Victory)
                {
                    yield break;
                }
                yield return null;
            }
            // No roulette is shown while the run is finishing, or without an UpgradeManager or
            // GameManager.
            if (upgrades == null || gm == null || gm.RunFinishing)
            {
                yield break;
            }
            if (!upgrades.RollChestPrize(minRarity, out prize))
            {
                // Некуда девать даже заменой — чинящий покач всё-таки даём.
                if (gm.PlayerLight != null)
                {
                    // Max * 0.5 means a light maximum of 100 restores 50.
                    gm.PlayerLight.Restore(gm.PlayerLight.Max * 0.5f, true);
                }
                yield break;
            }

            // LevelUp is held for the whole spin and the take wait; Take switches back to Playing.
            gm.SetState(GameState.LevelUp);

            // Последовательность: фейки по весам + хвост (чтобы не выпал сам приз
            // перед ним — он уже запланирован в центре).
            sequence.Clear();
            for (int i = 0; i < spinItems + 4; i++)
            {
                UpgradeData data = upgrades.RandomForDisplay();
                // Фейковая редкость — не ниже минимальной редкости сундука
                Rarity shown = (Rarity)Mathf.Max((int)minRarity,
                    Random.Range(0, 4));
                // Random.Range with ints excludes the upper bound, so the roll is 0 to 3.
                // Mathf.Max then lifts it: with minRarity 2, rolls of 0 or 1 both show as 2.
                sequence.Add((data, shown));
            }
            int target = spinItems;
            // The prize overwrites the fake at index spinItems, which is where the animation ends.
            sequence[target] = (prize.data, prize.rarity);

            if (resultText != null)
            {
                resultText.text = "";
            }
            if (takeButton != null)
            {
                takeButton.gameObject.SetActive(false);
            }
            root.SetActive(true);
            if (UnityEngine.EventSystems.EventSystem.current != null)
            {
                // The UI selection is cleared during the spin; the take button is selected only
                // once it appears.
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
            }

            float t = 0f;
            int lastIndex = -1;
            while (t < spinTime)
            {
                // Unscaled time keeps the spin moving whatever Time.timeScale is.
                t += Time.unscaledDeltaTime;
                float u = Mathf.Clamp01(t / spinTime);
                if (group != null)
                {
                    // The panel fades in over the first 0.2 s, since t * 5 reaches 1 at t = 0.2.
                    group.alpha = Mathf.Clamp01(t * 5f);
                }
                // Кубический ease-out: быстро разгоняется, мягко садится на приз
                float eased = 1f - Mathf.Pow(1f - u, 3.2f);
                // offset runs from 0 to target. With exponent 3.2, at half the spin time (u = 0.5)
                // eased = 1 - 0.5^3.2 ≈ 0.89, so about 89% of the distance is covered and the last
                // items crawl past.
                float offset = eased * target;
                Layout(offset);
                // Rounding gives the entry nearest the center. The tick plays when that entry
                // changes, and on the first frame too, because lastIndex starts at -1. Several
                // entries passing in one frame still make only one tick.
                int idx = Mathf.FloorToInt(offset + 0.5f);
                if (idx != lastIndex)
                {
                    lastIndex = idx;
                    AudioManager.PlayUI(SoundId.RouletteTick);
                }
                yield return null;
            }

            // Sets frac to 0, so the prize sits exactly at center.
            Layout(target);
            AudioManager.PlayUI(SoundId.RouletteWin);
            Color rc = UpgradeData.RarityColor(prize.rarity);
            if (resultText != null)
            {
                // The rarity color goes into a rich-text color tag as hex RGB; the description
                // below is drawn at 80% size.
                resultText.text =
                    $"<color=#{ColorUtility.ToHtmlStringRGB(rc)}>" +
                    $"{prize.data.LocalizedName} · {UpgradeData.RarityName(prize.rarity)}</color>\n" +
                    $"<size=80%>{prize.data.DescribeFor(prize.rarity, prize.picksBefore)}</size>";
            }
            if (takeButton != null)
            {
                takeButton.gameObject.SetActive(true);
                if (UnityEngine.EventSystems.EventSystem.current != null)
                {
                    // Selecting the button lets a keyboard or gamepad submit press it.
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(
                        takeButton.gameObject);
                }
            }

            waitingTake = true;
            // Nothing else lays the slots out during this loop, so the pulse between scale 1.08
            // and 1.16 (1.12 ± 0.04, at 6 rad/s) is not overwritten.
            int center = slots.Length / 2;
            while (waitingTake)
            {
                // Финальная пульсация призового слота — сигнал «забирай»
                if (slots[center] != null)
                {
                    slots[center].localScale =
                        Vector3.one * (1.12f + 0.04f * Mathf.Sin(Time.unscaledTime * 6f));
                }
                yield return null;
            }
        }

        /// <summary>Раскладка слотов в окне: offset = виртуальная позиция центра.</summary>
        private void Layout(float offset)
        {
            // The integer part of offset picks which entries the slots show, and the fractional
            // part slides them all left by up to one spacing. Example with seven slots and spacing
            // 250: offset 10.4 puts sequence[10] in slot 3 at x = -100 and sequence[11] in slot 4
            // at x = 150.
            int center = slots.Length / 2;
            int baseIdx = Mathf.FloorToInt(offset);
            float frac = offset - baseIdx;

            for (int s = 0; s < slots.Length; s++)
            {
                if (slots[s] == null)
                {
                    continue;
                }
                // At the start of the spin (offset 0), slot 0 would need index -3. The clamp turns
                // that into 0, so the left slots repeat the first entry.
                int seqIdx = Mathf.Clamp(baseIdx + s - center, 0, sequence.Count - 1);
                // Слот убегает справа налево; frac сдвигает всё на пиксели
                float x = (s - center - frac) * spacing;
                slots[s].anchoredPosition = new Vector2(x, 0f);

                // dist is measured in slot widths. Scale goes from 1.12 at center down to 0.8 at
                // one slot away and stays 0.8 beyond that.
                float dist = Mathf.Abs(x) / spacing;
                slots[s].localScale = Vector3.one * Mathf.Lerp(1.12f, 0.8f, Mathf.Clamp01(dist));

                var (data, rarity) = sequence[seqIdx];
                Color rc = UpgradeData.RarityColor(rarity);
                if (slotNames[s] != null)
                {
                    slotNames[s].text = data != null ? data.LocalizedName : "?";
                }
                if (slotRarity[s] != null)
                {
                    slotRarity[s].text = UpgradeData.RarityName(rarity);
                    slotRarity[s].color = rc;
                }
                if (slotFrames[s] != null)
                {
                    // Frame alpha falls from 1 at center to 0.25 at three slots away.
                    float bright = Mathf.Lerp(1f, 0.25f, Mathf.Clamp01(dist / 3f));
                    slotFrames[s].color = new Color(rc.r, rc.g, rc.b, bright);
                }
                // Слоты на краях плавно растворяются — без резкого обрыва списка
                var cg = slots[s].GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    // The slot stays fully opaque within half a slot of center and fades to 0.15
                    // at three slots (0.5 + 2.5).
                    cg.alpha = Mathf.Lerp(1f, 0.15f, Mathf.Clamp01((dist - 0.5f) / 2.5f));
                }
            }
        }

        private void Take()
        {
            // Ignores clicks outside the result wait, so the prize is granted at most once per
            // spin.
            if (!waitingTake)
            {
                return;
            }
            waitingTake = false;
            // Приз уже выбран весами — здесь только применение эффекта, без Pick()
            upgrades.Grant(prize);
            root.SetActive(false);
            GameManager gm = GameManager.Instance;
            // Only switches back from LevelUp; any other state set in the meantime is left as it
            // is.
            if (gm != null && gm.CurrentState == GameState.LevelUp)
            {
                gm.SetState(GameState.Playing);
            }
        }
    }
}
