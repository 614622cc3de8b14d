/*
 * Runs the player's abilities: two input-bound slots that fire purchasable actives, combat actives
 * (burst and dash), slot-gated passives, and the upgrade-unlocked nova and shield. Awake resolves
 * sibling components, loads the slot loadout, sets every power multiplier to 1 and builds the orb
 * and beacon objects. OnEnable hooks input, projectile, enemy and health events. Each frame Update
 * counts down cooldowns and then advances orbs, meteors, trail, beacon, lance, fire patches and
 * passives, while FixedUpdate burns enemies along the dash path. The per-id arrays power, extra
 * and cd and the scratch list buffer are shared by all of these paths, and every area query fills
 * buffer before it deals damage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Firewall.Combat;
using Firewall.Core;
using Firewall.Enemies;
using Firewall.Systems;

namespace Firewall.Player
{
    /// <summary>
    /// Способности света: покупные активные 1 и 2, две боевые и
    /// четыре entitlement-способности магазина.
    /// </summary>
    public class EmberAbilities : MonoBehaviour
    {
        /// <summary>Активная способность применена (после оплаты и отката).</summary>
        public event Action<AbilityId> OnAbilityCast;

        /// <summary>
        /// Each config supplies the cooldown and cost that MaxCooldown and BaseCost hand out by id;
        /// damage-type numbers are multiplied at use by power[id] through P, and several sizes or
        /// durations also add extra[id] through X.
        /// </summary>
        [Header("Покупные активные")]
        [SerializeField] private OrbsConfig orbsCfg = new OrbsConfig();
        [SerializeField] private MeteorConfig meteorCfg = new MeteorConfig();
        [SerializeField] private TrailConfig trailCfg = new TrailConfig();
        [SerializeField] private PhoenixConfig phoenixCfg = new PhoenixConfig();
        [SerializeField] private ChainConfig chainCfg = new ChainConfig();
        [SerializeField] private BeaconConfig beaconCfg = new BeaconConfig();
        [SerializeField] private LanceConfig lanceCfg = new LanceConfig();

        [Header("Эффекты покупных способностей")]
        [Tooltip("Светящийся материал сфер")]
        [SerializeField] private Material orbMaterial;
        /// <summary>
        /// Pooled disc used twice: as the meteor's impact warning sized to the blast radius, and by
        /// AddPatch as the visible footprint of every ground fire patch.
        /// </summary>
        [SerializeField] private RingEffect discPrefab;
        [SerializeField] private BeamEffect beamPrefab;
        /// <summary>
        /// Spawned by SpawnHitFx on each chain jump, each ignite tick and each fire step; when the
        /// prefab is unassigned nothing is spawned.
        /// </summary>
        [SerializeField] private GameObject hitFxPrefab;

        /// <summary>
        /// Orb count is this base plus round(extra), capped by the 8-entry orb pool; orbitSpeed is
        /// in degrees per second and hitInterval limits how often any one enemy is hit, however
        /// many orbs touch it.
        /// </summary>
        [Serializable] public class OrbsConfig
        {
            public int count = 3; public float damage = 12f; public float orbitRadius = 2.3f;
            public float orbitSpeed = 220f; public float duration = 6f;
            public float hitInterval = 0.5f; public float hitRadius = 0.65f;
            public float cooldown = 12f; public float cost = 6f;
        }
        /// <summary>
        /// The target search uses searchRadius; the blast rolls between damageMin and damageMax
        /// times power over radius plus extra; the burning patch left behind uses burnTime and
        /// burnDps.
        /// </summary>
        [Serializable] public class MeteorConfig
        {
            public float damageMin = 60f; public float damageMax = 90f; public float radius = 4.2f;
            public float delay = 0.8f; public float searchRadius = 12f;
            public float burnTime = 3f; public float burnDps = 14f;
            public float cooldown = 14f; public float cost = 10f;
        }
        /// <summary>
        /// While active, a patch is dropped on the first frame and then every dropInterval, so a 5
        /// s trail at 0.25 s leaves about 21 patches, each living patchLife seconds; speedBonus is
        /// added to move speed once and taken back on expiry.
        /// </summary>
        [Serializable] public class TrailConfig
        {
            public float duration = 5f; public float dropInterval = 0.25f; public float patchLife = 3f;
            public float patchRadius = 1.3f; public float dps = 18f;
            public float speedBonus = 0.20f; public float cooldown = 14f; public float cost = 6f;
        }
        /// <summary>
        /// Restore is a fraction of maximum light, scaled by power; cost defaults to 0, so
        /// TryExtraActive casts Phoenix without spending, and its cooldown is shortened by
        /// PhoenixCooldownMult.
        /// </summary>
        [Serializable] public class PhoenixConfig
        {
            [Range(0f, 1f)] public float restore = 0.30f;
            public float invulnerability = 2.5f; public float radius = 5.5f; public float damage = 35f;
            public float cooldown = 60f; public float cost;
        }
        /// <summary>
        /// Each jump multiplies damage by falloff: with the defaults the six hits deal 24, 21.6,
        /// 19.44, 17.5, 15.75 and 14.17 before power. range finds the first target, jumpRange each
        /// following one.
        /// </summary>
        [Serializable] public class ChainConfig
        {
            public float damage = 24f; public float range = 10f;
            public float jumpRange = 5f; public float falloff = 0.9f;
            public int jumps = 6; public float cooldown = 6f; public float cost = 5f;
        }
        /// <summary>
        /// regen is light per second restored while the player stands inside radius; dps is added
        /// on top of patch damage for enemies inside the same radius.
        /// </summary>
        [Serializable] public class BeaconConfig
        {
            public float duration = 12f; public float radius = 5f;
            public float regen = 3f; public float dps = 16f;
            public float cooldown = 25f; public float cost = 8f;
        }
        /// <summary>
        /// turns full rotations spread over duration: 1.5 turns in 3 s sweeps 180 degrees per
        /// second; length grows with extra through LanceLength.
        /// </summary>
        [Serializable] public class LanceConfig
        {
            public float duration = 3f; public float length = 8f; public float width = 0.9f;
            public float turns = 1.5f; public float dps = 70f; public float cooldown = 16f; public float cost = 9f;
        }

        /// <summary>
        /// Tuning for the passives; each one acts only while its id sits in a slot, as tested by
        /// Has.
        /// </summary>
        [Header("Покупные пассивные")]
        [SerializeField] private PassiveConfig passive = new PassiveConfig();

        [Serializable] public class PassiveConfig
        {
            [Header("Поджог")]
            [Range(0f, 1f)] public float igniteChance = 0.3f;
            public float igniteDps = 10f; public float igniteTime = 3f;
            [Header("Взрывные тени")]
            [Range(0f, 1f)] public float shadowBurstChance = 0.2f;
            public float shadowBurstDamage = 20f; public float shadowBurstRadius = 2.5f;
            [Header("Критический огонь")]
            [Range(0f, 1f)] public float critChance = 0.15f;
            public float critMultiplier = 2f;
            [Header("Вампиризм света")]
            [Range(0f, 1f)] public float leechFraction = 0.03f;
            public float leechMaxPerSecond = 2f;
            [Header("Отражение")]
            public float reflectionDamage = 18f, reflectionRadius = 3.5f, reflectionCooldown = 1f;
            [Header("Второе дыхание")]
            [Range(0f, 1f)] public float secondWindRestore = 0.30f;
            public float secondWindInvulnerability = 2.5f;
            [Header("Магнит")]
            public float magnetBonus = 1.0f;
            [Header("Огненная поступь")]
            [Tooltip("Шаг следа, м; урон — в секунду, пока враг стоит в огне; время горения пятна, с")]
            public float stepDistance = 1.6f, stepDamage = 10f,
                stepRadius = 1.4f, stepBurnTime = 3f;
        }

        /// <summary>
        /// Ground fire area. It is a struct stored by value in patches, so a changed copy must be
        /// written back into the list.
        /// </summary>
        private struct Patch
        {
            public Vector3 pos;
            public float radius;
            public float life;
            public float dps;
        }

        /// <summary>
        /// Meteor whose impact is pending; timer counts down to the blast and is written back each
        /// frame the same way as Patch.
        /// </summary>
        private struct PendingMeteor
        {
            public Vector3 pos;
            public float timer;
        }

        /// <summary>
        /// All fire patches from the trail, meteor impacts and fire steps live here; UpdatePatches
        /// ages them and applies only the strongest patch touching an enemy.
        /// </summary>
        private readonly List<Patch> patches = new List<Patch>(64);
        private readonly List<PendingMeteor> meteors = new List<PendingMeteor>(4);
        /// <summary>
        /// Time.time of each enemy's last orb hit; CastOrbs clears it so a fresh cast can hit at
        /// once.
        /// </summary>
        private readonly Dictionary<EnemyController, float> orbLastHit = new Dictionary<EnemyController, float>();
        /// <summary>
        /// Enemies already struck by the current chain, so no jump returns to a previous target.
        /// </summary>
        private readonly HashSet<EnemyController> chainHit = new HashSet<EnemyController>();
        /// <summary>
        /// Seconds of burning left per ignited enemy. burnKeys holds a copy of the keys so entries
        /// can be changed or removed while the tick walks them.
        /// </summary>
        private readonly Dictionary<EnemyHealth, float> burning = new Dictionary<EnemyHealth, float>();
        private readonly List<EnemyHealth> burnKeys = new List<EnemyHealth>(64);
        /// <summary>
        /// Death positions awaiting a shadow burst; OnEnemyDied caps the queue at 12 and
        /// UpdatePassives drains at most four per frame.
        /// </summary>
        private readonly Queue<Vector3> shadowBursts = new Queue<Vector3>();
        /// <summary>
        /// Fixed pool of eight sphere transforms made in AwakeExtras; its length caps the orb count
        /// everywhere.
        /// </summary>
        private Transform[] orbs;
        private float orbTime, orbAngle;
        private float trailTime, trailDrop;
        private bool trailSpeedApplied;
        private float beaconTime, beaconPulse;
        private Vector3 beaconPos;
        private Light beaconLight;
        private float lanceTime, lanceAngle;
        private BeamEffect lanceBeam;
        /// <summary>
        /// patchTick spaces patch and beacon damage into 0.4 s steps.
        /// </summary>
        private float patchTick, zoneTick;
        private CameraFollow cameraFollow;
        private float burnTick;
        /// <summary>
        /// Light that leech may still give this second; refilled in UpdatePassives and spent in
        /// OnEnemyDamaged.
        /// </summary>
        private float leechBudget;
        /// <summary>
        /// Distance walked since the last fire step patch, compared against the step distance.
        /// </summary>
        private float stepAccum;
        /// <summary>
        /// Position sampled the previous frame; reset in EnableExtras so enabling does not count
        /// the move since the last frame as walking.
        /// </summary>
        private Vector3 lastStepPos;
        /// <summary>
        /// Set once when Second Wind fires; nothing in this class clears it.
        /// </summary>
        private bool secondWindUsed;
        private bool magnetApplied;

        private static readonly Color FireColor = new Color(1f, 0.45f, 0.1f, 1f);

        /// <summary>
        /// Builds the scene objects the purchasable actives reuse: eight hidden spheres with no
        /// collider and no shadows, whose hits are computed by distance in UpdateOrbs, and an
        /// unparented, disabled point light for the beacon. It also caches the CameraFollow from
        /// the main camera for screen shake. Awake calls it after slots and power are set up.
        /// </summary>
        private void AwakeExtras()
        {
            orbs = new Transform[8];
            for (int i = 0; i < orbs.Length; i++)
            {
                GameObject o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(o.GetComponent<Collider>());
                o.name = "Orb" + i;
                o.transform.localScale = Vector3.one * 0.38f;
                var r = o.GetComponent<Renderer>();
                if (orbMaterial != null) r.sharedMaterial = orbMaterial;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                o.SetActive(false);
                orbs[i] = o.transform;
            }
            var bl = new GameObject("BeaconLight");
            beaconLight = bl.AddComponent<Light>();
            beaconLight.type = LightType.Point;
            beaconLight.color = new Color(1f, 0.65f, 0.30f);
            beaconLight.range = 9f;
            beaconLight.intensity = 6f;
            // A mask of -1 sets every rendering layer bit, so the beacon light affects all
            // rendering layers.
            beaconLight.renderingLayerMask = -1;
            beaconLight.enabled = false;
            var cam = Camera.main;
            if (cam != null) cameraFollow = cam.GetComponent<CameraFollow>();
        }

        /// <summary>
        /// The orbs and the beacon light are standalone objects, not children of this one, so they
        /// have to be destroyed here along with the component.
        /// </summary>
        private void OnDestroy()
        {
            if (orbs != null)
                foreach (var t in orbs)
                    if (t != null) Destroy(t.gameObject);
            if (beaconLight != null) Destroy(beaconLight.gameObject);
        }

        // --- cooldown / стоимость по id ---

        private float MaxCooldown(AbilityId id)
        {
            // Full cooldown per id, used to start cd and to normalise Cooldown01. Reflection is
            // listed so its passive cooldown shows the same way; any other id gives 0, which
            // Cooldown01 treats as having no cooldown.
            switch (id)
            {
                case AbilityId.OrbitingFlames: return orbsCfg.cooldown;
                case AbilityId.Meteor: return meteorCfg.cooldown;
                case AbilityId.FlameTrail: return trailCfg.cooldown;
                case AbilityId.Phoenix: return phoenixCfg.cooldown * PhoenixCooldownMult;
                case AbilityId.ChainSpark: return chainCfg.cooldown;
                case AbilityId.Beacon: return beaconCfg.cooldown;
                case AbilityId.SolarLance: return lanceCfg.cooldown;
                case AbilityId.Reflection: return reflectionCooldown;
                default: return 0f;
            }
        }

        /// <summary>
        /// extra[Phoenix] is a percent reduction: 25 gives 0.75 and a 45 s cooldown from 60. The
        /// floor of 0.4 keeps it at least 24 s.
        /// </summary>
        private float PhoenixCooldownMult => Mathf.Max(0.4f, 1f - extra[(int)AbilityId.Phoenix] / 100f);

        private float BaseCost(AbilityId id)
        {
            // Unlisted ids cost nothing; Phoenix's configured cost is 0 by default.
            switch (id)
            {
                case AbilityId.OrbitingFlames: return orbsCfg.cost;
                case AbilityId.Meteor: return meteorCfg.cost;
                case AbilityId.FlameTrail: return trailCfg.cost;
                case AbilityId.Phoenix: return phoenixCfg.cost;
                case AbilityId.ChainSpark: return chainCfg.cost;
                case AbilityId.Beacon: return beaconCfg.cost;
                case AbilityId.SolarLance: return lanceCfg.cost;
                default: return 0f;
            }
        }

        /// <summary>
        /// Common path for every purchasable active: gate on play state, slot activity and
        /// cooldown; spend light; run the cast; refund if the cast found no use; then start the
        /// cooldown and raise OnAbilityCast. The cooldown and the event happen only after a
        /// successful cast.
        /// </summary>
        private bool TryExtraActive(AbilityId id)
        {
            if (!CanAct || !Abilities.IsActive(id) || cd[(int)id] > 0f) return false;
            if (emberLight == null) return false;
            float cost = BaseCost(id);
            // A zero cost skips spending entirely, so Phoenix casts even when no light is left.
            if (cost > 0f && !emberLight.TrySpend(cost)) return false;

            bool ok;
            switch (id)
            {
                case AbilityId.OrbitingFlames: ok = CastOrbs(); break;
                case AbilityId.Meteor: ok = CastMeteor(); break;
                case AbilityId.FlameTrail: ok = CastTrail(); break;
                case AbilityId.Phoenix: ok = CastPhoenix(); break;
                case AbilityId.ChainSpark: ok = CastChain(); break;
                case AbilityId.Beacon: ok = CastBeacon(); break;
                case AbilityId.SolarLance: ok = CastLance(); break;
                default: ok = false; break;
            }

            // Among the casts here, only Meteor (no qualifying enemy in search range) and
            // ChainSpark (no enemy within range) can fail. The refund passes GetCost(cost), the
            // same adjusted figure RealCost shows.
            if (!ok)
            {
                if (cost > 0f) emberLight.Restore(emberLight.GetCost(cost), false);
                return false;
            }
            // MaxCooldown is read at cast time, so a Phoenix cooldown reduction bought later
            // affects only later casts.
            cd[(int)id] = MaxCooldown(id);
            OnAbilityCast?.Invoke(id);
            return true;
        }

        // --- уровни и параметры для UI ---

        private float P(AbilityId id) => power[(int)id];
        private float X(AbilityId id) => extra[(int)id];

        /// <summary>
        /// Applies one upgrade step from percent inputs. Ignite, ShadowBurst and CriticalFire add
        /// primary as percent points of chance and secondary as percent of power; SecondWind adds
        /// restore fraction; Magnet goes straight into pickup radius; FireStep raises power and
        /// shortens step spacing up to 60 percent. Every other id adds primary percent to power and
        /// secondary unscaled to extra: Empower(Meteor, 20, 0.5) makes power 1.2 and the blast
        /// radius 0.5 m larger.
        /// </summary>
        public void Empower(AbilityId id, float primary, float secondary)
        {
            int i = (int)id;
            switch (id)
            {
                case AbilityId.Ignite:
                case AbilityId.ShadowBurst:
                case AbilityId.CriticalFire: extra[i] += primary / 100f; power[i] += secondary / 100f; break;
                case AbilityId.SecondWind: extra[i] += primary / 100f; break;
                case AbilityId.Magnet: if (stats != null) stats.AddPercent(StatType.PickupRadius, primary / 100f); break;
                case AbilityId.FireStep: power[i] += primary / 100f; extra[i] = Mathf.Min(0.6f, extra[i] + secondary / 100f); break;
                default: power[i] += primary / 100f; extra[i] += secondary; break;
            }
            OnAbilitiesChanged?.Invoke();
        }

        /// <summary>Цифры одной активной через живые множители: урон, откат уже с фениксом, цена с ×/* верностью.</summary>
        public void ActiveInfo(AbilityId id, out float damage, out float cooldown, out float cost)
        {
            // The cooldown already includes the Phoenix multiplier and the cost passes through
            // RealCost, so the figures match what a cast would use.
            cooldown = MaxCooldown(id);
            cost = RealCost(BaseCost(id));
            float p = P(id);
            switch (id)
            {
                case AbilityId.OrbitingFlames: damage = orbsCfg.damage * p; return;
                // The midpoint of the random range: (60 + 90) × 0.5 = 75 at power 1.
                case AbilityId.Meteor: damage = (meteorCfg.damageMin + meteorCfg.damageMax) * 0.5f * p; return;
                case AbilityId.FlameTrail: damage = trailCfg.dps * p; return;
                case AbilityId.Phoenix: damage = phoenixCfg.damage * p; return;
                case AbilityId.ChainSpark: damage = chainCfg.damage * p; return;
                case AbilityId.Beacon: damage = beaconCfg.dps * p; return;
                case AbilityId.SolarLance: damage = lanceCfg.dps * p; return;
                default: damage = 0f; return;
            }
        }

        /// <summary>Полные размеры активной для карточки-подробностей: урон, радиус, время, длительность, меткой — от чего считается множитель.</summary>
        public struct ActiveDetails { public float damage, damageMax, radius, duration, count, rate, extra; }

        /// <summary>
        /// Fills only the fields that matter for each id and leaves the rest 0; several fields
        /// carry a different meaning per id, as noted on the lines below.
        /// </summary>
        public ActiveDetails Details(AbilityId id)
        {
            ActiveDetails d = new ActiveDetails();
            float p = P(id);
            switch (id)
            {
                case AbilityId.OrbitingFlames:
                    // Same formula as UpdateOrbs, so the card matches the number of orbs actually
                    // shown.
                    d.count = Mathf.Min(orbs != null ? orbs.Length : 8, orbsCfg.count + Mathf.RoundToInt(X(id)));
                    d.damage = orbsCfg.damage * p;
                    d.duration = orbsCfg.duration;
                    d.rate = orbsCfg.hitInterval; // интервал удара сферы по этому же врагу
                    d.radius = orbsCfg.orbitRadius;
                    break;
                case AbilityId.Meteor:
                    d.damage = meteorCfg.damageMin * p;
                    d.damageMax = meteorCfg.damageMax * p;
                    d.radius = meteorCfg.radius + X(id);
                    d.extra = meteorCfg.delay; // задержка падения
                    d.duration = meteorCfg.burnTime; // горящее пятно
                    d.rate = meteorCfg.burnDps * p; // огонь в секунду
                    break;
                case AbilityId.FlameTrail:
                    d.duration = trailCfg.duration + X(id);
                    d.extra = trailCfg.speedBonus; // бонус скорости
                    d.rate = trailCfg.dps * p;
                    d.count = trailCfg.patchLife; // гаснет пятно через
                    break;
                case AbilityId.Phoenix:
                    d.extra = phoenixCfg.restore * p; // доля верности
                    // extra holds the fraction and rate turns it into light: with maximum light
                    // 100, restore 0.30 and power 1 the card shows 30.
                    d.rate = emberLight != null ? emberLight.Max * d.extra : 0f; // сколько она даёт по запасу
                    d.duration = phoenixCfg.invulnerability;
                    d.damage = phoenixCfg.damage * p;
                    d.radius = phoenixCfg.radius;
                    break;
                case AbilityId.ChainSpark:
                    d.damage = chainCfg.damage * p; // первый удар
                    d.count = chainCfg.jumps + Mathf.RoundToInt(X(id)); // прыжков всего
                    // Stored as the loss per jump: falloff 0.9 shows as 0.1, that is 10 percent.
                    d.extra = 1f - chainCfg.falloff; // затухание за прыжок
                    d.radius = chainCfg.range; // дальность первого
                    break;
                case AbilityId.Beacon:
                    d.duration = beaconCfg.duration + X(id);
                    d.radius = beaconCfg.radius;
                    d.rate = beaconCfg.regen * p; // верности в секунду
                    d.damage = beaconCfg.dps * p; // огня в секунду врагам
                    break;
                case AbilityId.SolarLance:
                    d.duration = lanceCfg.duration;
                    // The radius field carries the beam length including extra.
                    d.radius = LanceLength;
                    d.count = lanceCfg.turns;
                    d.damage = lanceCfg.dps * p;
                    break;
            }
            return d;
        }

        // --- касты ---

        private bool CastOrbs()
        {
            // Resetting the timer on a recast extends the orbit instead of stacking a second set,
            // and clearing the hit times lets every enemy be hit at once.
            orbTime = orbsCfg.duration;
            orbLastHit.Clear();
            return true;
        }

        private bool CastMeteor()
        {
            // Aims at the densest spot: among up to 40 qualifying enemies within searchRadius on
            // the ground plane, it picks the one with the most registry entries within 3 m (9 is 3
            // squared), counting itself. Enemies with tier 0 or less are never targets; on a tie
            // the earlier enemy in the list wins.
            var list = EnemyRegistry.ActiveEnemies;
            Vector3 me = transform.position;
            float radius = meteorCfg.searchRadius;
            EnemyController best = null;
            int bestCount = -1;
            int considered = 0;
            // The 40-candidate cap bounds the nested loop at 40 times the registry size.
            for (int i = 0; i < list.Count && considered < 40; i++)
            {
                EnemyController e = list[i];
                if (!e.IsAlive || e.Data == null || e.Data.tier <= 0) continue;
                Vector3 d0 = e.Position - me; d0.y = 0f;
                if (d0.sqrMagnitude > radius * radius) continue;
                considered++;
                int count = 0;
                for (int k = 0; k < list.Count; k++)
                {
                    Vector3 dk = list[k].Position - e.Position; dk.y = 0f;
                    if (dk.sqrMagnitude < 9f) count++; // кластер в ~3 м
                }
                if (count > bestCount) { bestCount = count; best = e; }
            }
            if (best == null) return false;
            Vector3 target = best.Position; target.y = 0f;
            // Height is dropped so the blast and its patch sit on the ground; UpdateMeteors
            // applies damage once the delay has passed.
            meteors.Add(new PendingMeteor { pos = target, timer = meteorCfg.delay });
            float r = meteorCfg.radius + X(AbilityId.Meteor);
            // The warning disc matches the blast radius and lasts exactly the fall delay.
            if (discPrefab != null && ObjectPool.Instance != null)
                ObjectPool.Instance.Get(discPrefab, target + Vector3.up * 0.06f, Quaternion.identity)
                    .Play(r, new Color(1f, 0.25f, 0.05f, 0.55f), meteorCfg.delay, r * 0.20f);
            return true;
        }

        /// <summary>
        /// A recast while active restarts the timer, and trailSpeedApplied keeps the speed bonus
        /// from being added a second time.
        /// </summary>
        private bool CastTrail()
        {
            trailTime = trailCfg.duration + X(AbilityId.FlameTrail);
            trailDrop = 0f;
            if (!trailSpeedApplied && stats != null)
            {
                stats.AddPercent(StatType.MoveSpeed, trailCfg.speedBonus);
                trailSpeedApplied = true;
            }
            // The trail shares this particle system with the dash; UpdateTrail avoids stopping it
            // while a dash is running.
            if (dashTrail != null) dashTrail.Play();
            return true;
        }

        /// <summary>
        /// Instant effect: restores a fraction of maximum light, grants invulnerability, blasts
        /// nearby enemies, plays a ring, particles and camera shake. It always reports success.
        /// </summary>
        private bool CastPhoenix()
        {
            float p = P(AbilityId.Phoenix);
            emberLight.Restore(emberLight.Max * phoenixCfg.restore * p, true);
            health.GrantInvulnerability(phoenixCfg.invulnerability);
            // Passing the same min and max gives a fixed amount: 35 × power to every enemy in 5.5
            // m.
            DamageInRadius(transform.position, phoenixCfg.radius, phoenixCfg.damage * p, phoenixCfg.damage * p);
            PlayRing(phoenixCfg.radius, new Color(1f, 0.75f, 0.3f, 1f) * 3f, 0.5f);
            if (burstParticlesPrefab != null && ObjectPool.Instance != null)
                ObjectPool.Instance.Get(burstParticlesPrefab, transform.position + Vector3.up * 0.6f, Quaternion.identity);
            if (cameraFollow != null) cameraFollow.AddTrauma(0.35f);
            return true;
        }

        /// <summary>
        /// The first target is the nearest living enemy within range; each later one is the nearest
        /// unhit enemy within jumpRange of the last one struck, and the chain stops early when none
        /// is found. Beams run from the player to the first target and then from target to target.
        /// </summary>
        private bool CastChain()
        {
            Vector3 origin = transform.position;
            EnemyController prev = Nearest(origin, chainCfg.range, null);
            if (prev == null) return false;
            chainHit.Clear();
            float dmg = chainCfg.damage * P(AbilityId.ChainSpark);
            // Rounded extra adds jumps; the count includes the first hit.
            int jumps = chainCfg.jumps + Mathf.RoundToInt(X(AbilityId.ChainSpark));
            for (int n = 0; n < jumps && prev != null; n++)
            {
                chainHit.Add(prev);
                Vector3 p1 = prev.Position;
                PlayBeam(origin, p1, 0.35f, new Color(1f, 0.85f, 0.4f, 1f) * 2.5f, 0.25f);
                prev.Health.TakeDamage(dmg, gameObject);
                SpawnHitFx(p1);
                dmg *= chainCfg.falloff;
                origin = p1;
                prev = Nearest(origin, chainCfg.jumpRange, chainHit);
            }
            return true;
        }

        private bool CastBeacon()
        {
            // Fixed at the cast point on the ground; the beacon does not follow the player, and
            // its light hangs 2.2 m above.
            beaconPos = transform.position; beaconPos.y = 0f;
            beaconTime = beaconCfg.duration + X(AbilityId.Beacon);
            beaconPulse = 0f;
            beaconLight.transform.position = beaconPos + Vector3.up * 2.2f;
            beaconLight.enabled = true;
            return true;
        }

        /// <summary>
        /// The sweep starts along the player's current facing and turns from there; the pooled beam
        /// is kept so UpdateLance can re-pose it every frame.
        /// </summary>
        private bool CastLance()
        {
            lanceTime = lanceCfg.duration;
            lanceAngle = transform.eulerAngles.y;
            if (beamPrefab != null && ObjectPool.Instance != null)
            {
                lanceBeam = ObjectPool.Instance.Get(beamPrefab, transform.position, Quaternion.identity);
                lanceBeam.Play(transform.position, transform.forward, LanceLength, lanceCfg.width,
                    new Color(1f, 0.85f, 0.45f, 1f) * 3f, lanceCfg.duration);
            }
            return true;
        }

        private float LanceLength => lanceCfg.length + X(AbilityId.SolarLance);

        // --- обновление во времени ---

        private void UpdateExtras(float dt)
        {
            // Meteors and the trail may add patches this frame before UpdatePatches ticks them,
            // and UpdatePassives runs last so bursts and burns see the frame's earlier damage.
            UpdateOrbs(dt);
            UpdateMeteors(dt);
            UpdateTrail(dt);
            UpdateBeacon(dt);
            UpdateLance(dt);
            UpdatePatches(dt);
            UpdatePassives(dt);
        }

        /// <summary>
        /// Shows the active orbs, spins them around the player, and hits each touching enemy at
        /// most once per hitInterval.
        /// </summary>
        private void UpdateOrbs(float dt)
        {
            // Recomputed every frame, so an Empower during a cast changes the orb count
            // immediately.
            int count = Mathf.Min(orbs.Length, orbsCfg.count + Mathf.RoundToInt(X(AbilityId.OrbitingFlames)));
            bool active = orbTime > 0f;
            // SetActive is called only where the wanted state differs; all orbs are hidden once
            // the timer runs out.
            for (int i = 0; i < orbs.Length; i++)
                if (orbs[i].gameObject.activeSelf != (active && i < count))
                    orbs[i].gameObject.SetActive(active && i < count);
            if (!active) return;

            orbTime -= dt;
            // The angle keeps accumulating in degrees and is converted to radians just below.
            orbAngle += orbsCfg.orbitSpeed * dt;
            float angle0 = orbAngle * Mathf.Deg2Rad;
            Vector3 center = transform.position + Vector3.up * 0.7f;
            for (int i = 0; i < count; i++)
            {
                // Orbs are spaced evenly: with 3 orbs each is 120 degrees from the next.
                float a = angle0 + i * (360f / count) * Mathf.Deg2Rad;
                // The whole offset is scaled by orbitRadius, so the vertical bob of 0.15 becomes
                // about 0.35 m at the default 2.3 m radius.
                orbs[i].position = center + new Vector3(Mathf.Cos(a), 0.15f * Mathf.Sin(Time.time * 4f + i), Mathf.Sin(a))
                                   * orbsCfg.orbitRadius;
            }

            float dmg = orbsCfg.damage * P(AbilityId.OrbitingFlames);
            float now = Time.time;
            var list = EnemyRegistry.ActiveEnemies;
            buffer.Clear();
            for (int n = 0; n < list.Count; n++)
            {
                EnemyController e = list[n];
                if (!e.IsAlive) continue;
                float last;
                // Per-enemy rate limit shared by all orbs: an enemy hit at time 10.0 is skipped
                // until 10.5 with the default interval.
                if (orbLastHit.TryGetValue(e, out last) && now - last < orbsCfg.hitInterval) continue;
                float r = orbsCfg.hitRadius + e.BodyRadius;
                for (int i = 0; i < count; i++)
                {
                    Vector3 d = e.Position - orbs[i].position; d.y = 0f;
                    if (d.sqrMagnitude > r * r) continue;
                    buffer.Add(e);
                    break;
                }
            }
            // Enemies are gathered first and then stamped and damaged, so each is hit once per
            // frame even if several orbs overlap it.
            foreach (EnemyController e in buffer)
            {
                orbLastHit[e] = now;
                e.Health.TakeDamage(dmg, gameObject);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next meteor; the struct copy is written
        /// back while it is still falling.
        /// </summary>
        private void UpdateMeteors(float dt)
        {
            for (int i = meteors.Count - 1; i >= 0; i--)
            {
                PendingMeteor m = meteors[i];
                m.timer -= dt;
                if (m.timer > 0f) { meteors[i] = m; continue; }
                meteors.RemoveAt(i);

                // Power and radius are read at impact, not at cast, so an upgrade taken during the
                // fall applies.
                float p = P(AbilityId.Meteor);
                float r = meteorCfg.radius + X(AbilityId.Meteor);
                DamageInRadius(m.pos, r, meteorCfg.damageMin * p, meteorCfg.damageMax * p);
                PlayRingAt(m.pos, r * 1.15f, new Color(1f, 0.5f, 0.1f, 1f) * 3.5f, 0.45f, 0f);
                if (burstParticlesPrefab != null && ObjectPool.Instance != null)
                    ObjectPool.Instance.Get(burstParticlesPrefab, m.pos + Vector3.up * 0.5f, Quaternion.identity);
                // The patch covers 80 percent of the blast: 4.2 m gives 3.36 m, burning 14 × power
                // per second for 3 s.
                AddPatch(m.pos, r * 0.80f, meteorCfg.burnTime, meteorCfg.burnDps * p);
                if (cameraFollow != null) cameraFollow.AddTrauma(0.30f);
                // Signals the delayed part of the meteor through the passive event rather than
                // OnAbilityCast.
                OnPassiveTriggered?.Invoke(AbilityId.Meteor);
            }
        }

        private void UpdateTrail(float dt)
        {
            // On expiry the speed bonus is taken back exactly once, and the particles stop unless
            // a dash is still using them.
            if (trailTime <= 0f)
            {
                if (trailSpeedApplied && stats != null)
                {
                    stats.AddPercent(StatType.MoveSpeed, -trailCfg.speedBonus);
                    trailSpeedApplied = false;
                    if (dashTrail != null && (controller == null || !controller.IsDashing))
                        dashTrail.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                return;
            }
            trailTime -= dt;
            trailDrop -= dt;
            // Drop timer: the first frame of a cast has trailDrop 0, so a patch appears
            // immediately and then every dropInterval.
            if (trailDrop > 0f) return;
            trailDrop = trailCfg.dropInterval;
            Vector3 p = transform.position; p.y = 0f;
            AddPatch(p, trailCfg.patchRadius, trailCfg.patchLife, trailCfg.dps * P(AbilityId.FlameTrail));
        }

        /// <summary>
        /// While active, the light fades over the final second (Clamp01 of the time left) and
        /// flickers between 85 and 100 percent of 6. Light is restored at regen × power per second
        /// only while the player stands inside the radius, and a ring pulses once per second,
        /// growing from 92 percent of the radius.
        /// </summary>
        private void UpdateBeacon(float dt)
        {
            if (beaconTime <= 0f)
            {
                if (beaconLight != null && beaconLight.enabled) beaconLight.enabled = false;
                return;
            }
            beaconTime -= dt;
            float p = P(AbilityId.Beacon);
            beaconLight.intensity = 6f * Mathf.Clamp01(beaconTime) * (0.85f + 0.15f * Mathf.Sin(Time.time * 7f));
            Vector3 d = transform.position - beaconPos; d.y = 0f;
            if (d.sqrMagnitude <= beaconCfg.radius * beaconCfg.radius)
                emberLight.Restore(beaconCfg.regen * p * dt, false);

            beaconPulse -= dt;
            if (beaconPulse <= 0f)
            {
                beaconPulse = 1f;
                PlayRingAt(beaconPos, beaconCfg.radius, new Color(1f, 0.6f, 0.2f, 0.9f) * 1.6f, 1f, beaconCfg.radius * 0.92f);
            }
        }

        /// <summary>Маяк покрывает точку в своём радиусе — меньше урона от тьмы (см. Brazier.ExtraCover).</summary>
        private bool BeaconCovers(Vector3 pos)
        {
            // Installed as Brazier.ExtraCover in EnableExtras; true only while the beacon runs and
            // the point lies within its radius on the ground plane.
            if (beaconTime <= 0f) return false;
            Vector3 d = pos - beaconPos; d.y = 0f;
            return d.sqrMagnitude <= beaconCfg.radius * beaconCfg.radius;
        }

        /// <summary>
        /// Turns the beam at 360 × turns / duration degrees per second around the player's current
        /// position and damages everything inside the rectangle it covers.
        /// </summary>
        private void UpdateLance(float dt)
        {
            if (lanceTime <= 0f) return;
            lanceTime -= dt;
            lanceAngle += 360f * lanceCfg.turns / lanceCfg.duration * dt;
            Vector3 dir = Quaternion.Euler(0f, lanceAngle, 0f) * Vector3.forward;
            Vector3 origin = transform.position;
            float len = LanceLength;
            if (lanceBeam != null) lanceBeam.SetPose(origin, dir, len, lanceCfg.width);
            // The beam was given the full duration when it was played, so on the last frame the
            // reference is only dropped.
            if (lanceTime <= 0f) lanceBeam = null;

            // Damage per frame is dps × dt × 4, so an enemy that stays inside takes four times the
            // listed dps: 70 × 4 = 280 per second at power 1.
            float dps = lanceCfg.dps * P(AbilityId.SolarLance) * dt * 4f;
            var list = EnemyRegistry.ActiveEnemies;
            buffer.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                EnemyController e = list[i];
                if (!e.IsAlive) continue;
                Vector3 d = e.Position - origin; d.y = 0f;
                // Projection on the beam axis: enemies behind the player or past its length are
                // skipped, and the rest are tested against half the width plus body radius.
                float along = Vector3.Dot(d, dir);
                if (along < 0f || along > len) continue;
                float r = lanceCfg.width * 0.5f + e.BodyRadius;
                if ((d - dir * along).sqrMagnitude > r * r) continue;
                buffer.Add(e);
            }
            foreach (EnemyController e in buffer)
                e.Health.TakeDamage(dps, gameObject);
        }

        /// <summary>
        /// Registers the damage area and spawns its matching disc; callers pass the patch radius,
        /// lifetime and per-second damage.
        /// </summary>
        private void AddPatch(Vector3 pos, float radius, float life, float dps)
        {
            patches.Add(new Patch { pos = pos, radius = radius, life = life, dps = dps });
            if (discPrefab != null && ObjectPool.Instance != null)
                ObjectPool.Instance.Get(discPrefab, pos + Vector3.up * 0.05f, Quaternion.identity)
                    .Play(radius, new Color(1f, 0.35f, 0.05f, 0.5f), life, radius * 0.85f);
        }

        /// <summary>
        /// Ages every patch each frame but deals damage only every 0.4 s, as dps × 0.4, so the
        /// per-second rate holds. Overlapping patches do not stack; the strongest one counts. The
        /// beacon's dps adds on top: 18 from the trail plus 16 from the beacon gives 13.6 per tick.
        /// </summary>
        private void UpdatePatches(float dt)
        {
            for (int i = patches.Count - 1; i >= 0; i--)
            {
                Patch p = patches[i];
                p.life -= dt;
                if (p.life <= 0f) patches.RemoveAt(i);
                else patches[i] = p;
            }

            patchTick -= dt;
            if (patchTick > 0f) return;
            patchTick = 0.4f;
            // The timer is reset before this exit, so the scan is skipped cheaply while nothing is
            // burning.
            if (patches.Count == 0 && beaconTime <= 0f) return;

            var list = EnemyRegistry.ActiveEnemies;
            buffer.Clear();
            // The living enemies are copied first so damage dealt in the loop does not walk the
            // registry itself.
            for (int n = 0; n < list.Count; n++)
                if (list[n].IsAlive) buffer.Add(list[n]);
            foreach (EnemyController e in buffer)
            {
                float dps = 0f;
                Vector3 epos = e.Position; epos.y = 0f;
                foreach (Patch p in patches)
                {
                    float r = p.radius + e.BodyRadius;
                    if ((epos - p.pos).sqrMagnitude <= r * r) dps = Mathf.Max(dps, p.dps);
                }
                if (beaconTime > 0f)
                {
                    float r = beaconCfg.radius + e.BodyRadius;
                    if ((epos - beaconPos).sqrMagnitude <= r * r)
                        dps += beaconCfg.dps * P(AbilityId.Beacon);
                }
                // Re-checks life because the enemy may have died after the copy was taken.
                if (dps > 0f && e.IsAlive) e.Health.TakeDamage(dps * 0.4f, gameObject);
            }
        }

        /// <summary>
        /// Nearest living enemy on the ground plane strictly inside range; an enemy exactly at
        /// range is not returned, and exclude may be null.
        /// </summary>
        private EnemyController Nearest(Vector3 from, float range, HashSet<EnemyController> exclude)
        {
            var list = EnemyRegistry.ActiveEnemies;
            EnemyController best = null;
            float bestSq = range * range;
            for (int i = 0; i < list.Count; i++)
            {
                EnemyController e = list[i];
                if (!e.IsAlive) continue;
                if (exclude != null && exclude.Contains(e)) continue;
                Vector3 d = e.Position - from; d.y = 0f;
                float sq = d.sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = e; }
            }
            return best;
        }

        /// <summary>
        /// Ring at any ground point, lifted slightly; fromRadius lets a ring start at a non-zero
        /// size, as the beacon pulse does.
        /// </summary>
        private void PlayRingAt(Vector3 pos, float radius, Color color, float time, float fromRadius = 0f)
        {
            if (ringPrefab == null || ObjectPool.Instance == null) return;
            ObjectPool.Instance.Get(ringPrefab, pos + Vector3.up * 0.08f, Quaternion.identity).Play(radius, color, time, fromRadius);
        }

        /// <summary>
        /// The beam runs flat along the ground, with its length taken from the flattened distance.
        /// </summary>
        private void PlayBeam(Vector3 from, Vector3 to, float width, Color color, float time)
        {
            if (beamPrefab == null || ObjectPool.Instance == null) return;
            Vector3 dir = to - from; dir.y = 0f;
            ObjectPool.Instance.Get(beamPrefab, from, Quaternion.identity)
                .Play(from, dir, dir.magnitude, width, color, time);
        }

        private void SpawnHitFx(Vector3 pos)
        {
            if (hitFxPrefab != null && ObjectPool.Instance != null)
                ObjectPool.Instance.Get(hitFxPrefab, pos + Vector3.up * 0.6f, Quaternion.identity);
        }

        // --- пассивные ---

        private float reflectionCooldown => passive.reflectionCooldown;

        /// <summary>
        /// Hooks the global projectile and enemy events, the player's damage and pre-death events,
        /// and installs beacon cover for braziers. DisableExtras must undo each of these, since the
        /// static events would otherwise keep calling a disabled component.
        /// </summary>
        private void EnableExtras()
        {
            Projectile.OnAnyHit += OnProjectileHit;
            EnemyHealth.OnAnyEnemyDied += OnEnemyDied;
            EnemyHealth.OnAnyEnemyDamaged += OnEnemyDamaged;
            if (health != null) health.OnDamaged += OnEmberDamaged;
            if (emberLight != null) emberLight.OnBeforeDeath += TrySecondWind;
            Brazier.ExtraCover = BeaconCovers;
            lastStepPos = transform.position;
        }

        private void DisableExtras()
        {
            Projectile.OnAnyHit -= OnProjectileHit;
            EnemyHealth.OnAnyEnemyDied -= OnEnemyDied;
            EnemyHealth.OnAnyEnemyDamaged -= OnEnemyDamaged;
            if (health != null) health.OnDamaged -= OnEmberDamaged;
            if (emberLight != null) emberLight.OnBeforeDeath -= TrySecondWind;
            // Clears the brazier hook only if it still points at this instance's method, since
            // delegate equality compares target and method, so a hook set by something else stays.
            if (Brazier.ExtraCover == (Func<Vector3, bool>)BeaconCovers) Brazier.ExtraCover = null;
        }

        /// <summary>
        /// Magnet is applied once in Start if it is slotted; the flag keeps a second call from
        /// adding the bonus again.
        /// </summary>
        private void Start()
        {
            // Магнит: +радиус подбора навсегда, без откатов.
            if (Has(AbilityId.Magnet) && !magnetApplied && stats != null)
            {
                stats.AddPercent(StatType.PickupRadius, passive.magnetBonus);
                magnetApplied = true;
            }
        }

        // --- проценты с учётом верности купли (выдаются отдельной строкой карточки) ---

        public float IgniteChance => Has(AbilityId.Ignite) ? Mathf.Clamp01(passive.igniteChance + X(AbilityId.Ignite)) : 0f;
        /// <summary>
        /// Chances are the base plus the bought extra, clamped to 0..1, and 0 when the id is not
        /// slotted, so callers can roll without checking slots.
        /// </summary>
        public float ShadowBurstChance => Has(AbilityId.ShadowBurst) ? Mathf.Clamp01(passive.shadowBurstChance + X(AbilityId.ShadowBurst)) : 0f;
        public float CritChance => Has(AbilityId.CriticalFire) ? Mathf.Clamp01(passive.critChance + X(AbilityId.CriticalFire)) : 0f;
        /// <summary>
        /// Power above 1 adds straight to the multiplier: power 1.3 turns the default 2 into 2.3.
        /// Unlike the chance, this does not depend on the slot.
        /// </summary>
        public float CritMultiplier => passive.critMultiplier + (P(AbilityId.CriticalFire) - 1f);
        /// <summary>
        /// Fraction of each enemy hit's damage returned as light: 0.03 × power 1 returns 3 percent.
        /// </summary>
        public float LeechPercent => Has(AbilityId.LightLeech) ? passive.leechFraction * P(AbilityId.LightLeech) : 0f;

        /// <summary>Второе дыхание куплено и ещё не сработало.</summary>
        public bool SecondWindReady => Has(AbilityId.SecondWind) && !secondWindUsed;

        /// <summary>Абсолютная цифра пассивки для промежуточного уровня: % шанса — целое число, остальное — единиц урона.</summary>
        public int PassiveLabel(AbilityId id)
        {
            // Chances come back as whole percents (IgniteChance 0.3 gives 30, LeechPercent 0.03
            // gives 3); -1 marks ids without a percent label.
            switch (id)
            {
                case AbilityId.PiercingRay: return Mathf.RoundToInt(PiercingRayChance * 100f);
                case AbilityId.TripleSpark: return Mathf.RoundToInt(TripleSparkChance * 100f);
                case AbilityId.Ignite: return Mathf.RoundToInt(IgniteChance * 100f);
                case AbilityId.ShadowBurst: return Mathf.RoundToInt(ShadowBurstChance * 100f);
                case AbilityId.CriticalFire: return Mathf.RoundToInt(CritChance * 100f);
                case AbilityId.LightLeech: return Mathf.RoundToInt(LeechPercent * 100f);
                default: return -1; // урон и цифры затрат — в карточке улучшения, не здесь
            }
        }

        /// <summary>
        /// Absolute figure for the passive card; Second Wind is shown in percent (0.30 + extra
        /// gives 30) and Magnet as the current pickup radius.
        /// </summary>
        public float PassiveValue(AbilityId id)
        {
            switch (id)
            {
                case AbilityId.Ignite: return passive.igniteDps * P(AbilityId.Ignite); // урон огня в секунду
                case AbilityId.ShadowBurst: return passive.shadowBurstDamage * P(AbilityId.ShadowBurst); // урон взрыва
                case AbilityId.CriticalFire: return CritMultiplier; // мощность крита
                case AbilityId.Reflection: return passive.reflectionDamage * P(AbilityId.Reflection); // урон щита
                case AbilityId.SecondWind: return (passive.secondWindRestore + X(AbilityId.SecondWind)) * 100f; // запас при воскрешении, %
                case AbilityId.Magnet: return stats != null ? stats.PickupRadius : 0f; // радиус собирания, м
                case AbilityId.FireStep: return passive.stepDamage * P(AbilityId.FireStep); // огонь в секунду в пятне
                default: return 0f;
            }
        }

        // --- хуки ---

        public float RollCrit()
        {
            // Returns the multiplier to apply to a hit, either CritMultiplier or 1; with a zero
            // chance no random number is drawn.
            float chance = CritChance;
            return chance > 0f && UnityEngine.Random.value < chance ? CritMultiplier : 1f;
        }

        /// <summary>
        /// Runs for every projectile hit in the game. Only living EnemyHealth targets can ignite,
        /// and a repeat ignite resets the burn to full igniteTime rather than adding to it.
        /// </summary>
        private void OnProjectileHit(IDamageable target, float damage)
        {
            if (!Has(AbilityId.Ignite)) return;
            EnemyHealth eh = target as EnemyHealth;
            if (eh == null || !eh.IsAlive) return;
            if (UnityEngine.Random.value >= IgniteChance) return;
            bool fresh = !burning.ContainsKey(eh);
            burning[eh] = passive.igniteTime;
            if (fresh) OnPassiveTriggered?.Invoke(AbilityId.Ignite); // событие — только на поджигании, не на обновлении тления
        }

        private void OnEnemyDied(EnemyController e, Vector3 pos)
        {
            // Shadow bursts come only from enemies with tier 1 to 98; when the queue already holds
            // 12 positions, further ones are dropped.
            if (!Has(AbilityId.ShadowBurst) || e == null || e.Data == null || e.Data.tier <= 0 || e.Data.tier >= 99) return;
            if (UnityEngine.Random.value >= ShadowBurstChance) return;
            if (shadowBursts.Count < 12) shadowBursts.Enqueue(pos);
        }

        private void OnEnemyDamaged(EnemyHealth h, float amount)
        {
            // Hits of 0 or below or above 500 give nothing. The gain is capped by the budget: at 3
            // percent a 100 damage hit wants 3, but a budget of 2 gives 2.
            if (!Has(AbilityId.LightLeech) || amount <= 0f || amount > 500f) return;
            if (emberLight == null) return;
            float give = Mathf.Min(amount * LeechPercent, leechBudget);
            if (give <= 0f) return;
            leechBudget -= give;
            emberLight.Restore(give, false);
        }

        private void OnEmberDamaged(float amount)
        {
            // Any damage to the player triggers a pulse if the shared cooldown entry is clear;
            // Update counts it down with the rest of cd.
            if (!Has(AbilityId.Reflection) || amount <= 0f || cd[(int)AbilityId.Reflection] > 0f) return;
            cd[(int)AbilityId.Reflection] = passive.reflectionCooldown;
            float radius = passive.reflectionRadius + X(AbilityId.Reflection);
            float dmg = passive.reflectionDamage * P(AbilityId.Reflection);
            DamageInRadius(transform.position, radius, dmg, dmg);
            PlayRing(radius, new Color(1f, 0.9f, 0.5f, 1f) * 2.5f, 0.3f);
            OnPassiveTriggered?.Invoke(AbilityId.Reflection);
        }

        /// <summary>
        /// Hooked to the light's pre-death event and returns true only when it revives, once per
        /// component lifetime. It refills a fraction of maximum light, grants invulnerability and
        /// hits everything within 6 m for 40 to 60.
        /// </summary>
        private bool TrySecondWind()
        {
            if (!SecondWindReady) return false;
            secondWindUsed = true;
            emberLight.Revive(emberLight.Max * (passive.secondWindRestore + X(AbilityId.SecondWind)));
            health.GrantInvulnerability(passive.secondWindInvulnerability);
            DamageInRadius(transform.position, 6f, 40f, 60f);
            PlayRing(6f, new Color(1f, 0.85f, 0.4f, 1f) * 4f, 0.6f);
            if (burstParticlesPrefab != null && ObjectPool.Instance != null)
                ObjectPool.Instance.Get(burstParticlesPrefab, transform.position + Vector3.up * 0.6f, Quaternion.identity);
            OnPassiveTriggered?.Invoke(AbilityId.SecondWind);
            OnAbilitiesChanged?.Invoke(); // метка абилки — «воскрешает», а не в резерве
            return true;
        }

        private void UpdatePassives(float dt)
        {
            // Вампиризм света: лимит выдачи в секунду.
            leechBudget = Mathf.Min(passive.leechMaxPerSecond, leechBudget + passive.leechMaxPerSecond * dt);

            // Поджог: тление.
            burnTick -= dt;
            // The tick timer keeps running down while nothing burns, so a fresh ignite can take
            // its first tick on the very next frame.
            if (burnTick <= 0f && burning.Count > 0)
            {
                // Half-second ticks: each deals half the per-second burn and removes 0.5 s. A 3 s
                // burn ticks at 2.5, 2, 1.5, 1 and 0.5 left and is dropped at 0, which is five
                // ticks or 25 damage at 10 dps and power 1.
                burnTick = 0.5f;
                burnKeys.Clear();
                burnKeys.AddRange(burning.Keys);
                float dot = passive.igniteDps * P(AbilityId.Ignite) * 0.5f;
                foreach (EnemyHealth h in burnKeys)
                {
                    float left = burning[h] - 0.5f;
                    // Entries are dropped for destroyed, dead or deactivated enemies and when the
                    // time runs out.
                    if (h == null || !h.IsAlive || !h.gameObject.activeInHierarchy || left <= 0f)
                    {
                        burning.Remove(h);
                        continue;
                    }
                    burning[h] = left;
                    h.TakeDamage(dot, gameObject);
                    SpawnHitFx(h.transform.position);
                }
            }

            // Взрывные тени с павших теней (очередь — чтобы цепная реакция не шла рекурсией).
            for (int n = 0; n < 4 && shadowBursts.Count > 0; n++)
            {
                // Bursts that kill more enemies queue new positions, which are handled on later
                // frames, four at most per frame.
                Vector3 p = shadowBursts.Dequeue();
                float radius = passive.shadowBurstRadius;
                float dmg = passive.shadowBurstDamage * P(AbilityId.ShadowBurst);
                DamageInRadius(p, radius, dmg, dmg);
                PlayRingAt(p, radius, new Color(0.75f, 0.3f, 1f, 1f) * 2.5f, 0.3f, 0f);
                OnPassiveTriggered?.Invoke(AbilityId.ShadowBurst);
            }

            // Огненная поступь: пройденный путь переходит в пятна.
            if (Has(AbilityId.FireStep))
            {
                Vector3 now = transform.position;
                Vector3 d = now - lastStepPos; d.y = 0f;
                lastStepPos = now;
                // A jump of 2 m or more in one frame is not added to the walked distance, but
                // lastStepPos still moves so the next frame measures from the new spot.
                if (d.sqrMagnitude < 4f) stepAccum += d.magnitude; // телепорты не копятся в след
                // With the default spacing and extra 0.25, a patch is laid every 1.6 × 0.75 = 1.2
                // m.
                float dist = passive.stepDistance * (1f - extra[(int)AbilityId.FireStep]);
                if (stepAccum >= dist)
                {
                    // Leftover distance is discarded, so at most one patch is laid per frame.
                    stepAccum = 0f;
                    AddPatch(now, passive.stepRadius, passive.stepBurnTime, passive.stepDamage * P(AbilityId.FireStep));
                    SpawnHitFx(now);
                    OnPassiveTriggered?.Invoke(AbilityId.FireStep);
                }
            }
        }

        /// <summary>1 — покупная активная, 2 — боевая, 3-6 — entitlement-способности.</summary>
        public event Action<int> OnAbilityUsed;

        /// <summary>Изменился набор или параметры способностей.</summary>
        public event Action OnAbilitiesChanged;

        /// <summary>Сработала пассивная или отложенная часть способности.</summary>
        public event Action<AbilityId> OnPassiveTriggered;

        // ---------- ссылки и настройки ----------

        [Header("Ссылки")]
        [SerializeField] private EmberStats stats;
        /// <summary>
        /// Resolved from the same GameObject in Awake when left empty.
        /// </summary>
        [SerializeField] private EmberLight emberLight;
        [SerializeField] private EmberHealth health;
        [SerializeField] private EmberController controller;
        /// <summary>
        /// Slot triggers: ability 1 fires slots[0], ability 2 fires slots[1].
        /// </summary>
        [SerializeField] private InputActionReference ability1Action;
        [SerializeField] private InputActionReference ability2Action;

        [Header("Эффекты")]
        [SerializeField] private RingEffect ringPrefab;
        [SerializeField] private GameObject burstParticlesPrefab;
        [SerializeField] private ParticleSystem dashTrail;
        [SerializeField] private GameObject shieldVisual;
        [SerializeField] private GameObject shieldPopPrefab;
        [SerializeField] private LayerMask obstacleMask;

        [Header("Активные")]
        [SerializeField] private BurstConfig burst = new BurstConfig();
        [SerializeField] private DashConfig dash = new DashConfig();

        [Header("Пассивные (шанс 0..1)")]
        [SerializeField, Range(0f, 1f)] private float piercingRayChance = 0.08f;
        /// <summary>
        /// Exposed only through PiercingRayDamageMultiplier; slotting does not change it.
        /// </summary>
        [SerializeField] private float piercingRayDamageMultiplier = 1.5f;
        [SerializeField, Range(0f, 1f)] private float tripleSparkChance = 0.1f;

        [Header("Открываемые улучшениями")]
        [SerializeField] private NovaConfig nova = new NovaConfig();
        /// <summary>
        /// Replaced by the first UpgradeShield call and lowered by later ones.
        /// </summary>
        [SerializeField] private float shieldCooldown = 24f;

        /// <summary>
        /// Upgrade accumulators: the damage multipliers start at 1 and grow by the fractions passed
        /// to UpgradeBurst and UpgradeDash; dashCooldownMult shrinks toward its 0.35 floor.
        /// </summary>
        private float burstDamageMult = 1f;
        private float burstRadiusAdd;
        private float dashDamageMult = 1f;
        private float dashCooldownMult = 1f;
        private float novaDamage;
        private float novaCooldown;
        private bool novaUnlocked;
        private bool shieldUnlocked;
        /// <summary>
        /// Current and maximum shield charges; a charge is spent per absorbed hit and regained
        /// every shieldCooldown.
        /// </summary>
        private int shieldCharges;
        private int shieldMaxCharges = 1;
        private float burstTimer;
        private float dashTimer;
        private float novaTimer;
        private float shieldTimer;
        /// <summary>
        /// Limits nova enemy scans to every 0.25 s while the nova is ready but not firing.
        /// </summary>
        private float novaCheckTimer;
        /// <summary>
        /// Start of the path segment burned in the next FixedUpdate.
        /// </summary>
        private Vector3 dashPrevPos;

        // ---------- слоты ----------

        private readonly AbilityId[] slots = (AbilityId[])Abilities.DefaultLoadout.Clone();
        /// <summary>
        /// Indexed by (int)AbilityId, so every id must be below 32. Power starts at 1 in Awake and
        /// extra at 0.
        /// </summary>
        private readonly float[] power = new float[32];
        private readonly float[] extra = new float[32];
        /// <summary>
        /// Seconds left per id, counted down in Update; 0 or below means ready.
        /// </summary>
        private readonly float[] cd = new float[32];
        private readonly HashSet<EnemyController> dashHit = new HashSet<EnemyController>();
        /// <summary>
        /// Scratch list reused by each area query; each fills and drains it without calling another
        /// query in between.
        /// </summary>
        private readonly List<EnemyController> buffer = new List<EnemyController>(64);

        /// <summary>
        /// Out-of-range indices clamp to the first or last slot rather than throwing.
        /// </summary>
        public AbilityId Slot(int i) => slots[Mathf.Clamp(i, 0, slots.Length - 1)];

        /// <summary>
        /// Linear scan of the loadout; passives and gated abilities act only while their id is
        /// slotted.
        /// </summary>
        public bool Has(AbilityId id)
        {
            for (int i = 0; i < slots.Length; i++) if (slots[i] == id) return true;
            return false;
        }

        /// <summary>
        /// 1 right after use and 0 when ready; the 0.01 floor avoids dividing by zero for a zero
        /// cooldown.
        /// </summary>
        public float BurstCooldown01 => Mathf.Clamp01(burstTimer / Mathf.Max(0.01f, burst.cooldown));
        public float DashCooldown01 => Mathf.Clamp01(dashTimer / Mathf.Max(0.01f, dash.cooldown * dashCooldownMult));
        public float NovaCooldown01 => novaUnlocked ? Mathf.Clamp01(novaTimer / Mathf.Max(0.01f, novaCooldown)) : 1f;
        /// <summary>
        /// Reads 0 while every shield charge is available, so the UI shows it as ready.
        /// </summary>
        public float ShieldCooldown01 => shieldUnlocked && shieldCharges < shieldMaxCharges
            ? Mathf.Clamp01(shieldTimer / shieldCooldown) : 0f;
        public bool NovaUnlocked => novaUnlocked;
        public bool ShieldUnlocked => shieldUnlocked;
        public int ShieldCharges => shieldCharges;
        public float PiercingRayChance => Has(AbilityId.PiercingRay) ? piercingRayChance : 0f;
        public float PiercingRayDamageMultiplier => piercingRayDamageMultiplier;
        public float TripleSparkChance => Has(AbilityId.TripleSpark) ? tripleSparkChance : 0f;
        public bool IsDashing => controller != null && controller.IsDashing;

        public float BurstRadius => burst.radius + burstRadiusAdd;
        public Vector2 BurstDamage => new Vector2(burst.damageMin, burst.damageMax) * burstDamageMult;
        public float BurstCooldown => burst.cooldown;
        /// <summary>
        /// The balance figure if the light component has one, otherwise 8, then passed through
        /// RealCost.
        /// </summary>
        public float BurstCost => RealCost(Cost(b => b.solarBurst, 8f));

        public Vector2 DashDamage => new Vector2(dash.damageMin, dash.damageMax) * dashDamageMult;
        public float DashDistance => dash.distance;
        public float DashCooldown => dash.cooldown * dashCooldownMult;
        public float DashCost => RealCost(Cost(b => b.blazeDash, 6f));
        /// <summary>Цена с учётом магазинного кэшбэка верности (множитель верности).</summary>
        private float RealCost(float baseCost) => emberLight != null ? emberLight.GetCost(baseCost) : baseCost;
        public float NovaCost => RealCost(Cost(b => b.fireNova, 12f));
        public float NovaDamage => novaDamage;
        public float NovaRadius => nova.radius;
        public float NovaCooldown => novaCooldown;
        public float ShieldCooldown => shieldCooldown;
        public int ShieldMaxCharges => shieldMaxCharges;

        /// <summary>
        /// Component references are resolved before AwakeExtras and before OnEnable subscribes to
        /// their events; slots come from Loadout, and power must be 1 before any damage uses P.
        /// </summary>
        private void Awake()
        {
            if (stats == null) stats = GetComponent<EmberStats>();
            if (emberLight == null) emberLight = GetComponent<EmberLight>();
            if (health == null) health = GetComponent<EmberHealth>();
            if (controller == null) controller = GetComponent<EmberController>();
            if (shieldVisual != null) shieldVisual.SetActive(false);
            for (int i = 0; i < slots.Length; i++) slots[i] = Loadout.GetSlot(i);
            for (int i = 0; i < power.Length; i++) power[i] = 1f;
            AwakeExtras();
        }

        /// <summary>
        /// The input actions are enabled here and not disabled in OnDisable; only the handlers are
        /// removed there.
        /// </summary>
        private void OnEnable()
        {
            if (ability1Action != null)
            {
                ability1Action.action.performed += OnAbility1;
                ability1Action.action.Enable();
            }
            if (ability2Action != null)
            {
                ability2Action.action.performed += OnAbility2;
                ability2Action.action.Enable();
            }
            if (health != null) health.OnBeforeDamage += AbsorbWithShield;
            EnableExtras();
        }

        /// <summary>
        /// Besides unhooking, it cancels a pending collision restore and re-enables collisions at
        /// once, so disabling mid-dash does not leave the player passing through enemies or
        /// Environment.
        /// </summary>
        private void OnDisable()
        {
            if (ability1Action != null) ability1Action.action.performed -= OnAbility1;
            if (ability2Action != null) ability2Action.action.performed -= OnAbility2;
            if (health != null) health.OnBeforeDamage -= AbsorbWithShield;
            DisableExtras();
            CancelInvoke(nameof(RestoreEnemyCollision));
            Physics.IgnoreLayerCollision(gameObject.layer, LayerMask.NameToLayer("Enemy"), false);
            int env = LayerMask.NameToLayer("Environment");
            if (env >= 0) Physics.IgnoreLayerCollision(gameObject.layer, env, false);
        }

        /// <summary>
        /// Abilities act only while a game manager exists and reports play.
        /// </summary>
        private static bool CanAct => Firewall.Core.GameManager.Instance != null && Firewall.Core.GameManager.Instance.IsPlaying;

        /// <summary>
        /// A zero delta time, as during a pause, returns early, so no cooldown, effect or shield
        /// recharge advances.
        /// </summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return; // пауза
            if (burstTimer > 0f) burstTimer -= dt;
            if (dashTimer > 0f) dashTimer -= dt;
            // Counts down every id, including Reflection, whose passive also uses this array.
            for (int i = 0; i < cd.Length; i++) if (cd[i] > 0f) cd[i] -= dt;
            UpdateExtras(dt);
            if (novaUnlocked)
            {
                if (novaTimer > 0f) novaTimer -= dt;
                novaCheckTimer -= dt;
                // The nova fires on its own once its timer is ready and the scan throttle allows
                // it; on a failed attempt the timer stays ready and another attempt follows 0.25 s
                // later.
                if (novaTimer <= 0f && novaCheckTimer <= 0f && CanAct)
                {
                    novaCheckTimer = 0.25f;
                    TryFireNova();
                }
            }
            // Recharges one charge per shieldCooldown until full; the timer is restarted after
            // each gained charge.
            if (shieldUnlocked && shieldCharges < shieldMaxCharges)
            {
                shieldTimer -= dt;
                if (shieldTimer <= 0f)
                {
                    shieldCharges++;
                    shieldTimer = shieldCooldown;
                    UpdateShieldVisual();
                    OnAbilitiesChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Burns the segment moved since the last physics step; dashHit keeps each enemy to one hit
        /// per dash however many steps touch it.
        /// </summary>
        private void FixedUpdate()
        {
            if (controller == null || !controller.IsDashing) return;
            Vector3 pos = transform.position;
            DamageAlongSegment(dashPrevPos, pos);
            dashPrevPos = pos;
        }

        /// <summary>
        /// Bound in OnEnable; the slot's id picks burst, dash or a purchasable active.
        /// </summary>
        private void OnAbility1(InputAction.CallbackContext context) => Activate(slots[0]);

        /// <summary>
        /// SolarBurst and BlazeDash have their own paths; all other ids go through TryExtraActive,
        /// which rejects ids it has no cast for.
        /// </summary>
        public bool Activate(AbilityId id)
        {
            switch (id)
            {
                case AbilityId.SolarBurst: return TryBurst();
                case AbilityId.BlazeDash: return TryDash();
                default: return TryExtraActive(id);
            }
        }

        /// <summary>Откат способности для UI: 0 — готова, 1 — только потрачена.</summary>
        public float Cooldown01(AbilityId id)
        {
            // Burst and dash use their own timers; other ids are normalised by MaxCooldown, and a
            // used Second Wind shows as fully spent.
            switch (id)
            {
                case AbilityId.SolarBurst: return BurstCooldown01;
                case AbilityId.BlazeDash: return DashCooldown01;
                default:
                    float max = MaxCooldown(id);
                    if (max > 0f) return Mathf.Clamp01(cd[(int)id] / max);
                    return id == AbilityId.SecondWind && secondWindUsed ? 1f : 0f; // сработало — потрачено
            }
        }

        // --- покупные активные ---

        /// <summary>Солнечный взрыв. Возвращает true, если способность сработала.</summary>
        public bool TryBurst()
        {
            // Gated on play state, its own timer and the light component; the cost comes from the
            // balance data, with 8 as the fallback.
            if (!CanAct || burstTimer > 0f || emberLight == null) return false;
            if (!emberLight.TrySpend(Cost(b => b.solarBurst, 8f))) return false;

            float radius = BurstRadius;
            DamageInRadius(transform.position, radius,
                burst.damageMin * burstDamageMult, burst.damageMax * burstDamageMult);
            // The cooldown starts only after the spend has succeeded.
            burstTimer = burst.cooldown;

            PlayRing(radius, new Color(1f, 0.55f, 0.15f, 1f) * 3f, 0.4f);
            if (burstParticlesPrefab != null && ObjectPool.Instance != null)
                ObjectPool.Instance.Get(burstParticlesPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            OnAbilityUsed?.Invoke(1);
            return true;
        }

        // --- боевые ---

        private void OnAbility2(InputAction.CallbackContext context) => Activate(slots[1]);

        /// <summary>Огненный рывок: прожигает все вражеские тела на пути.</summary>
        public bool TryDash()
        {
            // A dash already in progress or no controller blocks a new one before any light is
            // spent.
            if (!CanAct || dashTimer > 0f || controller == null || controller.IsDashing || emberLight == null) return false;
            if (!emberLight.TrySpend(Cost(b => b.blazeDash, 6f))) return false;

            Vector3 dir = controller.GetDashDirection();
            // The arena limit is applied before the free-spot search, so the start distance never
            // leaves the arena.
            float allowed = ClampToArena(transform.position, dir, dash.distance);
            float actual = ResolveDashDistance(transform.position, dir, allowed);
            // Under 1 m of usable travel counts as a failed dash, and the spent light is refunded.
            if (actual < 1f)
            {
                emberLight.Restore(emberLight.GetCost(Cost(b => b.blazeDash, 6f)), false);
                return false;
            }

            // Keeps the dash speed constant: 10 m of a 20 m dash takes 0.32 × 0.5 = 0.16 s, never
            // less than 0.08 s.
            float time = Mathf.Max(0.08f, dash.duration * (actual / dash.distance)); // сохраняем скорость рывка
            dashHit.Clear();
            dashPrevPos = transform.position;
            controller.StartDash(dir, actual, time);
            // Invulnerability outlasts the dash by 0.15 s.
            health.GrantInvulnerability(time + 0.15f);

            // Скольжение сквозь врагов и Environment — только на время рывка.
            int enemy = LayerMask.NameToLayer("Enemy");
            // Collisions with Enemy, and with Environment if that layer exists, are switched off
            // until RestoreEnemyCollision runs shortly after the dash ends.
            Physics.IgnoreLayerCollision(gameObject.layer, enemy, true);
            int env = LayerMask.NameToLayer("Environment");
            if (env >= 0) Physics.IgnoreLayerCollision(gameObject.layer, env, true);
            CancelInvoke(nameof(RestoreEnemyCollision));
            // Cancelling first drops a restore pending from an earlier dash, so only the latest
            // dash's timing applies.
            Invoke(nameof(RestoreEnemyCollision), time + 0.05f);

            if (dashTrail != null) dashTrail.Play();
            dashTimer = dash.cooldown * dashCooldownMult;
            OnAbilityUsed?.Invoke(2);
            return true;
        }

        /// <summary>
        /// Turns collisions back on, stops the dash particles and lets the controller push the
        /// player out if the dash ended inside an obstacle.
        /// </summary>
        private void RestoreEnemyCollision()
        {
            Physics.IgnoreLayerCollision(gameObject.layer, LayerMask.NameToLayer("Enemy"), false);
            int env = LayerMask.NameToLayer("Environment");
            if (env >= 0) Physics.IgnoreLayerCollision(gameObject.layer, env, false);
            if (dashTrail != null) dashTrail.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (controller != null) controller.EnsureNotStuck(); // выталкиваем, если рывок закончился внутри препятствия
        }

        /// <summary>Длина рывка: если прыжок закончится у колонны — укорачиваем до свободного места, отбой без покупки только когда места нет вообще.</summary>
        private float ResolveDashDistance(Vector3 from, Vector3 dir, float maxDistance)
        {
            // Tries the full distance first, then searches forward in 0.5 m steps up to 8 m
            // further within the arena, then backward down to 1 m. Returns 0 when no free spot
            // exists, which TryDash treats as failure.
            if (controller.IsFreeSpot(from + dir * maxDistance, from.y)) return maxDistance;
            float cap = ClampToArena(from, dir, maxDistance + 8f); // до края арены можно немного продлить прыжком
            for (float d = maxDistance + 0.5f; d <= cap; d += 0.5f)
                if (controller.IsFreeSpot(from + dir * d, from.y)) return d;
            for (float d = maxDistance - 0.5f; d >= 1f; d -= 0.5f)
                if (controller.IsFreeSpot(from + dir * d, from.y)) return d;
            return 0f;
        }

        /// <summary>Дистанция рывка, урезанная до границ арены.</summary>
        private float ClampToArena(Vector3 from, Vector3 dir, float distance)
        {
            // The arena is centred at the origin with half-sizes in x and z. If the end point
            // falls outside, t is the fraction of the path up to the border: from x = 5 along +x
            // for 20 m with half.x 15, tx = (15 - 5) / 20 = 0.5, so the dash is cut to 10 m.
            Vector2 half = controller.ArenaHalfSize;
            Vector3 end = from + dir * distance;
            float tx = 1f, tz = 1f;
            if (Mathf.Abs(end.x) > half.x && Mathf.Abs(dir.x) > 0.0001f)
                tx = (Mathf.Sign(dir.x) * half.x - from.x) / (dir.x * distance);
            if (Mathf.Abs(end.z) > half.y && Mathf.Abs(dir.z) > 0.0001f)
                tz = (Mathf.Sign(dir.z) * half.y - from.z) / (dir.z * distance);
            return distance * Mathf.Clamp01(Mathf.Min(tx, tz));
        }

        private void DamageAlongSegment(Vector3 a, Vector3 b)
        {
            // Capsule test on the ground plane: the closest point on the segment to each enemy,
            // within width plus body radius. The minimum squared length avoids dividing by zero
            // when the player did not move.
            Vector3 ab = b - a; ab.y = 0f;
            float lenSq = Mathf.Max(0.0001f, ab.sqrMagnitude);
            var list = EnemyRegistry.ActiveEnemies;
            buffer.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                EnemyController e = list[i];
                if (!e.IsAlive || dashHit.Contains(e)) continue;
                Vector3 ap = e.Position - a; ap.y = 0f;
                float t = Mathf.Clamp01(Vector3.Dot(ap, ab) / lenSq);
                Vector3 closest = ab * t;
                // width is a radius, so the burned strip is twice as wide.
                float r = dash.width + e.BodyRadius;
                if ((ap - closest).sqrMagnitude > r * r) continue;
                buffer.Add(e);
            }
            foreach (EnemyController e in buffer)
            {
                dashHit.Add(e);
                e.Health.TakeDamage(UnityEngine.Random.Range(dash.damageMin, dash.damageMax) * dashDamageMult, gameObject);
            }
        }

        [Serializable]
        public class BurstConfig
        {
            /// <summary>
            /// Dash, burst and nova numbers are scaled by the upgrade fields, not by the power
            /// array.
            /// </summary>
            public float damageMin = 30f;
            public float damageMax = 45f;
            public float radius = 4.5f;
            public float cooldown = 8f;
        }

        [Serializable]
        public class DashConfig
        {
            public float distance = 20f;
            public float duration = 0.32f;
            public float damageMin = 25f;
            public float damageMax = 40f;
            [Tooltip("Ширина прожигаемой полосы (радиус), м")]
            public float width = 1.4f;
            public float cooldown = 10f;
        }

        [Serializable]
        public class NovaConfig
        {
            public float damage = 25f;
            public float radius = 5f;
            public float cooldown = 15f;
            /// <summary>
            /// The nova fires only when at least this many living enemies are inside its radius.
            /// </summary>
            public int minEnemies = 2;
        }

        // --- открываемые улучшениями ---

        private void TryFireNova()
        {
            // Counting stops at minEnemies, and the spend is attempted only after the count
            // passes, so a nova never pays without enough targets.
            float radius = nova.radius;
            int hits = 0;
            var list = EnemyRegistry.ActiveEnemies;
            for (int i = 0; i < list.Count && hits < nova.minEnemies; i++)
            {
                EnemyController e = list[i];
                if (!e.IsAlive) continue;
                Vector3 d = e.Position - transform.position; d.y = 0f;
                float r = radius + e.BodyRadius;
                if (d.sqrMagnitude <= r * r) hits++;
            }
            if (hits < nova.minEnemies) return;
            if (!emberLight.TrySpend(Cost(b => b.fireNova, 12f))) return;

            DamageInRadius(transform.position, radius, novaDamage, novaDamage);
            novaTimer = novaCooldown;
            PlayRing(radius, new Color(1f, 0.35f, 0.05f, 1f) * 2.5f, 0.35f);
            // Reports the nova as ability 5 on OnAbilityUsed.
            OnAbilityUsed?.Invoke(5);
        }

        // --- магазинные способности ---

        /// <summary>Щит всегда поглощает урон полностью — решение о поглощении здесь.</summary>
        private bool AbsorbWithShield(float amount)
        {
            // Returning true makes the whole hit absorbed. One charge is used, and the recharge
            // timer starts only when it is not already running, so progress toward the next charge
            // is kept.
            if (!shieldUnlocked || shieldCharges <= 0) return false;
            shieldCharges--;
            if (shieldTimer <= 0f) shieldTimer = shieldCooldown;
            UpdateShieldVisual();
            if (shieldPopPrefab != null && ObjectPool.Instance != null)
                ObjectPool.Instance.Get(shieldPopPrefab, transform.position + Vector3.up * 0.6f, Quaternion.identity);
            OnAbilityUsed?.Invoke(6);
            OnAbilitiesChanged?.Invoke();
            return true;
        }

        private void UpdateShieldVisual()
        {
            if (shieldVisual != null) shieldVisual.SetActive(shieldUnlocked && shieldCharges > 0);
        }

        // --- API для владельца ---

        public void UpgradeBurst(float damagePercent, float radiusAdd)
        {
            // damagePercent is a fraction added to the multiplier: 0.2 turns 1 into 1.2.
            burstDamageMult += damagePercent;
            burstRadiusAdd += radiusAdd;
            OnAbilitiesChanged?.Invoke();
        }

        public void UpgradeDash(float damagePercent, float cooldownReduction)
        {
            dashDamageMult += damagePercent;
            // The floor of 0.35 keeps the 10 s dash cooldown at no less than 3.5 s.
            dashCooldownMult = Mathf.Max(0.35f, dashCooldownMult - cooldownReduction);
            OnAbilitiesChanged?.Invoke();
        }

        public void AddPiercingRayChance(float chance)
        {
            piercingRayChance = Mathf.Clamp01(piercingRayChance + chance);
            OnAbilitiesChanged?.Invoke();
        }

        public void AddTripleSparkChance(float chance)
        {
            tripleSparkChance = Mathf.Clamp01(tripleSparkChance + chance);
            OnAbilitiesChanged?.Invoke();
        }

        /// <summary>
        /// The first call unlocks the nova with the given damage and cooldown; later calls add
        /// damage and cut the cooldown by cooldownReduction down to 4 s, ignoring the cooldown
        /// argument.
        /// </summary>
        public void UpgradeNova(float damage, float cooldown, float cooldownReduction)
        {
            if (!novaUnlocked)
            {
                novaUnlocked = true;
                novaDamage = damage;
                novaCooldown = cooldown;
            }
            else
            {
                novaDamage += damage;
                novaCooldown = Mathf.Max(4f, novaCooldown - cooldownReduction);
            }
            OnAbilitiesChanged?.Invoke();
        }

        public void UpgradeShield(float cooldown, int charges)
        {
            if (!shieldUnlocked)
            {
                shieldUnlocked = true;
                shieldCooldown = cooldown;
                shieldMaxCharges = Mathf.Max(1, charges);
                shieldCharges = shieldMaxCharges;
            }
            else
            {
                // Later upgrades take the lower of the current and offered cooldown minus 1 s,
                // never below 5: 24 and 20 give 19. The new charges raise the maximum and are
                // granted at once.
                shieldCooldown = Mathf.Max(5f, Mathf.Min(shieldCooldown, cooldown) - 1f);
                shieldMaxCharges += charges;
                shieldCharges = Mathf.Min(shieldMaxCharges, shieldCharges + charges);
            }
            UpdateShieldVisual();
            OnAbilitiesChanged?.Invoke();
        }

        /// <summary>
        /// Reads a cost from the light's balance data when present; otherwise the fallback is used.
        /// </summary>
        private float Cost(Func<LightBalance, float> pick, float fallback)
        {
            LightBalance b = emberLight != null ? emberLight.Balance : null;
            return b != null ? pick(b) : fallback;
        }

        /// <summary>
        /// Every living enemy whose body reaches within radius on the ground plane takes its own
        /// random roll between min and max; equal bounds give a fixed amount.
        /// </summary>
        private void DamageInRadius(Vector3 center, float radius, float min, float max)
        {
            var list = EnemyRegistry.ActiveEnemies;
            buffer.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                EnemyController e = list[i];
                if (!e.IsAlive) continue;
                float r = radius + e.BodyRadius;
                Vector3 d = e.Position - center; d.y = 0f;
                if (d.sqrMagnitude <= r * r) buffer.Add(e);
            }
            foreach (EnemyController e in buffer)
                e.Health.TakeDamage(UnityEngine.Random.Range(min, max), gameObject);
        }

        /// <summary>
        /// Ring centred on the player; PlayRingAt serves other positions and a starting radius.
        /// </summary>
        private void PlayRing(float radius, Color color, float time)
        {
            if (ringPrefab == null || ObjectPool.Instance == null) return;
            ObjectPool.Instance.Get(ringPrefab, transform.position + Vector3.up * 0.08f, Quaternion.identity)
                .Play(radius, color, time);
        }
    }
}
