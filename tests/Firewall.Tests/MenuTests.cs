/*
 * Drives the main menu through the Play helper with typed commands and reads the result back from
 * the "screen" dump, matching "name: value" lines by substring. The tests cover the button labels,
 * the shard balance, Escape closing panels, volume sliders reaching AudioListener and persisting,
 * the language toggle, shop buying and slot equipping, and the difficulty cycle. Each test boots
 * first. A prefs dictionary seeds a fresh prefs file. keepPrefs reuses the last file, like a
 * restart, so asserting after that second Boot checks what was saved.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Firewall.Core;
using Firewall.Host;
using Firewall.Systems;
using UnityEngine;
using Xunit;

namespace Firewall.Tests
{
    public class MenuTests
    {
        [Fact]
        public void MenuShowsButtonsAndBalanceEscClosesPanelsQuitEnds()
        {
            // The seeded balance is written before the menu loads, so the currency line must show
            // exactly 120.
            Play.Boot(new Dictionary<string, object> { ["meta.shards"] = 120 });
            string s = Play.Screen();
            Assert.Contains("startButtonLabel: ИГРАТЬ", s);
            Assert.Contains("settingsButtonLabel: НАСТРОЙКИ", s);
            Assert.Contains("quitButtonLabel: ВЫХОД", s);
            Assert.Contains("currencyText: Осколки тьмы: 120", s);

            // Each panel is opened and then closed with Escape. Its title missing from the screen
            // afterwards shows the panel is gone.
            Play.Do("click settingsButton", "press escape");
            Assert.DoesNotContain("settingsTitle", Play.Screen());
            Play.Do("click startButton", "press escape");
            s = Play.Screen();
            Assert.DoesNotContain("shopTitle", s);
            // The quit label is still listed, so Escape returned to the main menu and did not
            // leave an empty screen.
            Assert.Contains("quitButtonLabel", s);

            // Execute is expected to report false once the quit button is clicked.
            Assert.False(Program.Execute("click quitButton", TextWriter.Null));
        }

        [Fact]
        public void SettingsVolumesShowPersistAndReachTheAudio()
        {
            Play.Boot();
            // Sliders take fractions from 0 to 1, and the labels show whole percents: 0.5 gives
            // 50%, 0.25 gives 25%, 0.8 gives 80%.
            Play.Do("click settingsButton", "slide masterSlider 0.5", "slide musicSlider 0.25", "slide sfxSlider 0.8");
            string s = Play.Screen();
            Assert.Contains("masterValue: 50%", s);
            Assert.Contains("musicValue: 25%", s);
            Assert.Contains("sfxValue: 80%", s);
            // Only the master slider is expected on AudioListener.volume. The sfx value is checked
            // on the playing click source below.
            Assert.Equal(0.5f, AudioListener.volume);

            // Switching to the Controls tab replaces the sound rows, so the masterValue line must
            // disappear.
            Play.Do("click tabButtons.Controls");
            s = Play.Screen();
            Assert.Contains("controlsText: <color=#FFD98A>WASD", s);
            Assert.DoesNotContain("masterValue", s);

            Play.Do("wait 2", "click backButton");
            Assert.DoesNotContain("settingsTitle", Play.Screen());
            // The click of Back plays on an AudioManager source. Its expected volume is 0.6 × 0.8
            // = 0.48, compared to 4 decimals, with no factor of 0.5 from master in it.
            AudioSource click = Play.Find<AudioManager>().GetComponents<AudioSource>()
                .First(a => a.isPlaying && a.clip.name == "sfx.UIClick");
            Assert.Equal(0.6f * 0.8f, click.volume, 4);

            // The listener is reset by hand, so the next assertion proves that Boot reapplies the
            // saved master volume.
            AudioListener.volume = 1f;
            Play.Boot(keepPrefs: true);
            Assert.Equal(0.5f, AudioListener.volume);
            Play.Do("click settingsButton", "click tabButtons.Sound");
            s = Play.Screen();
            Assert.Contains("masterValue: 50%", s);
            Assert.Contains("musicValue: 25%", s);
            Play.Do("press escape");
            Assert.DoesNotContain("settingsTitle", Play.Screen());

            // A volume moved and the program quit before Back keeps its value.
            string script = Path.GetTempFileName();
            // Main runs the script file given as its argument, one command per line. No Back click
            // comes between the slide and quit.
            File.WriteAllText(script, "click settingsButton\nslide musicSlider 0.75\nquit\n");
            Program.Main(new[] { script });
            File.Delete(script);
            // FIREWALL_PREFS still names the file from the previous Boot, so Main's run saved into
            // it and this boot reads it back.
            Play.Boot(keepPrefs: true);
            Play.Do("click settingsButton");
            Assert.Contains("musicValue: 75%", Play.Screen());
        }

        [Fact]
        public void LanguageButtonSwitchesEveryTextAndPersists()
        {
            Play.Boot();
            Play.Do("click settingsButton", "click tabButtons.Language");
            // A fresh boot is in Russian, so the title is in Cyrillic before the toggle.
            Assert.Contains("settingsTitle: НАСТРОЙКИ", Play.Screen());

            Play.Do("click languageButton");
            Assert.Equal(Language.English, Loc.Current);
            // The languageValue line is left out of the check. TrimEnd on the next line strips a
            // trailing '\r' or spaces so the exact-line match holds.
            string[] lines = Play.Screen().Split('\n').Where(l => !l.StartsWith("languageValue")).ToArray();
            Assert.Contains("settingsTitle: SETTINGS", lines.Select(l => l.TrimEnd()));
            // The class lists Ё and ё on their own, because they lie outside the Unicode range
            // А–я.
            Assert.DoesNotContain(lines, l => Regex.IsMatch(l, "[А-Яа-яЁё]"));

            Play.Boot(keepPrefs: true);
            Assert.Contains("startButtonLabel: PLAY", Play.Screen());
        }

        [Fact]
        public void ShopBuysWhenAffordableAndEquipsIntoSlotsOfItsKind()
        {
            // A stored language of 1 boots in English, which the labels below are written in, with
            // 400 shards to spend.
            Play.Boot(new Dictionary<string, object> { ["settings.language"] = 1, ["meta.shards"] = 400 });
            Play.Do("click startButton");
            string s = Play.Screen();
            Assert.Contains("buyLabel.Meteor: BUY · 250", s);
            Assert.Contains("loadoutNames.2: Blaze Dash", s);

            // Meteor at 250 and Magnet together leave 50 of 400, which puts Magnet at 100. Phoenix
            // is then too dear, and its button refuses the click.
            Play.Do("click buyButton.Meteor", "click buyButton.Magnet");
            Assert.Equal(50, PlayerPrefs.GetInt("meta.shards"));
            Assert.Contains("buyButton.Phoenix is not interactable", Play.Do("click buyButton.Phoenix"));
            Assert.False(Loadout.IsOwned(AbilityId.Phoenix));

            // The A/B buttons choose among the slots of the ability's kind, so one letter maps to
            // different rows: slotB for Meteor ends as "Slot 2", and slotA for Magnet ends as
            // "Slot 3" on row 3.
            Play.Do("click slotB.Meteor", "click slotA.Magnet");
            s = Play.Screen();
            Assert.Contains("currencyText: Shadow shards: 50", s);
            Assert.Contains("slotBLabel.Meteor: Slot 2", s);
            Assert.Contains("loadoutNames.3: Magnet", s);

            Play.Boot(keepPrefs: true);
            Play.Do("click startButton");
            s = Play.Screen();
            Assert.Contains("loadoutNames.2: Meteor", s);
            Assert.Contains("slotALabel.Magnet: Slot 3", s);
            // An owned ability no longer has a buy button.
            Assert.DoesNotContain("buyButton.Meteor", s);
        }

        [Fact]
        public void DifficultyCyclesUnlockedAndBeginLoadsTheGameAtIt()
        {
            // Difficulty index 1 is unlocked, so the cycle holds Spark (0) and Flame (1).
            Play.Boot(new Dictionary<string, object> { ["settings.language"] = 1, ["meta.difficultyUnlocked"] = 1 });
            Play.Do("click startButton");
            string s = Play.Screen();
            Assert.Contains("Spark</color>", s);
            // At Spark the hint names the next locked level and how to unlock it, not the one
            // already unlocked.
            Assert.Contains("difficultyHint: Base difficulty  ·  Locked: \"Inferno\" — defeat the Devourer on \"Flame\"", s);

            Play.Do("click difficultyButton");
            s = Play.Screen();
            Assert.Contains("Flame</color>", s);
            Assert.Contains("difficultyHint: enemies +25%  ·  health +40%", s);
            // A second click wraps back to Spark, since only two levels are unlocked.
            Play.Do("click difficultyButton");
            Assert.Contains("Spark</color>", Play.Screen());

            // Flame is selected, and the shop's startButton then begins the run.
            Play.Do("click difficultyButton", "click startButton");
            Assert.Equal("Game", Engine.ActiveScene);
            Assert.Contains("levelText: 1", Play.Screen());
            Assert.Equal(1, Play.Find<GameManager>().DifficultyIndex);
            // Both the game manager of the new scene and the static selection must hold the chosen
            // index.
            Assert.Equal(1, DifficultyManager.SelectedIndex);
        }
    }
}
