/*
 * Calls the progress API directly after a Play.Boot that seeds prefs. The tests cover difficulty
 * unlocking through RegisterWin, equipping through Loadout, and buying against the shard balance.
 */
using System.Collections.Generic;
using System.Linq;
using Firewall.Core;
using Xunit;

namespace Firewall.Tests
{
    /// <summary>Progress kept between runs: difficulty unlocks and selection, loadout, purchases.</summary>
    public class ProgressTests
    {
        [Fact]
        public void AWinOnTheHighestUnlockedDifficultyUnlocksTheNextOnly()
        {
            Play.Boot();
            Assert.True(DifficultyManager.IsUnlocked(0));
            Assert.False(DifficultyManager.IsUnlocked(1));
            // RegisterWin returns the newly unlocked index or -1. A win on 0 unlocks 1, and a
            // repeat win on 0 gives -1. A win on 1 unlocks 2, and a win on 2, with 3 as the second
            // argument, unlocks nothing.
            Assert.Equal(1, DifficultyManager.RegisterWin(0, 3));
            Assert.Equal(-1, DifficultyManager.RegisterWin(0, 3));
            Assert.Equal(2, DifficultyManager.RegisterWin(1, 3));
            Assert.Equal(-1, DifficultyManager.RegisterWin(2, 3));
            Assert.True(DifficultyManager.IsUnlocked(2));
        }

        [Fact]
        public void LoadoutStartsFromTheDefaultAndEquipKeepsSlotKindsAndSwaps()
        {
            Play.Boot(new Dictionary<string, object> { ["meta.owned." + (int)AbilityId.Meteor] = 1 });
            Assert.Equal(Abilities.DefaultLoadout, Enumerable.Range(0, 4).Select(Loadout.GetSlot));

            // Meteor is equipped into rows 2, 1 and 0 in turn. The expected result holds Meteor
            // only once, in row 0.
            Loadout.Equip(2, AbilityId.Meteor);
            Loadout.Equip(1, AbilityId.Meteor);
            Loadout.Equip(0, AbilityId.Meteor);
            Assert.Equal(new[] { AbilityId.Meteor, AbilityId.SolarBurst, AbilityId.PiercingRay, AbilityId.TripleSpark },
                Enumerable.Range(0, 4).Select(Loadout.GetSlot));
        }

        [Fact]
        public void BuyingIsRefusedWhenShortAndAnOwnedAbilityIsNotBoughtTwice()
        {
            Play.Boot(new Dictionary<string, object> { ["meta.shards"] = 250 });
            // Starting from 250, Phoenix at 400 is refused and Magnet at 100 is bought, leaving
            // 150. A second Magnet is refused, and so is SolarBurst at price 0.
            Assert.False(Loadout.TryBuy(AbilityId.Phoenix, 400));
            Assert.True(Loadout.TryBuy(AbilityId.Magnet, 100));
            Assert.False(Loadout.TryBuy(AbilityId.Magnet, 100));
            Assert.False(Loadout.TryBuy(AbilityId.SolarBurst, 0));
            Assert.Equal(150, MetaProgress.Currency);
            Assert.False(Loadout.IsOwned(AbilityId.Phoenix));
        }
    }
}
