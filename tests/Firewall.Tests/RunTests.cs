/*
 * Plays the game scene end to end through Play. Each test boots, clicks Start and then Begin,
 * drives Ember with held keys, waits and card picks, and reads HUD values from the screen dump or
 * from components found in the scene. Helpers build loadout prefs, pull one "name: value" line,
 * parse a bar's fill, and fight in quarter-second steps, taking the first card at each level-up.
 * No language pref is set, so Russian texts are expected. Private state such as the upgrade pool
 * is read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Firewall.Core;
using Firewall.Enemies;
using Firewall.Player;
using Firewall.RPG;
using Firewall.Systems;
using UnityEngine;
using Xunit;

namespace Firewall.Tests
{
    public class RunTests
    {
        /// <summary>From the menu to the game scene, as a player: Start, then Begin in the shop.</summary>
        private static void Run(Dictionary<string, object> prefs = null)
        {
            Play.Boot(prefs);
            // The shop's Begin button answers to the same startButton name, so two clicks lead
            // from the menu into the game.
            Play.Do("click startButton", "click startButton");
            Assert.Equal("Game", Engine.ActiveScene);
        }

        /// <summary>Prefs of a loadout as the shop stores it: owned flags and the slots in order.</summary>
        private static Dictionary<string, object> Loadout(params AbilityId[] slots)
        {
            var prefs = new Dictionary<string, object>();
            for (int i = 0; i < slots.Length; i++)
            {
                // Each ability is marked owned and stored by enum value under meta.slot.N, with N
                // counted from 0 in the order given.
                prefs["meta.owned." + (int)slots[i]] = 1;
                prefs["meta.slot." + i] = (int)slots[i];
            }
            return prefs;
        }

        private static string Value(string screen, string name) =>
            screen.Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(l => l.StartsWith(name + ": "))?.Substring(name.Length + 2);

        private static float Fill(string name) =>
            float.Parse(Value(Play.Screen(), name).Substring(5), CultureInfo.InvariantCulture);

        private static GameState State => GameManager.Instance.CurrentState;

        /// <summary>Plays on for the given seconds, taking the first card at every level-up.</summary>
        private static void Fight(float seconds, Func<bool> until = null)
        {
            // Stops early once until returns true. With 0.25 s steps, Fight(6f) runs at most 24
            // steps. At a level-up it waits 0.4 s and presses 1 to take the first card.
            for (float t = 0f; t < seconds && (until == null || !until()); t += 0.25f)
            {
                Play.Do("wait 0.25");
                if (State == GameState.LevelUp) Play.Do("wait 0.4", "press 1");
            }
        }

        [Fact]
        public void KeysMoveEmberAndTheArenaStopsHim()
        {
            Run();
            Transform ember = Play.Find<EmberController>().transform;
            // Holding w for one second is expected to move Ember 3 to 5 units along +z.
            Play.Do("hold w", "wait 1", "release w");
            Assert.InRange(ember.position.z, 3f, 5f);
            // Six seconds to the right would overshoot, so the arena clamp must leave x between 23
            // and the half width.
            Play.Do("hold right", "wait 6", "release right", "wait 0.5");
            Assert.InRange(ember.position.x, 23f, GameManager.Instance.ArenaHalfSize.x);
        }

        [Fact]
        public void EmberShootsTheNearestEnemyWhichDiesAndDropsXp()
        {
            Run();
            Play.Do("wait 2.5");
            // After 2.5 s the first shots have landed, and damage numbers are listed as
            // FloatingNumber lines.
            Assert.Contains("FloatingNumber: ", Play.Screen());
            Fight(6f);
            Assert.True(GameManager.Instance.Stats.Kills > 0);
            var xp = Play.Find<ExperienceSystem>();
            // The earned XP is either still held or already turned into a level.
            Assert.True(xp.CurrentXP > 0f || xp.Level > 1);
        }

        [Fact]
        public void WavesSpawnAtTheDifficultyChaseAndContactCostsLight()
        {
            Run(new Dictionary<string, object> { ["meta.difficulty"] = 1, ["meta.difficultyUnlocked"] = 1 });
            Play.Do("wait 0.1");
            // The opening swarm of 6 ghosts, times the Flame spawn multiplier 1.25.
            Assert.Equal(8, EnemyRegistry.Count);
            // 6 × 1.25 = 7.5 ghosts, rounded up to 8. The ghost's max health must be its data
            // value × 1.4, the Flame health rate.
            EnemyController ghost = EnemyRegistry.ActiveEnemies[0];
            Assert.Equal(ghost.Data.maxHealth * 1.4f, ghost.Health.MaxHealth, 1);
            float far = Vector3.Distance(ghost.Position, GameManager.Instance.Player.position);
            var health = Play.Find<EmberHealth>();
            float lost = 0f;
            health.OnDamaged += a => lost += a;
            Play.Do("wait 1");
            // The chase must close more than 2 units of distance within one second.
            Assert.True(Vector3.Distance(ghost.Position, GameManager.Instance.Player.position) < far - 2f);
            // Fights until the first contact damage arrives, then checks that amount alone.
            Fight(6f, () => lost > 0f);
            // A little more with the damage growth by run time.
            Assert.InRange(lost, ghost.Data.contactDamage * 1.25f, ghost.Data.contactDamage * 1.25f * 1.01f);
        }

        [Fact]
        public void ShotsCostLightAndALightSourceRestoresIt()
        {
            Run();
            Play.Do("wait 2");
            var light = Play.Find<EmberLight>();
            string s = Play.Screen();
            // The light text is Current rounded to a whole number over 100. Shooting during the
            // first two seconds has already spent light.
            Assert.Equal($"{light.Current:0} / 100", Value(s, "lightText"));
            Assert.True(light.Current < 100f);
            var restored = new List<float>();
            light.OnRestored += restored.Add;
            // Fights for up to 40 s until a LightSource object exists.
            Fight(40f, () => Engine.Find("LightSource") != null);
            Transform source = Engine.Find("LightSource").transform;
            Transform ember = GameManager.Instance.Player;
            // Room for the whole 25: the light may be near full, and a restore counts only what fits.
            light.Spend(30f);
            // Along z first: along x at the centre's height the rock stands in the way.
            foreach ((float d, string plus, string minus) in new[] { (source.position.z - ember.position.z, "up", "down"),
                (source.position.x - ember.position.x, "right", "left") })
            {
                string key = d > 0f ? plus : minus;
                // The key follows the sign of the distance. The hold time assumes a move speed of
                // 5 units per second, so 10 units are held for 2 s.
                Play.Do("hold " + key, "wait " + (Mathf.Abs(d) / 5f).ToString(CultureInfo.InvariantCulture), "release " + key);
            }
            // One more second of play lets the pickup happen. The source is removed and the
            // restore event reports 25.
            Fight(1f);
            Assert.Null(Engine.Find("LightSource"));
            Assert.Contains(25f, restored);
        }

        [Fact]
        public void LevelUpPausesOffersCardsAndTheChoiceApplies()
        {
            Run();
            // Waits up to 15 s, 60 quarter steps, for the first level-up.
            for (int i = 0; i < 60 && State != GameState.LevelUp; i++) Play.Do("wait 0.25");
            Assert.Equal(0f, Time.timeScale);
            Play.Do("wait 0.1");
            // The level badge grows during this wait even though timeScale is 0.
            Assert.True(Engine.Find("levelBadge").transform.localScale.x > 1.05f);
            string s = Play.Screen();
            Assert.Equal("УРОВЕНЬ 2  —  выбери улучшение", Value(s, "upgradeHeader"));
            string[] hidden = { "Солнечный взрыв", "Огненный рывок", "Огненная нова", "Искровой щит", "Солнечное сердце" };
            // Titles in hidden are skipped. The first of the four cards not among them is chosen,
            // so the stats comparison below expects a change.
            int card = Enumerable.Range(1, 4).First(i => !hidden.Contains(Value(s, "card" + i + "Title")));
            Play.Do("press alt");
            string before = Value(Play.Screen(), "statsBody");
            Play.Do("wait 0.4", "press " + card);
            Assert.Equal(GameState.Playing, State);
            Assert.Equal(1f, Time.timeScale);
            Assert.Null(Value(Play.Screen(), "upgradeHeader"));
            Assert.Equal(1, Play.Find<UpgradeManager>().Picks.Values.Sum());
            Play.Do("wait 0.3");
            string after = Value(Play.Screen(), "statsBody");
            // The stats body separates lines with a literal backslash-n. Comparing from the first
            // separator leaves the first line out of the check.
            Assert.NotEqual(before.Substring(before.IndexOf("\\n")), after.Substring(after.IndexOf("\\n")));
        }

        [Fact]
        public void KeysOneAndTwoCastEveryActiveWithCostCooldownRefundAndTooltip()
        {
            AbilityId[][] pairs =
            {
                new[] { AbilityId.ChainSpark, AbilityId.Meteor }, new[] { AbilityId.SolarBurst, AbilityId.BlazeDash },
                new[] { AbilityId.OrbitingFlames, AbilityId.FlameTrail }, new[] { AbilityId.Phoenix, AbilityId.Beacon },
                new[] { AbilityId.SolarLance, AbilityId.BlazeDash },
            };
            foreach (AbilityId[] pair in pairs)
            {
                // Each pair reboots with fresh prefs, so every cast starts at full light of 100.
                Run(Loadout(pair));
                var light = Play.Find<EmberLight>();
                if (pair[0] == AbilityId.ChainSpark)
                {
                    // Nothing in reach: the cast refunds and starts no cooldown.
                    foreach (EnemyController e in EnemyRegistry.ActiveEnemies) e.Teleport(e.Position.normalized * 11f);
                    Play.Do("press 1");
                    Assert.Equal(100f, light.Current);
                    Assert.Equal(0f, Fill("abilityCooldown1"));
                }
                Play.Do("wait 2.5");
                for (int slot = 1; slot <= 2; slot++)
                {
                    float before = light.Current;
                    Play.Do("press " + slot);
                    // A fill above 0.9 right after the press shows that a cooldown has just
                    // started. Phoenix alone is exempt from the light cost check.
                    Assert.True(Fill("abilityCooldown" + slot) > 0.9f, pair[slot - 1] + " did not cast");
                    if (pair[slot - 1] != AbilityId.Phoenix) Assert.True(light.Current < before, pair[slot - 1] + " cost nothing");
                }
                Play.Do("hover abilitySlot1");
                Assert.Equal(AbilityCatalog.Name(pair[0]), Value(Play.Screen(), "tooltipTitle"));
                Play.Do("hover abilitySlot2", "wait 0.2");
                Assert.Equal(1f, Engine.Find("abilityGlow2").GetComponent<CanvasGroup>().alpha);
                string s = Play.Screen();
                Assert.Equal(AbilityCatalog.Name(pair[1]), Value(s, "tooltipTitle"));
                // Right after the cast, the hovered slot's status begins with the recharge text.
                Assert.StartsWith("Перезарядка", Value(s, "tooltipStatus"));
            }
        }

        [Fact]
        public void PassivesActAndUpgradesUnlockNovaAndShield()
        {
            // Two actives plus the passives Ignite and CriticalFire, whose triggers are counted
            // below.
            Run(Loadout(AbilityId.SolarBurst, AbilityId.BlazeDash, AbilityId.Ignite, AbilityId.CriticalFire));
            var abilities = Play.Find<EmberAbilities>();
            var procs = new List<AbilityId>();
            abilities.OnPassiveTriggered += procs.Add;
            int crits = 0;
            Play.Find<EmberCombat>().OnCrit += () => crits++;
            var upgrades = Play.Find<UpgradeManager>();
            // FireNova and SparkShield are granted at Common straight from the private pool, with
            // no card choice.
            foreach (UpgradeData u in Pool(upgrades).Where(u => u.id == UpgradeId.FireNova || u.id == UpgradeId.SparkShield))
                upgrades.Grant(new UpgradeManager.Offer { data = u, rarity = Rarity.Common });
            Assert.True(abilities.NovaUnlocked && abilities.ShieldUnlocked);
            Play.Do("wait 0.1");
            Assert.Contains("abilityName5: НОВА", Play.Screen());
            int used = 0;
            // Each cast sets bit i for slot i. Nova (5) and shield (6) together give 32 | 64 = 96.
            abilities.OnAbilityUsed += i => used |= 1 << i;
            Fight(40f, () => used == (1 << 5 | 1 << 6) && crits > 0 && procs.Contains(AbilityId.Ignite));
            Assert.Contains(AbilityId.Ignite, procs);
            Assert.True(crits > 0);
            Assert.Equal(1 << 5 | 1 << 6, used);

            // A broken shield's slot shows the recharge left, as the other slots do.
            Fight(30f, () => abilities.ShieldCharges == abilities.ShieldMaxCharges);
            // Up to ten hits of 1 damage, half a second apart, until the shield charges reach 0.
            for (int i = 0; i < 10 && abilities.ShieldCharges > 0; i++)
            {
                Play.Find<EmberHealth>().TakeDamage(1f, null);
                Fight(0.5f);
            }
            Assert.True(Fill("abilityCooldown6") > 0.7f);
        }

        private static IEnumerable<UpgradeData> Pool(UpgradeManager manager) =>
            (List<UpgradeData>)typeof(UpgradeManager).GetField("pool", System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance).GetValue(manager);

        [Fact]
        public void FadingEndsTheRunWithCauseStatsAndShardsPaidOnce()
        {
            Run();
            Fight(8f);
            int kills = GameManager.Instance.Stats.Kills;
            Assert.True(kills > 0);
            var light = Play.Find<EmberLight>();
            // Spending all the light must end the run at once, with no wait.
            light.Spend(light.Current);
            Assert.Equal(GameState.GameOver, State);
            Play.Do("wait 1.5");
            string s = Play.Screen();
            Assert.Equal("Свет угас", Value(s, "gameOverSubtitle"));
            Assert.Contains($"Убито: {kills}", Value(s, "gameOverStats"));
            // The payout equals the kill count, and it is the whole balance, since the run began
            // from 0 shards.
            Assert.Contains($"Осколки тьмы: +{kills}  (всего {kills})", Value(s, "gameOverStats"));
            Assert.Equal(kills, MetaProgress.Currency);

            Play.Do("click restartButton");
            Assert.Equal(GameState.Playing, State);
            // Restart begins a new run one frame in, and the balance is unchanged, so the shards
            // were not paid twice.
            Assert.Equal(Engine.FrameStep, GameManager.Instance.RunTime, 4);
            Assert.Equal(kills, MetaProgress.Currency);
            Play.Do("wait 0.5");
            light = Play.Find<EmberLight>();
            // Damage equal to the remaining light ends the run with a different cause line than
            // spending it.
            Play.Find<EmberHealth>().TakeDamage(light.Current, null);
            Play.Do("wait 1.5");
            Assert.Equal("Тьма поглотила последний огонёк", Value(Play.Screen(), "gameOverSubtitle"));
            Play.Do("click gameOverMenuButton");
            Assert.Equal("MainMenu", Engine.ActiveScene);
            // Back in the menu, the currency line shows the shards kept from the first run.
            Assert.Equal($"Осколки тьмы: {kills}", Value(Play.Screen(), "currencyText"));
        }

        [Fact]
        public void EscPausesWithItsButtonsAndClosesSettingsFirst()
        {
            Run();
            Play.Do("press escape");
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal("ПРОДОЛЖИТЬ", Value(Play.Screen(), "resumeButtonLabel"));
            Play.Do("click pauseSettingsButton");
            string s = Play.Screen();
            Assert.NotNull(Value(s, "settingsTitle"));
            Assert.Null(Value(s, "resumeButtonLabel"));
            // With settings open over the pause menu, Escape closes only settings, and the game
            // stays paused.
            Play.Do("press escape");
            s = Play.Screen();
            Assert.Null(Value(s, "settingsTitle"));
            Assert.Equal(GameState.Paused, State);
            Play.Do("press escape");
            Assert.Equal(1f, Time.timeScale);
            Play.Do("press escape", "click resumeButton");
            Assert.Equal(GameState.Playing, State);
            // Restarting from the pause menu resets RunTime to a single frame step.
            Play.Do("wait 1", "press escape", "click pauseRestartButton");
            Assert.Equal(Engine.FrameStep, GameManager.Instance.RunTime, 4);
            Play.Do("press escape", "click pauseMenuButton");
            Assert.Equal("MainMenu", Engine.ActiveScene);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void AltOrTheButtonTogglesTheStatsPanel()
        {
            Run();
            // Alt opens the stats panel, and pressing it again closes it, so the line disappears.
            Play.Do("press alt");
            Assert.Contains("Урон выстрела", Value(Play.Screen(), "statsBody"));
            Play.Do("press alt");
            Assert.Null(Value(Play.Screen(), "statsBody"));
            Play.Do("click statsButton");
            Assert.Equal("ХАРАКТЕРИСТИКИ", Value(Play.Screen(), "statsTitle"));
        }

        [Fact]
        public void HudFollowsTheRun()
        {
            Run();
            // A hit: the ghost bar keeps the lost part a while, the screen flashes, the emblem pulses and shrinks.
            Assert.Equal(Fill("lightFill"), Fill("lightGhost"));
            Transform emblem = Engine.Find("flameEmblem").transform;
            float scale = emblem.localScale.x;
            Play.Find<EmberHealth>().TakeDamage(20f, null);
            Play.Do("wait 0.2");
            // Right after losing 20, the ghost bar stays more than 0.05 above the fill.
            Assert.True(Fill("lightGhost") > Fill("lightFill") + 0.05f);
            Assert.True(Engine.Find("hurtFlash").GetComponent<UnityEngine.UI.Image>().enabled);
            Assert.NotEqual(scale, emblem.localScale.x);

            Play.Do("wait 4");
            string s = Play.Screen();
            var light = Play.Find<EmberLight>();
            var xp = Play.Find<ExperienceSystem>();
            // About 4.2 s of play shows as 00:04.
            Assert.Equal("00:04", Value(s, "timerText"));
            Assert.Equal(GameManager.Instance.Stats.Kills.ToString(), Value(s, "killsText"));
            Assert.Equal(xp.Level.ToString(), Value(s, "levelText"));
            // The light and XP bars must match the components within 0.02.
            Assert.InRange(Fill("lightFill") - light.Normalized, -0.02f, 0.02f);
            Assert.InRange(Fill("xpFill") - xp.CurrentXP / xp.XPToNextLevel, -0.02f, 0.02f);
        }

        [Fact]
        public void VisualsAndEffectsRunWithoutFault()
        {
            var errors = new StringWriter();
            TextWriter stderr = Console.Error;
            // Console errors are captured for the run, and the test fails if any contain
            // "Exception".
            Console.SetError(errors);
            try
            {
                Run(Loadout(AbilityId.SolarBurst, AbilityId.SolarLance));
                // Keys 1 and 2 cast SolarBurst and SolarLance, whose Ring and Beam effect objects
                // are found shortly after.
                Play.Do("wait 2.5", "press 1", "press 2", "wait 0.2");
                GameObject ring = Engine.Find("Ring"), beam = Engine.Find("Beam");
                Assert.True(ring != null && beam != null);
                Fight(3.5f);
                // Back in the pool once played.
                Assert.False(ring.activeSelf || beam.activeSelf);
                // Ember's body has moved off 0 height, the point light's range differs from 8.4,
                // and the emission colour is not black, so the idle visuals are running.
                Assert.NotEqual(0f, Engine.Find("Body").transform.localPosition.y);
                Assert.NotEqual(8.4f, Engine.Find("PointLight").GetComponent<Light>().range);
                var glow = new MaterialPropertyBlock();
                Engine.Find("Body").GetComponent<Renderer>().GetPropertyBlock(glow);
                Assert.NotEqual(0f, glow.GetColor(Shader.PropertyToID("_EmissionColor")).r);
                Assert.Contains(Engine.AllObjects, g => g.name.StartsWith("Collect"));
            }
            finally
            {
                Console.SetError(stderr);
            }
            Assert.False(errors.ToString().Contains("Exception"), errors.ToString());
        }

        [Fact]
        public void SetStateRaisesTheChangeScalesTimeAndRunTimeCountsOnlyWhilePlaying()
        {
            Run();
            GameManager gm = GameManager.Instance;
            var seen = new List<GameState>();
            gm.OnStateChanged += seen.Add;
            Play.Do("wait 1");
            float time = gm.RunTime;
            Assert.InRange(time, 0.95f, 1.05f);
            gm.SetState(GameState.LevelUp);
            // Setting LevelUp twice must raise the change only once, as the seen list shows below.
            gm.SetState(GameState.LevelUp);
            Assert.Equal(0f, Time.timeScale);
            Play.Do("wait 1");
            // RunTime does not advance while timeScale is 0.
            Assert.Equal(time, gm.RunTime);
            gm.SetState(GameState.Playing);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(new[] { GameState.LevelUp, GameState.Playing }, seen);
        }

        [Fact]
        public void SpawnerStopsAtMaxAliveAndKeepsPointsInTheArena()
        {
            Run();
            Play.Do("wait 0.1");
            var spawner = Play.Find<EnemySpawner>();
            int alive = EnemyRegistry.Count;
            spawner.MaxAlive = alive;
            // With the cap set to the current count, spawning must stop at once.
            Assert.False(spawner.CanSpawn);
            int most = 0;
            // The lambda always returns false. It serves only to record the peak count at each
            // step, so the fight runs the full 10 s.
            Fight(10f, () => (most = Math.Max(most, EnemyRegistry.Count)) < 0);
            Assert.Equal(alive, most);
            // Kills made room, and the waves filled it again up to the cap.
            Assert.True(EnemyRegistry.Count + GameManager.Instance.Stats.Kills > alive);
            Vector2 half = GameManager.Instance.ArenaHalfSize;
            // From the corner too, the point keeps its distance from the player.
            for (int i = 0; i < 20; i++)
            {
                // Asks for a point 30 units from the arena corner (half.x, -half.y). It is
                // repeated 20 times, and each result must stay in bounds at that distance.
                Vector3 p = spawner.GetSpawnPoint(new Vector3(half.x, 0f, -half.y), 30f);
                Assert.True(Mathf.Abs(p.x) <= half.x && Mathf.Abs(p.z) <= half.y);
                Assert.Equal(30f, Vector3.Distance(p, new Vector3(half.x, 0f, -half.y)), 2);
            }
        }

        [Fact]
        public void ARefusedDashRefundsWhatItSpent()
        {
            Run();
            var upgrades = Play.Find<UpgradeManager>();
            // EfficientFire at Legendary is granted. Combat is then switched off so no shots spend
            // light, and invulnerability covers the run into the wall.
            upgrades.Grant(new UpgradeManager.Offer
            {
                data = Pool(upgrades).First(u => u.id == UpgradeId.EfficientFire), rarity = Rarity.Legendary,
            });
            Play.Find<EmberCombat>().enabled = false;
            Play.Find<EmberHealth>().GrantInvulnerability(60f);
            // A burst first, so that a refund larger than the cost would show below the maximum.
            Play.Do("press 1", "hold right", "wait 6", "release right", "wait 1");
            var light = Play.Find<EmberLight>();
            Assert.True(light.Current < 95f);
            float before = light.Current;
            Play.Do("press 2");
            // A dash pressed at the arena edge after holding right is expected to be refused. The
            // light returns exactly to its earlier value, and no cooldown starts.
            Assert.Equal(before, light.Current);
            Assert.Equal(0f, Play.Find<EmberAbilities>().DashCooldown01);
        }
    }
}
