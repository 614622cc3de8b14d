using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Firewall.Core;
using Firewall.Player;

namespace Firewall.UI
{
    /// <summary>
    /// Всплывающее описание способности.
    /// Показывает то, по чему игрок выбирает: что делает способность, с какими
    /// характеристиками и что сейчас с ней. Один экземпляр на весь холст — вкладки
    /// слотов передают ему свой индекс.
    ///
    /// Числа берутся у <see cref="EmberAbilities"/>, поэтому окошко не может соврать
    /// "урон 45" рядом с реальными 22: прибавки учитываются там же, где и в бою.
    /// </summary>
    public class AbilityTooltip : MonoBehaviour
    {
        [SerializeField] private EmberAbilities abilities;
        [SerializeField] private RectTransform panel;
        [SerializeField] private CanvasGroup group;
        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text title;
        [SerializeField] private TMP_Text tagText;
        [SerializeField] private TMP_Text body;
        [SerializeField] private TMP_Text status;
        [SerializeField] private Sprite[] icons = new Sprite[6];
        [SerializeField] private Color[] accents = new Color[6];
        [Tooltip("Иконки и акценты слотов 1–4 — по снаряжённым способностям")]
        [SerializeField] private AbilityCatalog catalog;
        [SerializeField, Min(0.01f)] private float fadeSpeed = 10f;
        [SerializeField] private float gap = 18f;

        /// <summary>
        /// Index of the slot being shown; -1 means the tooltip is fading out or hidden.
        /// </summary>
        private int shown = -1;
        private float alpha;
        private float refreshTimer;

        private RectTransform anchor;   // слот, под которым стоит указатель
        private float minHeight;        // высота панели из вёрстки — меньше её не делаем
        private float chromeHeight = -1f; // высота панели без блока описания

        private void Awake()
        {
            if (panel != null && body != null)
            {
                // Read in Awake, before any text has grown the panel, so this is the layout
                // height.
                minHeight = panel.rect.height;

                // Всё, что в панели кроме описания: заголовок, иконка, строка состояния
                // и отступы. Считается раз — потом растёт только текст.
                chromeHeight = minHeight - body.rectTransform.rect.height;
            }

            if (group != null) group.alpha = 0f;
            // Starts inactive; Show activates it and Update deactivates it only after the fade-out
            // ends.
            if (panel != null) panel.gameObject.SetActive(false);
        }

        public void Show(int index, RectTransform slot)
        {
            shown = index;
            anchor = slot;
            // Zero forces a refill on the next Update as well as the immediate Fill below.
            refreshTimer = 0f;
            if (panel != null) panel.gameObject.SetActive(true);
            Fill();
            Place();
        }

        /// <summary>Скрывает окошко, только если слот, просивший его, — всё ещё тот, что виден.</summary>
        public void Hide(int index)
        {
            // A late exit from a previous slot must not close the tooltip another slot just
            // opened.
            if (shown == index) shown = -1;
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            float target = shown >= 0 ? 1f : 0f;
            // With the default fadeSpeed of 10 the fade takes 0.1 s; Min(0.01) keeps it from
            // stalling at zero.
            alpha = Mathf.MoveTowards(alpha, target, dt * fadeSpeed);
            if (group != null) group.alpha = alpha * alpha * (3f - 2f * alpha);
            if (panel != null)
            {
                panel.localScale = Vector3.one * Mathf.Lerp(0.94f, 1f, alpha);
                // Deactivated only once fully transparent and still unrequested, so a new Show
                // during fade-out keeps it visible.
                if (alpha <= 0f && shown < 0 && panel.gameObject.activeSelf) panel.gameObject.SetActive(false);
            }

            if (shown < 0) return;

            refreshTimer -= dt;
            // Refilled every 0.2 s so cooldowns and charges stay current without rebuilding text
            // each frame.
            if (refreshTimer <= 0f) { refreshTimer = 0.2f; Fill(); }
            // Placed every frame because the anchor slot itself scales on hover.
            Place();
        }

        /// <summary>
        /// Ставит панель над слотом. Ширину менять нельзя — текст раскладывается по ширине, —
        /// поэтому у краёв экрана панель только сдвигается по горизонтали.
        /// </summary>
        private void Place()
        {
            if (panel == null || anchor == null) return;
            // Positions are computed in the parent's local space, so a non-RectTransform parent
            // gives nothing to place against.
            if (!(panel.parent is RectTransform parent)) return;

            // Базовая точка — середина верхней кромки слота.
            Vector3 world = anchor.TransformPoint(new Vector3(anchor.rect.center.x, anchor.rect.yMax, 0f));
            Vector2 local = parent.InverseTransformPoint(world);
            local.y += gap;

            // Горизонталь зажимается отдельно и держит отступ от обоих краёв: иначе окошко
            // доходило бы до самого угла, которого уже не видно.
            float half = panel.rect.width * 0.5f;
            Rect bounds = parent.rect;
            // With a 400-wide panel the centre stays at least 212 units from each parent edge; a
            // parent narrower than the panel plus 24 makes the bounds cross.
            local.x = Mathf.Clamp(local.x, bounds.xMin + half + 12f, bounds.xMax - half - 12f);

            panel.localPosition = new Vector3(local.x, local.y, 0f);
        }

        // Способности, у которых есть свои тексты описания; остальные берутся из каталога.
        private static int LegacyIndex(AbilityId id) => id switch
        {
            AbilityId.SolarBurst => 0, AbilityId.BlazeDash => 1, AbilityId.PiercingRay => 2,
            AbilityId.TripleSpark => 3,
            _ => -1,
        };

        private void Fill()
        {
            // Copied once so every part of one fill describes the same slot.
            int s = shown;
            if (s < 0 || abilities == null) return;

            // ---- что выводится ---------------------------------------------
            // Вкладки 1–4 показывают способность, снаряжённую в слот, а не постоянную.
            int legacy = s; // индекс своих текстов, или -1, если текст берётся из каталога
            // Placeholder only; for tabs 5 and up legacy stays at the tab index, so the id is
            // never read.
            AbilityId id = AbilityId.SolarBurst;
            Color color = s < accents.Length ? accents[s] : Color.white;
            Sprite sprite = s < icons.Length ? icons[s] : null;

            // Tabs 1–4 map to equipment slots 0–3; higher tabs keep their own texts, icons and
            // accents.
            if (s < 4)
            {
                id = abilities.Slot(s);
                // A catalog-only ability gets -1 and is described from the catalog with live
                // stats.
                legacy = LegacyIndex(id);

                // Catalog accent and icon override the per-tab defaults; a missing catalog icon
                // keeps the tab icon.
                if (catalog != null && catalog.Get(id) is { } entry)
                {
                    color = entry.accent;
                    if (entry.icon != null) sprite = entry.icon;
                }
            }

            // ---- текст ------------------------------------------------------
            if (icon != null && sprite != null) icon.sprite = sprite;

            if (title != null)
            {
                title.text = legacy >= 0 ? Loc.T($"ability.title.{legacy}") : AbilityCatalog.Name(id);
                // Title tinted 35% toward white so it stays readable on dark backgrounds.
                title.color = Color.Lerp(color, Color.white, 0.35f);
            }

            if (tagText != null)
            {
                // Tabs 1–2 are numbered as active slots 1 and 2; tabs 3–4 share one tag.
                if (s < 2) tagText.text = Loc.F("ability.tag.active", s + 1);       // «активная 1/2»
                else if (s < 4) tagText.text = Loc.T("ability.tag.2");               // общий заголовок для слотов 3–4
                else tagText.text = Loc.T($"ability.tag.{s}");
            }

            if (body != null)
            {
                body.text = legacy >= 0 ? Describe(legacy) : DescribeExtra(id);
                // Height is refitted after every text change, since the new description can be
                // longer or shorter.
                FitHeight();
            }

            if (status != null) status.text = legacy >= 0 ? Status(legacy) : StatusExtra(id);
        }

        private string DescribeExtra(AbilityId id)
        {
            EmberAbilities a = abilities;
            string description = AbilityCatalog.Description(id);

            if (Abilities.IsActive(id))
            {
                a.ActiveInfo(id, out _, out float cd, out float cost);
                EmberAbilities.ActiveDetails det = a.Details(id);
                string stats = ActiveDetailsText(id, det);
                if (!string.IsNullOrEmpty(stats)) description += "\n\n" + stats;
                // Cooldown and cost are appended after the per-ability stats for every active
                // ability.
                description += "\n\n" + Loc.F("ability.cdCost", S(cd), Hl(C(cost)));
                return description;
            }

            switch (id)
            {
                // У каждой пассивки своё число, поэтому каждая называет своё.
                case AbilityId.Ignite:
                    description += "\n\n" + Loc.F("ability.passiveStats", P(a.IgniteChance), Hl(N(a.PassiveValue(id))));
                    break;
                case AbilityId.ShadowBurst:
                    description += "\n\n" + Loc.F("ability.passiveStats", P(a.ShadowBurstChance), Hl(N(a.PassiveValue(id))));
                    break;
                case AbilityId.CriticalFire:
                    description += "\n\n" + Loc.F("ability.critStats", P(a.CritChance), Hl("×" + a.CritMultiplier.ToString("0.##")));
                    break;
                case AbilityId.LightLeech:
                    description += "\n\n" + Loc.F("ability.leechStats", P(a.LeechPercent));
                    break;
                case AbilityId.SecondWind:
                    description += "\n\n" + Loc.F("ability.windStats", Hl(N(a.PassiveValue(id)) + "%"));
                    break;
                case AbilityId.Magnet:
                    description += "\n\n" + Loc.F("ability.magnetStats", M(a.PassiveValue(id)));
                    break;
                case AbilityId.Reflection:
                case AbilityId.FireStep:
                    description += "\n\n" + Loc.F("ability.damageStats", Hl(N(a.PassiveValue(id))));
                    break;
                default:
                    break;
            }
            return description;
        }

        /// <summary>
        /// Растягивает панель по высоте под текст, чтобы длинные описания не обрезались снизу.
        /// Меняется только высота: ширина нужна тексту для раскладки строк.
        /// </summary>
        private void FitHeight()
        {
            // A negative chromeHeight means Awake lacked the panel or body, so there is no
            // baseline to grow from.
            if (panel == null || chromeHeight < 0f) return;

            // Ширина берётся вживую, а не константой: панель может стоять в холсте,
            // который ещё не дошёл до вёрстки.
            float width = body.rectTransform.rect.width;
            // A width of 1 or less means layout has not run yet; measuring then would give a huge
            // height.
            if (width <= 1f) return;

            // 8 units of slack keep the last line from touching the panel's bottom edge.
            float wanted = body.GetPreferredValues(body.text, width, 0).y + 8f;
            // Never shrinks below the laid-out height, so short texts keep the designed size.
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(minHeight, chromeHeight + wanted));
        }

        /// <summary>
        /// Характеристики активной способности из <see cref="EmberAbilities.ActiveDetails"/>;
        /// для способностей без своей строки — null.
        /// </summary>
        private static string ActiveDetailsText(AbilityId id, EmberAbilities.ActiveDetails d) => id switch
        {
            AbilityId.OrbitingFlames => Loc.F("ab.OrbitingFlames.stats", Hl(N(d.count)), S(d.duration), Hl(N(d.damage)), S(d.rate)),
            AbilityId.Meteor => Loc.F("ab.Meteor.stats", S(d.extra), R(new Vector2(d.damage, d.damageMax)), M(d.radius), Hl(N(d.rate)), S(d.duration)),
            AbilityId.FlameTrail => Loc.F("ab.FlameTrail.stats", S(d.duration), P(d.extra), Hl(N(d.rate)), S(d.count)),
            AbilityId.Phoenix => Loc.F("ab.Phoenix.stats", Hl(N(d.rate)), P(d.extra), S(d.duration), Hl(N(d.damage)), M(d.radius)),
            AbilityId.ChainSpark => Loc.F("ab.ChainSpark.stats", Hl(N(d.damage)), M(d.radius), Hl(N(d.count)), P(d.extra)),
            AbilityId.Beacon => Loc.F("ab.Beacon.stats", S(d.duration), M(d.radius), Hl(N(d.rate)), Hl(N(d.damage))),
            AbilityId.SolarLance => Loc.F("ab.SolarLance.stats", S(d.duration), M(d.radius), Hl(N(d.count)), Hl(N(d.damage))),
            _ => null,
        };

        private string StatusExtra(AbilityId id)
        {
            EmberAbilities a = abilities;
            string ready = "<color=#9CFF8A>" + Loc.T("ability.ready") + "</color>";
            if (id == AbilityId.SecondWind)
                return a.SecondWindReady ? ready : "<color=#FF9A8A>" + Loc.T("ability.used") + "</color>";

            // Fraction of the cooldown still left, 0 when ready.
            float cd = a.Cooldown01(id);
            // A passive with nothing pending is shown as always on rather than ready.
            if (!Abilities.IsActive(id) && cd <= 0f)
                return "<color=#C9B8FF>" + Loc.T("ability.always") + "</color>";   // пассивная
            if (cd <= 0f) return ready;
            a.ActiveInfo(id, out _, out float cooldown, out _);
            // Reflection's fraction is converted with a period of 1 s instead of ActiveInfo's
            // cooldown.
            if (id == AbilityId.Reflection) cooldown = 1f;
            // Seconds left = fraction × period: 0.25 of an 8 s cooldown shows 2.
            return Loc.F("ability.cooldown", N(cd * cooldown));                  // перезарядка, секунд осталось
        }

        // ---- формат числа ---------------------------------------------------

        // Целые — без дробной части; дробные до 10 показывают один знак после запятой.
        private static string N(float v) => v.ToString(v >= 10f || Mathf.Abs(v - Mathf.Round(v)) <= 0.05f ? "0" : "0.#");

        // Стоимость — до двух знаков после запятой.
        private static string C(float v) => v.ToString("0.##");

        // Выделение числа цветом.
        private static string Hl(string s) => "<color=#FFD98A>" + s + "</color>";

        // Диапазон «от–до».
        private static string R(Vector2 r) => Hl(N(r.x) + "–" + N(r.y));

        private static string M(float v) => Hl(N(v) + " " + Loc.T("unit.m"));

        private static string S(float v) => Hl(N(v) + " " + Loc.T("unit.s"));

        /// <summary>Шанс 0..1 в целых процентах.</summary>
        private static string P(float chance) => Hl(Mathf.RoundToInt(chance * 100f) + "%");

        // Тексты способностей со своими описаниями и постоянных вкладок 5–6.
        private string Describe(int i)
        {
            EmberAbilities a = abilities;
            switch (i)
            {
                case 0: return Loc.F("ability.desc.0", R(a.BurstDamage), M(a.BurstRadius), Hl(C(a.BurstCost)), S(a.BurstCooldown));
                case 1: return Loc.F("ability.desc.1", M(a.DashDistance), R(a.DashDamage), Hl(C(a.DashCost)), S(a.DashCooldown));
                case 2: return Loc.F("ability.desc.2", P(a.PiercingRayChance), Hl(N(a.PiercingRayDamageMultiplier)));
                case 3: return Loc.F("ability.desc.3", P(a.TripleSparkChance));
                case 4: return Loc.F("ability.desc.4", Hl(N(a.NovaDamage)), M(a.NovaRadius), Hl(C(a.NovaCost)), S(a.NovaCooldown));
                default: return Loc.F("ability.desc.5", Hl(a.ShieldMaxCharges.ToString()), S(a.ShieldCooldown));
            }
        }

        /// <summary>
        /// Строка состояния: «готово», «перезарядка N с» или заряды щита.
        /// </summary>
        private string Status(int i)
        {
            EmberAbilities a = abilities;
            string ready = "<color=#9CFF8A>" + Loc.T("ability.ready") + "</color>";
            switch (i)
            {
                // Remaining seconds come from fraction × full cooldown, as in StatusExtra.
                case 0: return a.BurstCooldown01 > 0f ? Loc.F("ability.cooldown", N(a.BurstCooldown01 * a.BurstCooldown)) : ready;
                case 1: return a.DashCooldown01 > 0f ? Loc.F("ability.cooldown", N(a.DashCooldown01 * a.DashCooldown)) : ready;
                case 4: return a.NovaCooldown01 > 0f ? Loc.F("ability.cooldown", N(a.NovaCooldown01 * a.NovaCooldown)) : ready;
                case 5:
                    // With charges left the count is shown; only at zero does the recharge time
                    // appear.
                    return a.ShieldCharges > 0
                        ? "<color=#9CFF8A>" + Loc.F("ability.charges", a.ShieldCharges) + "</color>"
                        : Loc.F("ability.cooldown", N(a.ShieldCooldown01 * a.ShieldCooldown));
                // Tabs 2 and 3 are passives and are always active.
                default: return "<color=#C9B8FF>" + Loc.T("ability.always") + "</color>";
            }
        }
    }
}
