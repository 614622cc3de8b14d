/*
 * End-to-end tests of the game's map events, driven through the Play harness. Each test boots with
 * the language preference set and starts a run, then moves times in the scene's WaveData so that a
 * chest, a darkness wave or the boss comes due within a second or two of the current run time.
 * WalkTo and Until advance frames, by holding movement keys or waiting in short steps, and they
 * click card1 on each step so that an open level-up choice cannot hold up the run. Assertions read
 * the screen text dump and the state of game objects. The boss tests share CallBoss, which shields
 * Ember with GrantInvulnerability before calling the boss, and WinRun, which builds on it.
 */
using System.Collections.Generic;
using System.Linq;
using Firewall.Boss;
using Firewall.Core;
using Firewall.RPG;
using Firewall.Systems;
using UnityEngine;
using Xunit;

namespace Firewall.Tests
{
    public class EventTests
    {
        /// <summary>Boots in English and begins a run; returns the scene's wave data to shorten its schedule.</summary>
        private static WaveData Begin(Dictionary<string, object> prefs = null)
        {
            prefs ??= new Dictionary<string, object>();
            // The language entry is written even when the caller passes its own prefs, so the
            // English strings asserted by every test still match.
            prefs["settings.language"] = 1;
            Play.Boot(prefs);
            Play.Do("click startButton", "click startButton");
            // Tests edit the times on this returned object and then expect the running game to
            // follow them. Later edits therefore move the live schedule.
            return Play.Find<WaveManager>().Data;
        }

        /// <summary>
        /// Event times are set relative to this clock. For example, Now + 0.5 puts an event half a
        /// second into the future.
        /// </summary>
        private static float Now => GameManager.Instance.RunTime;

        /// <summary>Walks Ember with the keys until it stands within `reach` of the point, choosing level-up cards on the way.</summary>
        private static void WalkTo(Vector3 target, float reach)
        {
            Transform ember = GameManager.Instance.Player;
            // The loop runs at most 300 steps of about 0.05 s of held keys each. If the point is
            // never reached, it returns without failing, and the caller's next assertion reports
            // the miss.
            for (int i = 0; i < 300; i++)
            {
                Vector3 d = target - ember.position;
                // Height is dropped, so reach is measured on the ground plane only.
                d.y = 0f;
                if (d.magnitude <= reach) return;
                var keys = new List<string>();
                // A 0.3 dead zone per axis stops the walk from jittering. For d = (2, 0, 0.2),
                // only "d" is held, and the z error is left for reach to absorb.
                if (Mathf.Abs(d.x) > 0.3f) keys.Add(d.x > 0f ? "d" : "a");
                if (Mathf.Abs(d.z) > 0.3f) keys.Add(d.z > 0f ? "w" : "s");
                // One step holds every chosen key, waits 0.05 s, releases those keys, then clicks
                // card1 in case a level-up screen opened during the step.
                Play.Do(keys.Select(k => "hold " + k).Append("wait 0.05")
                    .Concat(keys.Select(k => "release " + k)).Append("click card1").ToArray());
            }
        }

        /// <summary>Runs frames (choosing level-up cards) until the condition holds or the seconds run out.</summary>
        private static bool Until(System.Func<bool> done, float seconds)
        {
            // The loop steps 0.25 s at a time, so 30 seconds allows up to 120 steps. done() is
            // asked once more after the loop, so the result reflects the final frame.
            for (float t = 0f; t < seconds && !done(); t += 0.25f) Play.Do("click card1", "wait 0.25");
            return done();
        }

        [Fact]
        public void ChestShowsWithArrowAndItsRouletteGrantsAnUpgradeOfItsRarity()
        {
            WaveData wave = Begin();
            // The first chest comes due half a second after the current run time.
            wave.chests[0].time = Now + 0.5f;
            wave.chestHealth = 30f;
            Assert.Contains("warningText: A CHEST APPEARED!", Play.Do("wait 1", "screen"));
            Vector3 chest = Play.Find<MapEvents>().ActiveChest.transform.position;
            // This target lies on the far side of the origin from the chest, at 0.8 of the chest's
            // distance. Ember therefore ends far enough away for the distance label to read 30 to
            // 49 m, which is what the pattern [34]\d accepts.
            WalkTo(chest * -0.8f, 1f);
            Assert.Matches(@"chestDistance: [34]\d m", Play.Screen());

            var offers = new List<UpgradeManager.Offer>();
            // Subscribing before the walk means upgrades chosen by the card1 clicks are also
            // recorded. That is why the list is cleared before the take click.
            Play.Find<UpgradeManager>().OnUpgradeApplied += offers.Add;
            WalkTo(chest, 2f);
            Assert.DoesNotContain("chestDistance", Play.Screen());
            Assert.True(Until(() => Play.Screen().Contains("takeButtonLabel: TAKE"), 30f));
            Assert.Contains("chestTitle: TREASURE CHEST", Play.Screen());
            Assert.Equal(GameState.LevelUp, GameManager.Instance.CurrentState);

            offers.Clear();
            Play.Do("click takeButton");
            // Assert.Single requires the take click to apply exactly one upgrade, and that upgrade
            // must be Rare or better.
            Assert.True(Assert.Single(offers).rarity >= Rarity.Rare);
            Assert.Equal(GameState.Playing, GameManager.Instance.CurrentState);
            Assert.DoesNotContain("chestTitle", Play.Screen());
        }

        [Fact]
        public void DarknessDrainsLightUntilEmberLightsABrazier()
        {
            WaveData wave = Begin();
            // With a drain of 6 per second, one second of darkness should cost about 6 light. The
            // check below asks for more than 3, which leaves margin for frame timing.
            wave.darknessWaves[0] = Now + 0.5f;
            wave.darknessDrainPerSecond = 6f;
            string s = Play.Do("wait 1", "screen");
            Assert.Contains("warningText: DARKNESS WAVE! Stay near the braziers", s);
            Assert.Contains("darknessText: DARKNESS  60 s", s);
            Assert.Matches(@"brazierDistance: \d+ m", s);
            Assert.True(MapEvents.IsDark);

            var light = GameManager.Instance.PlayerLight;
            float before = light.Current;
            Play.Do("wait 1");
            Assert.True(light.Current < before - 3f);

            Brazier brazier = Brazier.Nearest(GameManager.Instance.Player.position);
            WalkTo(brazier.transform.position, 1.5f);
            // Ember stops within 1.5 of the brazier, then gets up to 3 more seconds for it to
            // light.
            Assert.True(Until(() => brazier.IsLit, 3f));
            Assert.DoesNotContain("brazierDistance", Play.Screen());
            before = light.Current;
            Play.Do("wait 2");
            Assert.True(light.Current > before);
        }

        [Fact]
        public void BossWarnsAppearsWithItsBarGoesThroughThreePhasesAndEnrages()
        {
            WaveData wave = Begin();
            // All three boss times are offsets from one clock reading: warning at t + 0.5, spawn
            // at t + 2 and enrage at t + 4. The waits of 1 s and then 1.5 s put the first screen
            // check past the warning and the second one past the spawn.
            float t = Now;
            wave.bossWarningTime = t + 0.5f;
            wave.bossSpawnTime = t + 2f;
            wave.enrageTime = t + 4f;
            var boss = Play.Find<BossController>();
            boss.Health.GetComponent<Firewall.Enemies.EnemyController>().Data.maxHealth = 150f;
            // Ember is shielded so that the long waits below cannot end the run before the boss
            // phases change.
            GameManager.Instance.PlayerHealth.GrantInvulnerability(100f);
            Assert.Contains("warningText: THE DEVOURER AWAKENS", Play.Do("wait 1", "screen"));

            Play.Do("wait 1.5");
            string s = Play.Screen();
            Assert.Contains("bossName: THE DEVOURER", s);
            Assert.Contains("bossFill: fill 1.00", s);
            var phases = new List<BossController.Phase>();
            // Subscribing only after the spawn leaves the starting phase unrecorded. Two changes
            // are then expected, in the order Consumption, FinalDarkness.
            boss.OnPhaseChanged += phases.Add;

            Assert.True(Until(() => boss.IsEnraged, 5f));
            Assert.Contains("warningText: THE DEVOURER IS ENRAGED", Play.Screen());
            Assert.True(Until(() => phases.Count == 2, 60f));
            Assert.Equal(new[] { BossController.Phase.Consumption, BossController.Phase.FinalDarkness }, phases);
            // The pattern accepts a bar fill from 0.00 to 0.39.
            Assert.Matches(@"bossFill: fill 0\.[0-3]\d", Play.Screen());
        }

        /// <summary>Calls the boss at once, Ember shielded from its hits, and waits until its entrance is over.</summary>
        private static BossController CallBoss()
        {
            WaveData wave = Play.Find<WaveManager>().Data;
            // Warning and spawn share one time, so the boss comes half a second from now with no
            // gap in between.
            wave.bossWarningTime = wave.bossSpawnTime = Now + 0.5f;
            var boss = Play.Find<BossController>();
            GameManager.Instance.PlayerHealth.GrantInvulnerability(100f);
            // The boss counts as ready once its object is active and its health no longer refuses
            // damage.
            Assert.True(Until(() => boss.gameObject.activeSelf && !boss.Health.Invulnerable, 5f));
            return boss;
        }

        /// <summary>
        /// Calls the boss and deals it a killing hit; waits for the victory screen. `atDeath` runs when the boss
        /// dies. (The fight itself is the test above.)
        /// </summary>
        private static void WinRun(System.Action atDeath = null)
        {
            var boss = CallBoss();
            // Damage equal to the boss's current health is a killing hit. RunFinishing is already
            // true on the same frame, before the victory screen, and atDeath runs in that window.
            boss.Health.TakeDamage(boss.Health.CurrentHealth, GameManager.Instance.Player.gameObject);
            Assert.True(GameManager.Instance.RunFinishing);
            atDeath?.Invoke();
            Assert.True(Until(() => Play.Screen().Contains("continueButtonLabel"), 10f));
        }

        [Fact]
        public void BossDeathWinsTheRunPaysShardsAndUnlocksTheNextDifficulty()
        {
            Begin();
            WinRun();
            string s = Play.Screen();
            Assert.Contains("victoryStats: The Devourer is defeated", s);
            Assert.Matches(@"Shadow shards: \+\d+", s);
            Assert.Contains("Difficulty \"Flame\" unlocked!", s);
            // Index 1 is the second difficulty, the Flame difficulty named on the screen above.
            Assert.Equal(1, DifficultyManager.UnlockedIndex);
            int shards = MetaProgress.Currency;
            Assert.True(shards > 0);

            Play.Do("click victoryRestartButton");
            Assert.Equal("Game", Engine.ActiveScene);
            Assert.Contains("timerText: 00:00", Play.Screen());
            // Enraged with the boss, and little light left when it dies: the drain stops, the run is won.
            WaveData wave = Play.Find<WaveManager>().Data;
            // Enrage starts 1.5 s ahead with a mild drain of 0.5 per second. At the boss's death,
            // the drain is raised to 5 per second and Ember is left with 1 light. The assertion
            // after WinRun then shows that this drain did not end the run.
            wave.enrageTime = Now + 1.5f;
            wave.enrageLightDrainPerSecond = 0.5f;
            WinRun(() =>
            {
                wave.enrageLightDrainPerSecond = 5f;
                GameManager.Instance.PlayerLight.Spend(GameManager.Instance.PlayerLight.Current - 1f);
            });
            Assert.DoesNotContain("gameOverTitle", Play.Screen());
            Play.Do("click continueButton");
            Assert.Equal("MainMenu", Engine.ActiveScene);
            // The menu must show the same shard total that MetaProgress holds after the second
            // win.
            Assert.Contains($"currencyText: Shadow shards: {MetaProgress.Currency}", Play.Screen());
            Play.Do("click startButton", "click difficultyButton");
            Assert.Contains("Flame</color>", Play.Screen());

            // Ember fades, then damage still on the boss (a burn) kills it: the run stays lost.
            Play.Do("click startButton");
            var boss = CallBoss();
            // All light is spent before the hit. The boss still dies, but the state after six
            // seconds must be GameOver, and the unlock index must stay at 1.
            GameManager.Instance.PlayerLight.Spend(GameManager.Instance.PlayerLight.Max);
            boss.Health.TakeDamage(boss.Health.CurrentHealth, GameManager.Instance.Player.gameObject);
            Play.Do("wait 6");
            Assert.Equal(GameState.GameOver, GameManager.Instance.CurrentState);
            Assert.DoesNotContain("continueButtonLabel", Play.Screen());
            Assert.Equal(1, DifficultyManager.UnlockedIndex);
        }

        [Fact]
        public void EventsPlayAtEffectsVolumeAndMusicFollowsLightPauseAndTheEnd()
        {
            WaveData wave = Begin(new Dictionary<string, object> { ["settings.sfx"] = 0.5f, ["settings.music"] = 0.5f });
            var music = Play.Find<MusicDirector>().GetComponent<AudioSource>();
            var lowPass = music.GetComponent<AudioLowPassFilter>();
            AudioSource[] sfx = Play.Find<AudioManager>().GetComponents<AudioSource>();
            // Played returns the last effect source whose clip is named "sfx." plus the id, or
            // null if no such clip was played.
            AudioSource Played(string id) => sfx.LastOrDefault(a => a.clip != null && a.clip.name == "sfx." + id);
            Play.Do("wait 3");
            Assert.Equal("music", music.clip.name);
            Assert.True(music.isPlaying);
            // Expected music volume is 0.8 × 0.5 = 0.4, compared to 3 decimals.
            Assert.Equal(0.8f * 0.5f, music.volume, 3);

            Play.Do("press escape", "wait 1");
            Assert.True(AudioListener.pause);
            // Pausing scales music to 0.8 × 0.5 × 0.45 = 0.18 and closes the low-pass filter to
            // about 2600 Hz or less.
            Assert.Equal(0.8f * 0.5f * 0.45f, music.volume, 3);
            Assert.True(lowPass.cutoffFrequency <= 2601f);
            Play.Do("press escape", "wait 1");
            Assert.False(AudioListener.pause);

            wave.darknessWaves[0] = Now + 0.1f;
            wave.darknessDrainPerSecond = 60f;
            Play.Do("wait 3");
            // The darkness sound plays at 0.6 × 0.5 = 0.3. Music drops to 0.8 × 0.42 × 0.5 = 0.168
            // and its low-pass cutoff goes below 500 Hz.
            Assert.Equal(0.6f * 0.5f, Played("DarknessStart").volume, 3);
            Assert.Equal(0.8f * 0.42f * 0.5f, music.volume, 3);
            Assert.True(lowPass.cutoffFrequency < 500f);

            // Warning, spawn and enrage all come due at once, and a drain of 100 per second should
            // empty the light well within the 5 s wait, ending the run.
            wave.bossWarningTime = wave.bossSpawnTime = wave.enrageTime = Now;
            wave.enrageLightDrainPerSecond = 100f;
            Play.Do("wait 5");
            Assert.Equal(GameState.GameOver, GameManager.Instance.CurrentState);
            Assert.NotNull(Played("BossWarning"));
            Assert.Equal(0.6f * 0.5f, Played("GameOver").volume, 3);
            Assert.Equal(0f, music.volume);
        }
    }
}
