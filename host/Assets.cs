/*
 * Builds in code the data the scenes share: an ability catalog with one entry per AbilityId, the
 * three difficulty assets, and a sound library with one entry per SoundId. Catalog prices come
 * from the Prices table. Difficulties tunes its two harder levels through Harder. AddAudio hands
 * the sound library to a new AudioManager object, so a scene that wants sound makes only that one
 * call.
 */
using System;
using System.Collections.Generic;
using Firewall.Core;
using Firewall.Systems;
using UnityEngine;
using static Firewall.Host.SceneKit;

namespace Firewall.Host
{
    /// <summary>The assets both scenes read: ability catalog, difficulties and sounds.</summary>
    public static class Assets
    {
        /// <summary>Shop prices in shards; the stronger the ability in a run, the dearer. Starters cost nothing.</summary>
        private static readonly Dictionary<AbilityId, int> Prices = new Dictionary<AbilityId, int>
        {
            { AbilityId.OrbitingFlames, 150 }, { AbilityId.FlameTrail, 150 }, { AbilityId.ChainSpark, 200 },
            { AbilityId.Meteor, 250 }, { AbilityId.Beacon, 250 }, { AbilityId.SolarLance, 300 }, { AbilityId.Phoenix, 400 },
            { AbilityId.Magnet, 100 }, { AbilityId.FireStep, 120 }, { AbilityId.Ignite, 150 }, { AbilityId.LightLeech, 180 },
            { AbilityId.Reflection, 180 }, { AbilityId.CriticalFire, 200 }, { AbilityId.ShadowBurst, 220 },
            { AbilityId.SecondWind, 300 },
        };

        /// <summary>
        /// Walks every AbilityId and appends one entry per id to the catalog asset's entries. An id
        /// missing from Prices gets price 0, which is how starter abilities come out free. Active
        /// abilities get an orange accent and all others a pale blue one.
        /// </summary>
        public static AbilityCatalog Catalog()
        {
            var catalog = Asset<AbilityCatalog>("AbilityCatalog");
            foreach (AbilityId id in Enum.GetValues(typeof(AbilityId)))
            {
                // Each icon sprite is looked up as "icon." plus the enum name, for example
                // "icon.Meteor" for AbilityId.Meteor.
                catalog.entries.Add(new AbilityCatalog.Entry
                {
                    id = id,
                    icon = Sprite("icon." + id),
                    price = Prices.TryGetValue(id, out int price) ? price : 0,
                    accent = Abilities.IsActive(id) ? new Color(1f, 0.6f, 0.2f) : new Color(0.6f, 0.75f, 1f),
                });
            }
            return catalog;
        }

        /// <summary>Spark is the neutral base; Flame and Inferno are harder and pay more shards.</summary>
        public static DifficultyData[] Difficulties()
        {
            // Spark sets only its color, so every tuning value stays as the asset holds it. Flame
            // and Inferno are the levels changed from that base.
            var spark = Asset<DifficultyData>("Spark");
            spark.color = new Color(1f, 0.85f, 0.4f);

            var flame = Asset<DifficultyData>("Flame");
            flame.nameKey = "diff.flame";
            flame.color = new Color(1f, 0.55f, 0.15f);
            Harder(flame, 1.4f, 1.25f, 1.1f, 1.25f, 0.9f, 0.85f, 0.05f, 1.5f);

            var inferno = Asset<DifficultyData>("Inferno");
            inferno.nameKey = "diff.inferno";
            inferno.color = new Color(0.95f, 0.2f, 0.1f);
            Harder(inferno, 2f, 2.2f, 1.2f, 1.5f, 0.8f, 0.7f, 0.12f, 2.5f);

            return new[] { spark, flame, inferno };
        }

        /// <summary>
        /// Health and damage go to normal enemies and the boss alike, and spawn also sets maxAlive.
        /// Flame passes 1.4, 1.25, 1.1 and 1.25 for health, damage, speed and spawn, 0.9 and 0.85
        /// for light drop and boss cooldown, a 0.05 elite bonus and 1.5 for shards. Inferno raises
        /// all of these and lowers the two below 1 further.
        /// </summary>
        private static void Harder(DifficultyData d, float health, float damage, float speed, float spawn,
            float lightDrop, float bossCooldown, float eliteBonus, float shards)
        {
            d.enemyHealth = d.bossHealth = health;
            d.enemyDamage = d.bossDamage = damage;
            d.enemySpeed = speed;
            d.spawn = d.maxAlive = spawn;
            d.lightDrop = lightDrop;
            d.bossCooldown = bossCooldown;
            d.eliteBonus = eliteBonus;
            d.shards = shards;
        }

        /// <summary>A placeholder clip for every SoundId; interface sounds play through the pause.</summary>
        public static SoundLibrary Sounds()
        {
            var library = Asset<SoundLibrary>("SoundLibrary");
            var entries = new List<SoundLibrary.Entry>();
            foreach (SoundId id in Enum.GetValues(typeof(SoundId)))
            {
                // Each entry holds a single clip named "sfx." plus the enum name. Only UIClick and
                // UIHover set ignorePause, so these two keep playing while the game is paused.
                entries.Add(new SoundLibrary.Entry
                {
                    id = id,
                    clips = new[] { Clip("sfx." + id) },
                    ignorePause = id == SoundId.UIClick || id == SoundId.UIHover,
                });
            }
            // Unlike Catalog, this replaces the library's entries with the new array instead of
            // adding to them.
            library.entries = entries.ToArray();
            return library;
        }

        public static AudioManager AddAudio(Transform parent = null)
        {
            // With the default null parent the AudioManager object sits at the scene root. It is
            // built with a fresh library from Sounds on every call.
            return Set(Add<AudioManager>(Obj("AudioManager", parent)), "library", Sounds());
        }
    }
}
