/*
 * Turns gameplay events from combat, abilities, health, experience, upgrades and pickups into
 * sounds played through the AudioManager singleton, and plays a repeating heartbeat while light is
 * low. Handlers are attached in OnEnable and removed in OnDisable for the same non-null
 * references, so each one is attached once per enable. Positional sounds play at the combat
 * object's position, or at this object's position when no combat reference is set. Gaining a
 * shield has no event of its own: it is detected by comparing ShieldCharges with a cached count
 * whenever the abilities change. Each handler skips playback when AudioManager.Instance is null.
 */
using Firewall.Combat;
using Firewall.Core;
using Firewall.RPG;
using Firewall.Systems;
using UnityEngine;

namespace Firewall.Player
{
    /// <summary>
    /// Звук Эмбера: выстрелы; абилки и триггерные пассивки; щит;
    /// Сердцебиение при низком свете; урон; сбор света; level-up; выбор улучшения.
    /// Частота сердцебиения растёт по мере того, как свет подходит к нулю.
    /// </summary>
    public class EmberAudio : MonoBehaviour
    {
        [SerializeField] EmberCombat combat;
        [SerializeField] EmberAbilities abilities;
        [SerializeField] EmberHealth health;
        [SerializeField] EmberLight emberLight;
        [SerializeField] ExperienceSystem experience;
        [SerializeField] UpgradeManager upgrades;

        /// <summary>
        /// Last ShieldCharges value seen. It is seeded in OnEnable so that charges already present
        /// at enable do not play ShieldUp.
        /// </summary>
        int lastShieldCharges;

        [Header("Сердцебиение на последнем свете")]
        [SerializeField, Range(0f, 1f)] float heartbeatThreshold = 0.10f;  // ниже этой доли света — включается
        /// <summary>
        /// Seconds between beats just under the threshold; heartbeatFastInterval is the gap at zero
        /// light. Min(0.2) keeps both gaps positive.
        /// </summary>
        [SerializeField, Min(0.2f)] float heartbeatSlowInterval = 1.05f;
        [SerializeField, Min(0.2f)] float heartbeatFastInterval = 0.55f;

        /// <summary>
        /// Counts down to the next beat. It is reset to 0 whenever the heartbeat is off, so the
        /// first beat after light drops below the threshold plays on that same frame.
        /// </summary>
        float heartbeatTimer;

        [Header("Огненная поступь")]
        [Tooltip("Звук следа не чаще, чем раз в N секунд")]
        [SerializeField, Min(0f)] float fireStepSoundInterval = 0.9f;

        /// <summary>
        /// Time.time before which FireStep triggers stay silent. It starts at 0, so the first
        /// trigger always plays.
        /// </summary>
        float nextFireStepSound;

        /// <summary>
        /// Read on every access, so a manager created after this component was enabled is still
        /// used.
        /// </summary>
        static AudioManager Audio => AudioManager.Instance;
        Vector3 Pos => combat != null ? combat.transform.position : transform.position;

        void OnEnable()
        {
            if (combat != null)
            {
                combat.OnAttack += OnShot;
                combat.OnPassiveProc += OnPassive;
                combat.OnAttackFailedNoLight += OnNoLight;
                combat.OnCrit += OnCrit;
            }
            if (abilities != null)
            {
                abilities.OnAbilityCast += OnCast;
                abilities.OnPassiveTriggered += OnPassiveTriggered;
                abilities.OnAbilityUsed += OnAbility;
                abilities.OnAbilitiesChanged += OnAbilitiesChanged;
                // Seeds the shield cache from the current count so that OnAbilitiesChanged only
                // reacts to later increases.
                lastShieldCharges = abilities.ShieldCharges;
            }
            if (health != null) health.OnDamaged += OnHurt;
            if (experience != null) experience.OnLevelUp += OnLevelUp;
            if (upgrades != null) upgrades.OnUpgradeApplied += OnUpgrade;
            // A static event holds this instance until it is removed, so the matching removal in
            // OnDisable is required.
            Pickup.OnAnyCollected += OnPickup;
        }

        void OnDisable()
        {
            if (combat != null)
            {
                combat.OnAttack -= OnShot;
                combat.OnPassiveProc -= OnPassive;
                combat.OnAttackFailedNoLight -= OnNoLight;
                combat.OnCrit -= OnCrit;
            }
            if (abilities != null)
            {
                abilities.OnAbilityCast -= OnCast;
                abilities.OnPassiveTriggered -= OnPassiveTriggered;
                abilities.OnAbilityUsed -= OnAbility;
                abilities.OnAbilitiesChanged -= OnAbilitiesChanged;
            }
            if (health != null) health.OnDamaged -= OnHurt;
            if (experience != null) experience.OnLevelUp -= OnLevelUp;
            if (upgrades != null) upgrades.OnUpgradeApplied -= OnUpgrade;
            Pickup.OnAnyCollected -= OnPickup;
        }

        void OnShot(Vector3 dir)
        {
            if (Audio != null) Audio.PlayAt(SoundId.Shot, Pos, 1f, 1f);
        }

        // --- пассивки ---
        void OnPassive(int passiveId)
        {
            // Only ids 4 and 3 make a sound; any other passive id is silent.
            if (Audio == null) return;
            if (passiveId == 4) Audio.PlayAt(SoundId.TripleShot, Pos, 1f, 1f);      // тройная искра
            else if (passiveId == 3) Audio.PlayAt(SoundId.RayShot, Pos, 1f, 1f);    // пронзающий луч
            // крит — отдельным событием OnCrit (случайный крит, не триггерный пассив)
        }

        void OnNoLight()
        {
            if (Audio != null) Audio.PlayAt(SoundId.NoLight, Pos, 1f, 1f);
        }

        void OnCrit()
        {
            if (Audio != null) Audio.PlayAt(SoundId.CritProc, Pos, 1f, 1f);
        }

        // --- абилки ---
        void OnCast(AbilityId id)
        {
            if (Audio == null) return;
            // Abilities not listed here make no cast sound.
            switch (id)
            {
                case AbilityId.OrbitingFlames: Audio.PlayAt(SoundId.Orbs, Pos, 1f, 1f); break;
                case AbilityId.Meteor:         Audio.PlayAt(SoundId.MeteorCast, Pos, 1f, 1f); break;
                case AbilityId.FlameTrail:     Audio.PlayAt(SoundId.FlameTrail, Pos, 1f, 1f); break;
                case AbilityId.Phoenix:        Audio.PlayAt(SoundId.Phoenix, Pos, 1f, 1f); break;
                case AbilityId.ChainSpark:     Audio.PlayAt(SoundId.ChainSpark, Pos, 1f, 1f); break;
                case AbilityId.Beacon:         Audio.PlayAt(SoundId.Beacon, Pos, 1f, 1f); break;
                case AbilityId.SolarLance:     Audio.PlayAt(SoundId.SolarLance, Pos, 1f, 1f); break;
            }
        }

        // --- триггерные пассивки ---
        void OnPassiveTriggered(AbilityId id)
        {
            if (Audio == null) return;
            switch (id)
            {
                // MeteorImpact and SecondWindProc go through Play without a position, unlike the
                // other cases, which play at Ember's position.
                case AbilityId.Meteor:     Audio.Play(SoundId.MeteorImpact, 1f, 1f); break;
                case AbilityId.Ignite:     Audio.PlayAt(SoundId.IgniteProc, Pos, 1f, 1f); break;
                case AbilityId.ShadowBurst:   Audio.PlayAt(SoundId.ShadowBurstProc, Pos, 1f, 1f); break;
                case AbilityId.Reflection:    Audio.PlayAt(SoundId.ReflectionProc, Pos, 1f, 1f); break;
                case AbilityId.SecondWind:    Audio.Play(SoundId.SecondWindProc, 1f, 1f); break;
                case AbilityId.FireStep:      // троттлинг, чтобы быстрый бег не зажигал звук
                    // With the default 0.9 s: triggers at 10.0, 10.5 and 11.0 play at 10.0, skip
                    // 10.5 (before 10.9), and play again at 11.0.
                    if (Time.time >= nextFireStepSound) { nextFireStepSound = Time.time + fireStepSoundInterval; Audio.PlayAt(SoundId.FireStepProc, Pos, 1f, 1f); }
                    break;
                    // CriticalFire/LightLeech/Magnet — без звука.
            }
        }

        void OnAbility(int id)
        {
            if (Audio == null) return;
            // Only ids 1, 2, 5 and 6 play a sound; any other id is ignored.
            switch (id)
            {
                case 1: Audio.PlayAt(SoundId.SolarBurst, Pos, 1f, 1f); break;
                case 2: Audio.PlayAt(SoundId.BlazeDash, Pos, 1f, 1f); break;
                case 5: Audio.PlayAt(SoundId.FireNova, Pos, 1f, 1f); break;
                case 6: Audio.PlayAt(SoundId.ShieldBreak, Pos, 1f, 1f); break; // щит поглотил урон
            }
        }

        void OnAbilitiesChanged()
        {
            if (abilities == null) return;
            // A rise in charges plays ShieldUp, while a drop only updates the cache. The cache is
            // updated even when audio is missing, so no stale count carries over.
            int now = abilities.ShieldCharges;
            if (now > lastShieldCharges && Audio != null) Audio.PlayAt(SoundId.ShieldUp, Pos, 1f, 1f);
            lastShieldCharges = now;
        }

        // --- урон / прогресс / выбор ---
        void OnHurt(float amount)
        {
            // Zero or negative damage is silent. The third argument grows with damage: 5 gives
            // 0.85, and from about 16.7 it is capped at 1.2.
            if (amount > 0f && Audio != null) Audio.PlayAt(SoundId.PlayerHurt, Pos, Mathf.Clamp(0.7f + amount * 0.03f, 0.7f, 1.2f), 1f);
        }

        void OnLevelUp(int level)
        {
            // Level-up and upgrade-pick sounds are played without a world position.
            if (Audio != null) Audio.Play(SoundId.LevelUp, 1f, 1f);
        }

        void OnUpgrade(UpgradeManager.Offer offer)
        {
            if (Audio != null) Audio.Play(SoundId.UpgradePick, 1f, 1f);
        }

        void OnPickup(Pickup p)
        {
            // A null pickup is ignored. Otherwise the sound plays at the pickup's position, not at
            // Ember's.
            if (Audio == null || p == null) return;
            switch (p.Type)
            {
                case PickupType.XP:
                    Audio.PlayAt(SoundId.XpPickup, p.transform.position, 1f, 1f);
                    break;
                case PickupType.LightSource:
                    Audio.PlayAt(SoundId.LightSourcePickup, p.transform.position, 1f, 1f);
                    break;
                case PickupType.EliteSpark:
                    // EliteSpark reuses the SparkPickup sound with different arguments; the
                    // default branch covers every other pickup type.
                    Audio.PlayAt(SoundId.SparkPickup, p.transform.position, 1.2f, 0.85f);
                    break;
                default:
                    Audio.PlayAt(SoundId.SparkPickup, p.transform.position, 1f, 1f);
                    break;
            }
        }

        // --- сердцебиение при низком свете ---
        void Update()
        {
            GameManager gm = GameManager.Instance;
            // The heartbeat is off when a reference is missing, the game is not playing, or the
            // light is fully depleted.
            if (emberLight == null || Audio == null || gm == null || !gm.IsPlaying || emberLight.IsDepleted)
            {
                heartbeatTimer = 0f;
                return;
            }

            float n = emberLight.Normalized;
            // At or above the threshold the timer is zeroed, so the next dip below it beats at
            // once.
            if (n >= heartbeatThreshold)
            {
                heartbeatTimer = 0f;
                return;
            }

            heartbeatTimer -= Time.deltaTime;
            // Waits until the countdown runs out before the next beat.
            if (heartbeatTimer > 0f) return;

            // чем меньше света — тем чаще и громче стук
            float t = Mathf.InverseLerp(heartbeatThreshold, 0f, n);
            // With threshold 0.1 and light 0.05, t is 0.5, giving a 0.8 s gap and a third argument
            // of 0.875. At zero light they become 0.55 s and 1.0.
            heartbeatTimer = Mathf.Lerp(heartbeatSlowInterval, heartbeatFastInterval, t);
            Audio.Play(SoundId.Heartbeat, Mathf.Lerp(0.75f, 1f, t), 1f);
        }
    }
}
