/*
 * Listens for level-ups from the experience system, rolls a weighted set of upgrade offers from
 * the pool, and applies the chosen one to stats or abilities. A level-up runs HandleLevelUpChoice,
 * which calls Roll and then raises OnOffersReady. The panel then calls Choose, which applies the
 * upgrade, counts the pick and finishes the level-up. Chests use RollChestPrize followed by Grant,
 * which does not touch the level-up. The available list is scratch space shared by Roll and
 * RollChestPrize, and picks caps each upgrade at its maxPicks for the run.
 */
using System;
using System.Collections.Generic;
using Firewall.Player;
using UnityEngine;

namespace Firewall.RPG
{
    /// <summary>
    /// Выдаёт карточки апгрейдов при повышении уровня и применяет выбранный апгрейд.
    /// </summary>
    public class UpgradeManager : MonoBehaviour
    {
        [SerializeField] private ExperienceSystem experience;
        [SerializeField] private EmberStats stats;
        [SerializeField] private EmberAbilities abilities;
        [SerializeField] private EmberLight emberLight;

        /// <summary>Пул апгрейдов.</summary>
        [SerializeField] private List<UpgradeData> pool = new List<UpgradeData>();
        /// <summary>
        /// This is an upper bound. Each drawn upgrade is removed from the candidates, so fewer
        /// upgrades are offered when fewer are available.
        /// </summary>
        [SerializeField, Min(1)] private int cardsPerLevel = 4;

        /// <summary>
        /// Relative weights indexed 0 to 3 as common, rare, epic and legendary. RollRarity reads
        /// all four indices, so the array needs at least four entries.
        /// </summary>
        [Header("Редкости: Обычная, Редкая, Эпическая, Легендарная")]
        [SerializeField] private float[] rarityWeights = { 60, 27, 10, 3 };
        [Tooltip("Каждые 5 уровней: + к эпическим и легендарным (за счёт обычных)")]
        [SerializeField] private float epicPer5Levels = 1f;
        [SerializeField] private float legendaryPer5Levels = 0.5f;

        /// <summary>
        /// Only Grant and Choose increment these counts, and IsAvailable compares them against
        /// maxPicks.
        /// </summary>
        private readonly Dictionary<UpgradeData, int> picks = new();       // выборы за забег
        private readonly List<UpgradeData> available = new();
        /// <summary>
        /// This same list instance is passed to OnOffersReady, so subscribers see its contents
        /// replaced by the next Roll.
        /// </summary>
        private readonly List<Offer> offers = new(4);

        public event Action<int, IReadOnlyList<Offer>> OnOffersReady;      // level up → показать панель
        public event Action<Offer> OnUpgradeApplied;
        public IReadOnlyDictionary<UpgradeData, int> Picks => picks;

        public struct Offer
        {
            public UpgradeData data;
            public Rarity rarity;
            /// <summary>
            /// A snapshot of the pick count at roll time, taken before the upgrade is applied.
            /// </summary>
            public int picksBefore;
        }

        /// <summary>
        /// The subscription is paired with the removal in OnDisable, so a disabled manager receives
        /// no level-ups.
        /// </summary>
        private void OnEnable()
        {
            if (experience != null) experience.OnLevelUpChoice += HandleLevelUpChoice;
        }

        private void OnDisable()
        {
            if (experience != null) experience.OnLevelUpChoice -= HandleLevelUpChoice;
        }

        private void HandleLevelUpChoice(int level)
        {
            Roll(level);
            // With nothing offerable, the level-up completes at once so progression does not wait
            // for a choice. For example, Max 100 restores 30 light.
            if (offers.Count == 0)                          // всё качнули до конца — бонус: немного света
            {
                if (emberLight != null) emberLight.Restore(emberLight.Max * 0.3f, true);
                experience.CompleteLevelUp();
                return;
            }
            OnOffersReady?.Invoke(level, offers);
        }

        public int PicksOf(UpgradeData d) => picks.TryGetValue(d, out int n) ? n : 0;

        private bool IsAvailable(UpgradeData u)
        {
            // Null entries, maxed upgrades, TwinSpark at the projectile cap and ability-gated
            // upgrades without the ability are all excluded.
            if (u == null || PicksOf(u) >= u.maxPicks) return false;
            if (u.id == UpgradeId.TwinSpark && stats.ProjectileCount >= stats.MaxProjectiles) return false;
            if (u.requiresAbility && (abilities == null || !abilities.Has(u.ability))) return false;
            return true;
        }

        private void Roll(int level)
        {
            offers.Clear();
            available.Clear();
            foreach (UpgradeData u in pool)
                if (IsAvailable(u)) available.Add(u);

            // The loop stops early when candidates run out.
            for (int i = 0; i < cardsPerLevel && available.Count > 0; i++)
            {
                float sum = 0f;
                foreach (UpgradeData u in available) sum += u.weight;
                // A roulette pick. With weights 2, 3 and 5 (sum 10) and a roll of 6.5, the roll
                // becomes 4.5 and then 1.5. The loop ends at index 2 because the last index is
                // never tested, so it absorbs any float remainder.
                float roll = UnityEngine.Random.value * sum;
                int pick = 0;
                for (; pick < available.Count - 1; pick++)
                {
                    roll -= available[pick].weight;
                    if (roll <= 0f) break;
                }
                UpgradeData choice = available[pick];
                // Removing the drawn upgrade prevents duplicate cards within one roll.
                available.RemoveAt(pick);
                // Rarity is rolled independently for each card.
                offers.Add(new Offer { data = choice, rarity = RollRarity(level), picksBefore = PicksOf(choice) });
            }
        }

        /// <summary>
        /// Крутит редкость: бонус к более ценной редкости каждые 5 уровней забирается из обычных,
        /// вес обычной не падает ниже 5.
        /// </summary>
        private Rarity RollRarity(int level)
        {
            // Integer division makes the bonus step every 5 levels. Level 14 gives k = 2.
            float k = level / 5;
            float epic = rarityWeights[2] + epicPer5Levels * k;
            float legendary = rarityWeights[3] + legendaryPer5Levels * k;
            float rare = rarityWeights[1];
            // At level 10, epic is 12, legendary is 4, rare is 27 and common is 60 - 2 - 1 = 57,
            // for a total of 100. Once the bonuses exceed 55, common stays at 5 and the total
            // grows.
            float common = Mathf.Max(5f, rarityWeights[0] - (epic - rarityWeights[2]) - (legendary - rarityWeights[3]));
            float roll = UnityEngine.Random.value * (common + rare + epic + legendary);
            // Legendary is tested first against the lowest slice of the roll. Each check uses a
            // strict < 0.
            if ((roll -= legendary) < 0f) return Rarity.Legendary;
            if ((roll -= epic) < 0f) return Rarity.Epic;
            if ((roll -= rare) < 0f) return Rarity.Rare;
            return Rarity.Common;
        }

        /// <summary>Сундук: бесплатный приз из доступного пула, редкость не ниже заданной.</summary>
        public bool RollChestPrize(Rarity minRarity, out Offer prize)
        {
            prize = default;
            available.Clear();
            foreach (UpgradeData u in pool)
                if (IsAvailable(u)) available.Add(u);
            // On failure, prize stays at its default value.
            if (available.Count == 0) return false;

            float sum = 0f;
            foreach (UpgradeData u in available) sum += u.weight;
            float roll = UnityEngine.Random.value * sum;
            int pick = 0;
            // This is the same roulette pick, but the choice is neither removed nor counted here.
            // Counting happens only in Grant or Choose.
            for (; pick < available.Count - 1; pick++)
            {
                roll -= available[pick].weight;
                if (roll <= 0f) break;
            }
            UpgradeData choice = available[pick];
            int level = experience != null ? experience.Level : 1;
            // Without an experience system, level 1 is used, so the roll uses level 11.
            Rarity rarity = RollRarity(level + 10);                       // сундук крутит как на 10 уровней выше
            // The comparison uses the enum's underlying values to raise the rarity to the minimum.
            if (rarity < minRarity) rarity = minRarity;
            prize = new Offer { data = choice, rarity = rarity, picksBefore = PicksOf(choice) };
            return true;
        }

        /// <summary>Случайный апгрейд из пула — для панелей интерфейса.</summary>
        public UpgradeData RandomForDisplay()
        {
            // This makes up to 20 random tries, skipping null and ability-locked entries. It
            // ignores maxPicks, and the pool[0] fallback is returned unchecked.
            for (int i = 0; i < 20 && pool.Count > 0; i++)
            {
                UpgradeData u = pool[UnityEngine.Random.Range(0, pool.Count)];
                if (u == null) continue;
                if (!u.requiresAbility || (abilities != null && abilities.Has(u.ability))) return u;
            }
            return pool.Count > 0 ? pool[0] : null;
        }

        /// <summary>
        /// Same as Choose, but it does not complete a level-up, so it suits prizes given outside
        /// the level-up flow.
        /// </summary>
        public void Grant(Offer offer)
        {
            Apply(offer.data, offer.rarity);
            picks[offer.data] = PicksOf(offer.data) + 1;
            OnUpgradeApplied?.Invoke(offer);
        }

        public void Choose(Offer offer)
        {
            Apply(offer.data, offer.rarity);
            picks[offer.data] = PicksOf(offer.data) + 1;
            OnUpgradeApplied?.Invoke(offer);
            // Completing the level-up comes last, after the upgrade is applied and
            // OnUpgradeApplied has run.
            experience.CompleteLevelUp();
        }

        /// <summary>
        /// Primary and Secondary give the values for the rarity. Percent-style values are divided
        /// by 100, so a primary of 15 becomes AddPercent 0.15. Cost and damage-taken multipliers
        /// receive the negated fraction.
        /// </summary>
        public void Apply(UpgradeData u, Rarity r)
        {
            float prim = u.Primary(r);
            float sec = u.Secondary(r);
            switch (u.id)
            {
                case UpgradeId.HotCore: stats.AddPercent(StatType.FireBoltDamage, prim / 100f); break;
                case UpgradeId.RapidFlame: stats.AddPercent(StatType.AttackSpeed, prim / 100f); break;
                case UpgradeId.TwinSpark:
                    stats.AddFlat(StatType.ProjectileCount, prim);
                    if (sec > 0f) stats.AddPercent(StatType.FireBoltDamage, sec / 100f);
                    break;
                case UpgradeId.PiercingFlame:
                    stats.AddFlat(StatType.Pierce, prim);
                    if (sec > 0f) stats.AddPercent(StatType.FireBoltDamage, sec / 100f);
                    break;
                case UpgradeId.BurningImpact: stats.AddFlat(StatType.FlatHitDamage, prim); break;
                case UpgradeId.EfficientFire: stats.AddPercent(StatType.LightCostMultiplier, -prim / 100f); break;
                case UpgradeId.InnerFlame: stats.AddFlat(StatType.LightRegenPerSecond, prim); break;
                case UpgradeId.LightAbsorption: stats.AddFlat(StatType.LightPerKill, prim); break;
                case UpgradeId.SolarHeart: stats.AddFlat(StatType.MaxLuminance, prim); break;
                case UpgradeId.GoldenSpark: stats.AddPercent(StatType.SparkRestoreMultiplier, prim / 100f); break;
                case UpgradeId.FireArmor: stats.AddPercent(StatType.DamageTakenMultiplier, -prim / 100f); break;
                case UpgradeId.QuickSteps: stats.AddPercent(StatType.MoveSpeed, prim / 100f); break;

                // The second value is rounded and kept at least 1, so 0.4 rounds to 0 and becomes
                // 1.
                case UpgradeId.SparkShield: abilities.UpgradeShield(prim, Mathf.Max(1, Mathf.RoundToInt(sec))); break;
                case UpgradeId.FireNova: abilities.UpgradeNova(prim, sec, u.RepeatSecondary(r)); break;
                case UpgradeId.LastReserve: stats.AddFlat(StatType.LastReserveDamage, prim / 100f); break;
                case UpgradeId.SolarBurst: abilities.UpgradeBurst(prim / 100f, sec); break;
                case UpgradeId.BlazeDash: abilities.UpgradeDash(prim / 100f, sec / 100f); break;
                case UpgradeId.PiercingRay: abilities.AddPiercingRayChance(prim / 100f); break;
                case UpgradeId.TripleSpark: abilities.AddTripleSparkChance(prim / 100f); break;
                // An id not listed above changes nothing unless it requires an ability, in which
                // case that ability is empowered.
                default:
                    if (u.requiresAbility)
                        abilities.Empower(u.ability, prim, sec);
                    break;
            }
        }
    }
}
