/*
 * Tests static game rules right after booting into the menu: the shard balance and its
 * persistence, localisation lookups and fallbacks, upgrade description formatting per rarity, wave
 * multipliers over run time, and the enemy registry. Each Boot with a dictionary starts from a
 * fresh prefs file, so values begin known. A keepPrefs boot checks what was saved. UpgradeData,
 * WaveData and enemies are created in code, with only the fields each test reads.
 */
using System.Collections.Generic;
using Firewall.Core;
using Firewall.Enemies;
using Firewall.RPG;
using Firewall.Systems;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Firewall.Tests
{
    /// <summary>Rules of the game's code that need no scene beyond the menu the host boots into.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Seeds only the balance, on a fresh prefs file.
        /// </summary>
        private static void BootWithShards(int shards) =>
            Play.Boot(new Dictionary<string, object> { ["meta.shards"] = shards });

        [Fact]
        public void MetaProgressAddIgnoresZeroAndNegativeAmounts()
        {
            BootWithShards(50);
            var seen = new List<int>();
            // The handler records each balance it is passed. It must stay empty while the zero and
            // negative amounts go through.
            MetaProgress.OnCurrencyChanged += seen.Add;
            MetaProgress.Add(0);
            MetaProgress.Add(-5);
            Assert.Equal(50, MetaProgress.Currency);
            Assert.Empty(seen);

            MetaProgress.Add(25);
            // The event carries the new balance, 75, and not the amount added, 25.
            Assert.Equal(new[] { 75 }, seen);
            Play.Boot(keepPrefs: true);
            Assert.Equal(75, MetaProgress.Currency);
        }

        [Fact]
        public void MetaProgressTrySpendRefusesNegativeOrShortAmountsAndKeepsTheBalance()
        {
            BootWithShards(50);
            // A negative spend is refused, so it cannot add shards. 51 is one more than the
            // balance, while exactly 50 goes through and leaves 0.
            Assert.False(MetaProgress.TrySpend(-10));
            Assert.False(MetaProgress.TrySpend(51));
            Assert.Equal(50, MetaProgress.Currency);

            Assert.True(MetaProgress.TrySpend(50));
            Assert.Equal(0, MetaProgress.Currency);
        }

        [Fact]
        public void LocMissingKeyComesBackAsTheKeyAndEmptyKeyAsEmpty()
        {
            Play.Boot();
            Assert.Equal("no.such.key", Loc.T("no.such.key"));
            // A null key gives an empty string, not the text "null".
            Assert.Equal("", Loc.T(null));
        }

        [Fact]
        public void LocPickFallsBackToRussianWhenEnglishIsEmpty()
        {
            Play.Boot();
            Loc.Set(Language.English);
            // Pick takes the Russian text first and the English second. With English set, an empty
            // English text falls back to the Russian one.
            Assert.Equal("ру", Loc.Pick("ру", ""));
            Assert.Equal("en", Loc.Pick("ру", "en"));
        }

        [Fact]
        public void LocStoredLanguageOutOfRangeIsClamped()
        {
            // A stored index of 7 is clamped to the last language, English, and -3 is clamped to
            // the first, Russian.
            Play.Boot(new Dictionary<string, object> { ["settings.language"] = 7 });
            Assert.Equal(Language.English, Loc.Current);
            Play.Boot(new Dictionary<string, object> { ["settings.language"] = -3 });
            Assert.Equal(Language.Russian, Loc.Current);
        }

        [Fact]
        public void LocSetOfTheSameLanguageRaisesNothing()
        {
            Play.Boot();
            int changes = 0;
            Loc.OnChanged += () => changes++;
            // A fresh boot is already in Russian. Setting it again must neither raise OnChanged
            // nor write the settings.language key.
            Loc.Set(Language.Russian);
            Assert.Equal(0, changes);
            Assert.False(PlayerPrefs.HasKey("settings.language"));
        }

        /// <summary>
        /// Builds an upgrade whose formats put a primary value in {0} and a secondary value in {1}.
        /// </summary>
        private static UpgradeData Upgrade(float[] primary, float[] secondary)
        {
            var u = ScriptableObject.CreateInstance<UpgradeData>();
            u.descriptionFormat = "+{0}% урона, {1} с";
            u.descriptionFormatEn = "+{0}% damage, {1} s";
            u.primary = primary;
            u.secondary = secondary;
            return u;
        }

        [Fact]
        public void UpgradeDescribeFormatsTheRaritysValuesAndShortArraysGiveZero()
        {
            Play.Boot();
            UpgradeData u = Upgrade(new[] { 10f, 15f, 20.5f, 0.333f }, new[] { 1f, 2f });
            // The rarity selects the array index. Rare (1) gives 15 and 2. Epic (2) gives 20.5 and
            // 0, because secondary has only two entries.
            Assert.Equal("+15% урона, 2 с", u.Describe(Rarity.Rare));
            Assert.Equal("+20.5% урона, 0 с", u.Describe(Rarity.Epic));
            Loc.Set(Language.English);
            // Legendary (3) gives 0.333, printed as 0.33. After that a null primary gives 0, while
            // Common (0) still reads secondary[0] = 1.
            Assert.Equal("+0.33% damage, 0 s", u.Describe(Rarity.Legendary));
            u.primary = null;
            Assert.Equal("+0% damage, 1 s", u.Describe(Rarity.Common));
        }

        [Fact]
        public void UpgradeRepeatDescriptionUsesRepeatSecondaryElseSecondary()
        {
            Play.Boot();
            UpgradeData u = Upgrade(new[] { 1f, 2f, 3f, 4f }, new[] { 5f, 6f, 7f, 8f });
            u.repeatDescription = "ещё {0}, −{1} с";
            u.repeatSecondary = new[] { 0.5f };
            // Repeat count 0 uses the normal format. Later counts use repeatDescription, whose {1}
            // comes from repeatSecondary at the rarity index when present (Common gives 0.5), and
            // otherwise from secondary (Rare gives 6).
            Assert.Equal("+1% урона, 5 с", u.DescribeFor(Rarity.Common, 0));
            Assert.Equal("ещё 1, −0.5 с", u.DescribeFor(Rarity.Common, 1));
            Assert.Equal("ещё 2, −6 с", u.DescribeFor(Rarity.Rare, 2));
        }

        [Fact]
        public void WaveDataMultipliersGrowPerMinuteAndSpeedIsCapped()
        {
            Play.Boot();
            // A fresh WaveData uses its default rates. At 600 s, ten minutes, health is 1 + 10 ×
            // 0.12 = 2.2, damage 1 + 10 × 0.06 = 1.6, and speed 1 + 10 × 0.02 = 1.2. At 30 minutes
            // speed would reach 1.6 but is capped at 1.3.
            var w = ScriptableObject.CreateInstance<WaveData>();
            Assert.Equal(1f, w.HealthMultiplier(0f));
            Assert.Equal(2.2f, w.HealthMultiplier(600f), 4);
            Assert.Equal(1.6f, w.DamageMultiplier(600f), 4);
            Assert.Equal(1.2f, w.SpeedMultiplier(600f), 4);
            Assert.Equal(1.3f, w.SpeedMultiplier(1800f), 4);
        }

        private static EnemyController IdleEnemy()
        {
            // Inactive, so destroying it raises no OnDisable: only the scene unload can clear it.
            var go = new GameObject("enemy");
            go.SetActive(false);
            return go.AddComponent<EnemyController>();
        }

        [Fact]
        public void EnemyRegistryIgnoresNullAndDuplicatesAndUnregistersOnce()
        {
            Play.Boot();
            EnemyController a = IdleEnemy(), b = IdleEnemy();
            // Null and the second registration of a are ignored, giving 2. The second Unregister
            // of a changes nothing.
            EnemyRegistry.Register(null);
            EnemyRegistry.Register(a);
            EnemyRegistry.Register(a);
            EnemyRegistry.Register(b);
            Assert.Equal(2, EnemyRegistry.Count);
            EnemyRegistry.Unregister(a);
            EnemyRegistry.Unregister(a);
            Assert.Equal(new[] { b }, EnemyRegistry.ActiveEnemies);
        }

        [Fact]
        public void EnemyRegistryIsClearedWhenASceneUnloads()
        {
            Play.Boot();
            EnemyRegistry.Register(IdleEnemy());
            EnemyRegistry.Register(IdleEnemy());
            // Loading a scene unloads the current one. Step advances a frame so the unload runs
            // and the registry is emptied.
            SceneManager.LoadScene("MainMenu");
            Engine.Step();
            Assert.Equal(0, EnemyRegistry.Count);
        }
    }
}
