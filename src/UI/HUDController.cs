/*
 * Drives the in-run HUD. Handlers for light, experience, wave, boss, damage and map events only
 * store target values or start warnings. Update then eases the displayed values toward those
 * targets every frame on unscaled time and writes fills, colors, text and animation. OnEnable and
 * OnDisable add and remove the same set of handlers. Start hides the boss bar and warnings and
 * seeds the bars from the sources' current values. The boss bar follows only the most recently
 * spawned boss, and all warnings share one text and one timer, so a new warning replaces the one
 * showing.
 */
using Firewall.Core;
using Firewall.Boss;
using Firewall.Systems;
using Firewall.Player;
using Firewall.RPG;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Firewall.UI
{
    public class HUDController : MonoBehaviour
    {
        [Header("Источники")]
        [SerializeField] private EmberLight emberLight;
        [SerializeField] private ExperienceSystem experience;
        [SerializeField] private EmberAbilities abilities;
        [SerializeField] private WaveManager waves;

        [Header("Свет")]
        [SerializeField] private Image lightFill;
        // Призрачный хвост: показывает, докуда стекал свет. Он догоняет с запаздыванием,
        // отражая только здоровье огонька.
        [SerializeField] private Image lightGhost;
        [SerializeField] private TMP_Text lightText;
        /// <summary>
        /// Evaluated at the shown light fraction from 0 to 1; when it is null the bar falls back to
        /// plain yellow.
        /// </summary>
        [SerializeField] private Gradient lightColor;

        [Header("Опыт")]
        [SerializeField] private Image xpFill;
        [SerializeField] private TMP_Text levelText;

        [Header("Стиль полос (анимация)")]
        [Tooltip("Блик, пробегающий по заполненной части полосы света")]
        [SerializeField] private RectTransform lightShine;
        [SerializeField] private RectTransform xpShine;
        /// <summary>
        /// Seconds per shine sweep; the minimum keeps the divisor in AnimateBars above zero.
        /// </summary>
        [SerializeField, Min(0.5f)] private float shinePeriod = 2.8f;
        [Tooltip("Светящийся «кончик» на краю заполнения")]
        [SerializeField] private RectTransform lightTip;
        [SerializeField] private RectTransform xpTip;
        [Tooltip("Эмблема-огонёк у полосы света: дышит, дрожит на последнем свете")]
        [SerializeField] private RectTransform flameEmblem;
        [SerializeField] private Image flameEmblemImage;
        [Tooltip("Значок уровня: «прыгает» при повышении")]
        [SerializeField] private RectTransform levelBadge;

        [Header("Урон по Ember: виньетка по краям экрана")]
        [SerializeField] private EmberHealth emberHealth;
        [SerializeField] private Image hurtFlash;
        /// <summary>
        /// Linear alpha lost per second, so at 2.2 a full flash of 1 fades out in about 0.45 s.
        /// </summary>
        [SerializeField, Min(0.1f)] private float hurtFade = 2.2f;
        /// <summary>
        /// Linear flash strength from 0 to 1; the image alpha is its square.
        /// </summary>
        private float hurtAlpha;

        [Header("Инфо")]
        [SerializeField] private TMP_Text timerText;
        [SerializeField] private TMP_Text killsText;
        [SerializeField] private TMP_Text warningText;

        [Header("События карты: сундуки, волна тьмы")]
        [SerializeField] private MapEvents mapEvents;
        [Tooltip("Строка под таймером: «Волна тьмы 42 с»")]
        [SerializeField] private TMP_Text darknessText;
        [SerializeField] private Color chestWarningColor = new(1f, 0.82f, 0.3f);
        [SerializeField] private Color darknessWarningColor = new(0.65f, 0.45f, 1f);
        /// <summary>
        /// Captured from the text's authored color in Start and used for warnings that pass no
        /// color.
        /// </summary>
        private Color warningBaseColor = Color.white;
        /// <summary>
        /// Last whole second written to the darkness line, so the text is reformatted only when it
        /// changes; -1 forces the first write.
        /// </summary>
        private int lastDarkSecond = -1;

        [Header("Способности: 1 Burst, 2 Dash, 3 Ray, 4 Triple, Nova, Shield")]
        [SerializeField] private Image[] abilityCooldown = new Image[6];
        [SerializeField] private TMP_Text[] abilityLabel = new TMP_Text[6];
        [SerializeField] private GameObject[] abilityRoot = new GameObject[6];
        [Tooltip("Слоты 1–4: иконка и короткое имя снаряжённой способности")]
        [SerializeField] private AbilityCatalog catalog;
        /// <summary>
        /// Icons and short names exist only for the four equipped slots.
        /// </summary>
        [SerializeField] private Image[] abilityIcon = new Image[4];
        [SerializeField] private TMP_Text[] abilityName = new TMP_Text[4];

        [Header("Босс")]
        [SerializeField] private GameObject bossRoot;
        [SerializeField] private Image bossFill;
        [SerializeField] private TMP_Text bossName;

        /// <summary>
        /// Fractions from 0 to 1; the targets are set by events and the shown values chase them in
        /// Update.
        /// </summary>
        private float xpShown, xpTarget;
        private float lightTarget = 1f, lightShown = 1f;
        private float ghostShown = 1;
        /// <summary>
        /// Set to 1 on level-up and decayed to 0 in AnimateBars to drive the badge bounce.
        /// </summary>
        private float levelPop;
        /// <summary>
        /// Seconds left on the current warning; the last second is used as a fade-out.
        /// </summary>
        private float warningTimer;
        /// <summary>
        /// Cache of the last timer second and kill count so text is rebuilt only on change; -1
        /// forces the first write.
        /// </summary>
        private int lastSecond = -1;
        private int lastKills = -1;
        private LightState state;
        /// <summary>
        /// Boss whose health event is currently subscribed; replaced on each spawn.
        /// </summary>
        private BossController boss;

        private void OnEnable()
        {
            if (emberLight != null)
            {
                emberLight.OnLightChanged += OnLight;
                emberLight.OnStateChanged += OnLightState;
            }
            if (experience != null)
            {
                experience.OnXPChanged += OnXp;
                experience.OnLevelUp += OnLevel;
            }
            if (waves != null)
            {
                waves.OnBossWarning += OnBossWarning;
                waves.OnEnrage += OnEnrage;
            }
            // A static event, so it is subscribed even when no serialized source is assigned.
            BossController.OnBossSpawned += OnBossSpawned;
            if (emberHealth != null) emberHealth.OnDamaged += OnHurt;
            // A re-enable takes back the boss and language subscriptions that OnDisable removed.
            if (boss != null) boss.Health.OnHealthChanged += OnBossHealth;
            // Language changes re-run RefreshSlots so the short ability names are translated
            // again.
            Loc.OnChanged += RefreshSlots;
            if (mapEvents != null)
            {
                mapEvents.OnChestSpawned     += OnChestSpawned;
                mapEvents.OnDarknessStarted  += OnDarknessStarted;
                mapEvents.OnDarknessEnded    += OnDarknessEnded;
            }
        }

        private void OnChestSpawned(TreasureChest c)
        {
            ShowWarning(Loc.T("hud.chest"), 3.5f, chestWarningColor);
        }

        private void OnDarknessStarted()
        {
            ShowWarning(Loc.T("hud.darkness"), 4f, darknessWarningColor);
        }

        private void OnDarknessEnded()
        {
            ShowWarning(Loc.T("hud.darknessEnd"), 2.5f, chestWarningColor);
        }
        private void OnHurt(float amount)
        {
            // Example: a hit of 10 gives 0.45 + 0.25 = 0.7 (shown alpha 0.49); any hit of 22 or
            // more clamps to 1. Max keeps a stronger flash that is still fading from being
            // weakened by a smaller hit.
            hurtAlpha = Mathf.Clamp01(Mathf.Max(hurtAlpha, 0.45f + amount / 40f));
        }


        private void OnDisable()
        {
            if (emberLight != null)
            {
                emberLight.OnLightChanged -= OnLight;
                emberLight.OnStateChanged -= OnLightState;
            }
            if (experience != null)
            {
                experience.OnXPChanged -= OnXp;
                experience.OnLevelUp -= OnLevel;
            }
            if (waves != null)
            {
                waves.OnBossWarning -= OnBossWarning;
                waves.OnEnrage -= OnEnrage;
            }
            BossController.OnBossSpawned -= OnBossSpawned;
            if (emberHealth != null) emberHealth.OnDamaged -= OnHurt;
            // The boss subscription is taken in OnBossSpawned, so it is released here
            // separately, for the last boss seen.
            if (boss != null) boss.Health.OnHealthChanged -= OnBossHealth;
            Loc.OnChanged -= RefreshSlots;
            if (mapEvents != null)
            {
                mapEvents.OnChestSpawned     -= OnChestSpawned;
                mapEvents.OnDarknessStarted  -= OnDarknessStarted;
                mapEvents.OnDarknessEnded    -= OnDarknessEnded;
            }
        }

        private void Start()
        {
            // The boss bar and warning text stay hidden until their events arrive.
            if (bossRoot != null) bossRoot.SetActive(false);
            if (warningText != null)
            {
                // The color must be read before any ShowWarning call overwrites it.
                warningBaseColor = warningText.color;
                warningText.gameObject.SetActive(false);
            }
            if (darknessText != null) darknessText.gameObject.SetActive(false);
            RefreshSlots();

            // Seeds the bars with current values so they are correct before the first change
            // event.
            if (emberLight != null) OnLight(emberLight.Current, emberLight.Max);
            if (experience != null)
            {
                OnXp(experience.CurrentXP, experience.XPToNextLevel);
                OnLevel(experience.Level);
            }
        }

        private void OnLight(float current, float max)
        {
            // Example: 30 of 120 gives a target of 0.25; a max of 0 gives 0 instead of dividing by
            // zero.
            lightTarget = max > 0 ? current / max : 0f;
            if (lightText != null) lightText.SetText("{0:0} / {1:0}", current, max);
        }

        private void OnLightState(LightState o, LightState n) => state = n;

        private void OnXp(float cur, float req)
        {
            xpTarget = req > 0 ? cur / req : 0f;
            // A falling fraction means the XP was reset, so the shown bar snaps to 0 and refills
            // from the left instead of draining backward. Example: shown 0.9 and new target 0.1
            // set shown to 0, which then grows to 0.1.
            if (xpTarget < xpShown) xpShown = 0f;
        }

        private void OnLevel(int level)
        {
            if (levelText != null) levelText.SetText("{0}", level);
            // Level 1 never triggers the bounce, so seeding a fresh run from Start does not
            // animate the badge.
            if (level > 1) levelPop = 1f;
        }

        private void OnBossWarning() => ShowWarning(Loc.T("hud.bossWarning"), 4f);
        private void OnEnrage() => ShowWarning(Loc.T("hud.bossEnraged"), 3f);

        /// <summary>
        /// One shared text and timer: each call overwrites the text, color and remaining time of
        /// any warning still showing.
        /// </summary>
        private void ShowWarning(string text, float time, Color? color = null)
        {
            if (warningText == null) return;
            warningText.color = color ?? warningBaseColor;
            warningText.text = text;
            warningText.gameObject.SetActive(true);
            warningTimer = time;
        }

        private void OnBossSpawned(BossController b)
        {
            // Unsubscribing from the previous boss first keeps a stale boss from moving the bar.
            if (boss != null) boss.Health.OnHealthChanged -= OnBossHealth;
            boss = b;
            if (bossRoot != null) bossRoot.SetActive(true);
            if (bossName != null) bossName.text = b.DisplayName;
            b.Health.OnHealthChanged += OnBossHealth;
            // Immediate sync so the bar shows the new boss's health before its first change event.
            OnBossHealth(b.Health.CurrentHealth, b.Health.MaxHealth);
        }

        private void OnBossHealth(float cur, float max)
        {
            if (bossFill != null) bossFill.fillAmount = max > 0 ? cur / max : 0;
            // At zero health the bar hides, and it reappears only on the next spawn.
            if (cur <= 0 && bossRoot != null) bossRoot.SetActive(false);
        }

        private void Update()
        {
            float udt = Time.unscaledDeltaTime;
            // The fill moves 2.5 units per second, so a full-bar change takes 0.4 s. The ghost
            // trails at 0.6 per second: a drop from 1 to 0.5 is reached by the fill in 0.2 s but
            // by the ghost only after about 0.83 s. When the ghost is below the fill, it snaps up
            // to it.
            lightShown = Mathf.MoveTowards(lightShown, lightTarget, udt * 2.5f);
            // Призрак: догоняет медленно, только вниз — видна только потеря.
            ghostShown = ghostShown > lightShown
                ? Mathf.MoveTowards(ghostShown, lightShown, udt * 0.6f)
                : lightShown;
            if (lightFill != null)
            {
                lightFill.fillAmount = lightShown;
                Color c = lightColor != null ? lightColor.Evaluate(lightShown) : Color.yellow;
                // In the Critical and LastSpark states the color blends toward white by (sin + 1)
                // × 0.25, which ranges from 0 to 50%, pulsing about 1.6 times per second.
                if (state == LightState.Critical || state == LightState.LastSpark)
                    c = Color.Lerp(c, Color.white, (Mathf.Sin(Time.unscaledTime * 10f) + 1f) * 0.25f);
                lightFill.color = c;
            }
            if (lightGhost != null) lightGhost.fillAmount = ghostShown;

            // XP eases at 1.5 per second, so an empty-to-full fill takes about 0.67 s.
            xpShown = Mathf.MoveTowards(xpShown, xpTarget, udt * 1.5f);
            if (xpFill != null) xpFill.fillAmount = xpShown;

            AnimateBars(udt);

            if (hurtFlash != null)
            {
                hurtAlpha = Mathf.MoveTowards(hurtAlpha, 0f, udt * hurtFade);
                Color hc = hurtFlash.color;
                // В квадрате: основной удар (0.45) даёт ~заметную вспышку, малые — чуть видимы.
                hc.a = hurtAlpha * hurtAlpha;
                hurtFlash.color = hc;
                // The image is disabled below 0.001 so an invisible flash is not drawn, and the
                // property is written only when it changes.
                if (hurtFlash.enabled != hurtAlpha > 0.001f)
                    hurtFlash.enabled = hurtAlpha > 0.001f;
            }

            GameManager gm = GameManager.Instance;
            if (gm != null)
            {
                // Run time is truncated to whole seconds; for example 125.7 s becomes 125 and
                // shows "02:05".
                int sec = (int)gm.RunTime;
                if (sec != lastSecond && timerText != null)
                {
                    lastSecond = sec;
                    timerText.SetText("{0:00}:{1:00}", sec / 60, sec % 60);
                }
                // The kill text is rewritten only when the count changes.
                if (gm.Stats.Kills != lastKills && killsText != null)
                {
                    lastKills = gm.Stats.Kills;
                    killsText.SetText("{0}", lastKills);
                }
            }

            if (darknessText != null && mapEvents != null)
            {
                bool need = mapEvents.DarknessActive;
                if (darknessText.gameObject.activeSelf != need)
                    darknessText.gameObject.SetActive(need);
                // Rounding up keeps 0.3 s left showing as 1 rather than 0; -1 marks the inactive
                // state.
                int sec = need ? Mathf.CeilToInt(mapEvents.DarknessRemaining) : -1;
                if (need && sec != lastDarkSecond)
                {
                    lastDarkSecond = sec;
                    // The translated string is used as the SetText format, with the remaining
                    // seconds as its argument.
                    darknessText.SetText(Loc.T("hud.darknessTimer"), sec);
                }
            }
            if (warningTimer > 0)
            {
                warningTimer -= udt;
                if (warningText != null)
                {
                    // Clamp01 of the timer keeps full opacity until the last second, then fades
                    // linearly. The pulse factor swings between 0.4 and 1.0 at about one cycle per
                    // second.
                    warningText.alpha = Mathf.Clamp01(warningTimer) * (0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 6f));
                    // The warning hides once its time runs out.
                    if (warningTimer <= 0) warningText.gameObject.SetActive(false);
                }
            }

            UpdateAbilities();
        }

        // ===== полосы света и опыта: блик, кончик, живая эмблема =====

        private void AnimateBars(float udt)
        {
            float t = Time.unscaledTime;
            // Sweep phase from 0 to 1; for example with a period of 2.8 at t = 4.2 the phase is
            // 1.4 / 2.8 = 0.5.
            float sweep = (t % shinePeriod) / shinePeriod;
            // блик ходит только по заполненной части полосы: 0 — когда полоса пуста
            MoveShine(lightShine, lightShown, sweep);
            // The 0.45 offset keeps the XP shine from running in step with the light shine.
            MoveShine(xpShine, xpShown, (sweep + 0.45f) % 1f);
            // кончик заполнения — он же передний край света: тоже дышит
            float tipPulse = 1f + 0.12f * Mathf.Sin(t * 5f);
            PlaceTip(lightTip, lightShown, tipPulse);
            PlaceTip(xpTip, xpShown, 1f + 0.15f * Mathf.Sin(t * 6.3f + 1f));

            if (flameEmblem != null)
            {
                bool crisis = state == LightState.Critical || state == LightState.LastSpark;
                float pulse = 1f + 0.05f * Mathf.Sin(t * 2.4f) +
                              (crisis ? 0.08f * Mathf.Sin(t * 22f) : 0f);
                // The pulse scale is 1 ± 0.05, plus up to ± 0.08 in crisis. It is multiplied by
                // 0.8 to 1 according to the light, so an empty bar shrinks the emblem to 80%.
                flameEmblem.localScale = Vector3.one * pulse * Mathf.Lerp(0.8f, 1f, lightShown);
                flameEmblem.localRotation = Quaternion.Euler(0f, 0f,
                    crisis ? Mathf.Sin(t * 31f) * 6f : Mathf.Sin(t * 1.7f) * 2f);
                if (flameEmblemImage != null && lightFill != null)
                    flameEmblemImage.color = Color.Lerp(lightFill.color, Color.white, 0.25f);
            }
            if (levelBadge != null)
            {
                // levelPop falls from 1 to 0 in 0.625 s. The factor sin(pop × π) × pop is 0 at
                // both ends, so the badge grows and settles back. For example pop 0.5 gives 0.5
                // and a scale of 1.175.
                levelPop = Mathf.MoveTowards(levelPop, 0f, udt * 1.6f);
                float grow = Mathf.Sin(levelPop * Mathf.PI) * levelPop;
                levelBadge.localScale = Vector3.one * (1f + 0.35f * grow);
            }
        }

        private static void MoveShine(RectTransform shine, float fill, float phase)
        {
            if (shine == null) return;
            RectTransform parent = shine.parent as RectTransform;
            if (parent == null) return;
            float w = parent.rect.width;
            float sw = shine.rect.width;
            // проходит от левого края полосы до правого края её заполнения
            float x = Mathf.Lerp(-sw, fill * w + sw * 0.25f, phase);
            shine.anchoredPosition = new Vector2(x, 0f);
            if (shine.TryGetComponent(out CanvasGroup grp))
                grp.alpha = fill > 0.02f ? Mathf.Sin(phase * Mathf.PI) : 0f;
        }

        private static void PlaceTip(RectTransform tip, float fill, float scale)
        {
            if (tip == null) return;
            RectTransform parent = tip.parent as RectTransform;
            if (parent == null) return;
            // The tip sits at the fill edge and shows only strictly between 1% and 99.5%, so it
            // vanishes on empty and full bars.
            tip.anchoredPosition = new Vector2(fill * parent.rect.width, 0f);
            tip.localScale = Vector3.one * scale;
            if (tip.TryGetComponent(out CanvasGroup grp))
                grp.alpha = fill > 0.01f && fill < 0.995f ? 1f : 0f;
        }

        private void RefreshSlots()
        {
            if (abilities == null) return;
            // The sprite is replaced only when the catalog has an icon for the ability; otherwise
            // the previous sprite stays. The name key is built from the ability's text form.
            for (int i = 0; i < 4; i++)
            {
                AbilityId id = abilities.Slot(i);
                AbilityCatalog.Entry e = catalog != null ? catalog.Get(id) : null;
                if (i < abilityIcon.Length && abilityIcon[i] != null && e != null && e.icon != null)
                    abilityIcon[i].sprite = e.icon;
                if (i < abilityName.Length && abilityName[i] != null)
                    abilityName[i].text = Loc.T("ab." + id + ".short");
            }
        }

        private void UpdateAbilities()
        {
            if (abilities == null) return;
            // Slots 0 and 1 show only a cooldown, while slots 2 and 3 also get a passive
            // percentage label.
            SetCooldown(0, abilities.Cooldown01(abilities.Slot(0)));
            SetCooldown(1, abilities.Cooldown01(abilities.Slot(1)));
            for (int i = 2; i < 4; i++)
            {
                AbilityId id = abilities.Slot(i);
                SetLabel(i, abilities.PassiveLabel(id));
                SetCooldown(i, abilities.Cooldown01(id));
            }

            // Nova and Shield roots are shown only once unlocked, but their cooldown fills are
            // written either way.
            SetActive(4, abilities.NovaUnlocked);
            SetCooldown(4, abilities.NovaCooldown01);
            SetActive(5, abilities.ShieldUnlocked);
            // With a charge ready the overlay is empty. Otherwise it shows the recharge left, as
            // the other cooldowns do.
            SetCooldown(5, abilities.ShieldCharges > 0 ? 0f : abilities.ShieldCooldown01);
        }

        private void SetCooldown(int i, float v)
        {
            // The index checks tolerate arrays sized shorter than six in the inspector.
            if (i < abilityCooldown.Length && abilityCooldown[i] != null) abilityCooldown[i].fillAmount = v;
        }

        private void SetLabel(int i, int percent)
        {
            if (i >= abilityLabel.Length || abilityLabel[i] == null) return;
            // A negative percent clears the label.
            if (percent >= 0) abilityLabel[i].SetText("{0}%", percent);
            else abilityLabel[i].SetText("");
        }

        private void SetActive(int i, bool on)
        {
            // SetActive is called only when the state actually changes.
            if (i < abilityRoot.Length && abilityRoot[i] != null && abilityRoot[i].activeSelf != on)
                abilityRoot[i].SetActive(on);
        }
    }
}
