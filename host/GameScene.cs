/*
 * Builds the whole "Game" scene in code, wiring each component's serialized references by field
 * name. Build first makes the shared effect prefabs, then Ember, the game manager, the camera, the
 * spawner and waves, drops, progression, the HUD and its panels. Last it hands off to BuildEvents
 * and BuildWorld. A GameSceneContext carries what those later steps need, and it is filled in as
 * Build goes, so the call order inside Build decides what is set by the time each helper reads it.
 * The small helpers at the end build the prefabs, the wave segments and the upgrade pool that the
 * systems receive.
 */
using System;
using Firewall.Combat;
using Firewall.Core;
using Firewall.Enemies;
using Firewall.Player;
using Firewall.RPG;
using Firewall.Systems;
using Firewall.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static Firewall.Host.SceneKit;

namespace Firewall.Host
{
    /// <summary>What the core of the game scene hands to its events and world parts (GameScene.Events.cs, GameScene.World.cs).</summary>
    internal sealed class GameSceneContext
    {
        /// <summary>
        /// Set in Build before the HUD and all panels are made, since each of them is parented
        /// under it.
        /// </summary>
        public Transform Canvas;
        /// <summary>
        /// Filled in by Hud. AdaptiveCanvas and BuildEvents both read it, so both must run after
        /// Hud.
        /// </summary>
        public HUDController Hud;
        /// <summary>
        /// Lives on the "Systems" object. The wave manager, MapEvents and the boss all share this
        /// one spawner.
        /// </summary>
        public EnemySpawner Spawner;
        /// <summary>
        /// Added by Waves to the spawner's object. Ember's HUD, MapEvents and the boss setup read
        /// it, so Waves must run before Hud.
        /// </summary>
        public WaveManager Waves;
        /// <summary>
        /// The one WaveData asset. Waves fills in its segments, and BuildEvents then adds the chest
        /// and darkness events to it.
        /// </summary>
        public WaveData Wave;
        /// <summary>
        /// Ghost, shade and wraith, in tier order. The boss uses this array for its summons.
        /// </summary>
        public EnemyData[] Enemies;
        public UpgradeManager Upgrades;
        public ExperienceSystem Experience;
        /// <summary>
        /// Half the width and depth of the arena, 24 m each way. BuildEvents scales brazier
        /// positions from the x value.
        /// </summary>
        public Vector2 ArenaHalfSize;
        public EmberLight Light;
        /// <summary>
        /// The index of the "Enemy" layer, used both to place enemy objects on it and to build the
        /// bolt's one-layer hit mask.
        /// </summary>
        public int EnemyLayer;
        /// <summary>The Environment layer (the rock's), which Ember, enemies and light sources keep out of.</summary>
        public LayerMask Obstacles;
        /// <summary>The pooled effect prefabs the abilities use (the boss may share them).</summary>
        public RingEffect Ring, Disc;
        /// <summary>
        /// Filled in by Effects, which Build runs before anything that reads these prefabs.
        /// </summary>
        public BeamEffect Beam;
        /// <summary>
        /// Burst serves as the enemy death effect, the abilities' burst and shield pop, and the
        /// boss burst. Hit serves bolts and ability hits, and Collect and Puff serve pickups.
        /// </summary>
        public GameObject Burst, Hit, Collect, Puff, Flash;
    }

    /// <summary>The "Game" scene: Ember, the run's systems, waves, drops, upgrades and the HUD.</summary>
    public static partial class GameScene
    {
        /// <summary>The one arena half size of the scene.</summary>
        private static readonly Vector2 Arena = new Vector2(24f, 24f);

        /// <summary>
        /// The order matters. Effects runs before Ember because Ember's abilities and bolt read the
        /// effect prefabs. Waves runs before Hud, which reads ctx.Waves. Hud runs before
        /// AdaptiveCanvas and BuildEvents, which read ctx.Hud. The progression systems exist before
        /// the HUD and screens that take them.
        /// </summary>
        public static void Build()
        {
            // Obstacles is a mask with the single bit of the Environment layer. If Environment
            // were layer 8, its value would be 256. Ember's controller, the enemies and the light
            // source spawner all use this mask.
            var ctx = new GameSceneContext
            {
                ArenaHalfSize = Arena, EnemyLayer = LayerMask.NameToLayer("Enemy"),
                Obstacles = new LayerMask { value = 1 << LayerMask.NameToLayer("Environment") },
            };
            Add<EventSystem>(Obj("EventSystem"));
            // One LightBalance asset is shared by Ember's light, the drop manager and the light
            // source spawner, so a balance change reaches all three.
            var balance = Asset<LightBalance>("LightBalance");
            Effects(ctx);

            // Ember returns the player object with all of its components added. The lookups below
            // fetch them to hand on to the other systems.
            GameObject ember = Ember(ctx, balance);
            var stats = ember.GetComponent<EmberStats>();
            var light = ember.GetComponent<EmberLight>();
            var abilities = ember.GetComponent<EmberAbilities>();

            GameObject game = Obj("GameManager");
            var manager = Add<GameManager>(game);
            Set(manager, "player", ember.transform);
            Set(manager, "difficulties", Assets.Difficulties());
            Set(manager, "arenaHalfSize", Arena);
            var rewards = Add<RunRewards>(game);

            GameObject cam = Obj("Main Camera");
            cam.tag = "MainCamera";
            // A 56° turn about x tilts the camera down while it looks along +z. This is why the
            // braziers at negative z are on the camera's side.
            cam.transform.rotation = Quaternion.Euler(56f, 0f, 0f);
            Add<Camera>(cam);
            Add<CameraFollow>(cam);
            // Ember's controller gets the camera transform, the one link the player needs back to
            // the camera.
            Set(ember.GetComponent<EmberController>(), "cameraTransform", cam.transform);

            GameObject systems = Obj("Systems");
            Add<ObjectPool>(systems);
            ctx.Spawner = Add<EnemySpawner>(systems);
            // Enemies appear 16 m from their spawn centre, inside the 24 m arena half size.
            Set(ctx.Spawner, "spawnRadius", 16f);
            Waves(ctx);
            var drops = Add<DropManager>(systems);
            Set(drops, "balance", balance);
            // Each drop prefab is built by Drop with its own PickupType. Spark, elite spark and XP
            // go to the drop manager, and light sources to their own spawner.
            Set(drops, "sparkPrefab", Drop(ctx, "Spark", PickupType.Spark));
            Set(drops, "eliteSparkPrefab", Drop(ctx, "EliteSpark", PickupType.EliteSpark));
            Set(drops, "xpPrefab", Drop(ctx, "XpCrystal", PickupType.XP));
            var sources = Add<LightSourceSpawner>(systems);
            Set(sources, "lightSourcePrefab", Drop(ctx, "LightSource", PickupType.LightSource));
            Set(sources, "balance", balance);
            Set(sources, "arenaHalfSize", Arena);
            // The light source spawner gets the same obstacle mask, so light sources are kept out
            // of the rock's layer too.
            Set(sources, "blockingMask", ctx.Obstacles);

            GameObject progression = Obj("Progression");
            // ExperienceSystem and UpgradeManager share the "Progression" object. The upgrade
            // manager reads experience, Ember's stats, abilities and light, and the pool that
            // Upgrades builds.
            ctx.Experience = Add<ExperienceSystem>(progression);
            Set(ctx.Experience, "stats", stats);
            Set(ctx.Experience, "emberLight", light);
            ctx.Upgrades = Add<UpgradeManager>(progression);
            Set(ctx.Upgrades, "experience", ctx.Experience);
            Set(ctx.Upgrades, "stats", stats);
            Set(ctx.Upgrades, "abilities", abilities);
            Set(ctx.Upgrades, "emberLight", light);
            Set(ctx.Upgrades, "pool", Upgrades());
            Set(ember.GetComponent<EmberAnimator>(), "experience", ctx.Experience);
            var audio = ember.GetComponent<EmberAudio>();
            Set(audio, "experience", ctx.Experience);
            Set(audio, "upgrades", ctx.Upgrades);

            // The canvas object comes from Ui and gets its Canvas component right after, before
            // any child UI is added.
            ctx.Canvas = Ui("Canvas").transform;
            Add<Canvas>(ctx.Canvas.gameObject);
            Hud(ctx, ember);
            // Only the HUD root is a safe-area root here. This needs ctx.Hud, so it has to follow
            // Hud.
            Set(Add<AdaptiveCanvas>(ctx.Canvas.gameObject), "safeAreaRoots", new[] { (RectTransform)ctx.Hud.transform });
            StatsPanel(ctx.Canvas, ember);
            UpgradePanel(ctx.Canvas, ctx.Upgrades);
            Screens(ctx, rewards);
            var numbers = Add<FloatingNumbers>(Obj("FloatingNumbers"));
            // The floating number object is built as a prefab. Its FloatingNumber component is
            // then fetched back and given to FloatingNumbers as the template.
            GameObject number = Prefab("FloatingNumber");
            Add<FloatingNumber>(number);
            Set(numbers, "prefab", number.GetComponent<FloatingNumber>());
            Set(numbers, "viewCamera", cam.transform);
            Set(numbers, "player", ember.transform);
            Set(numbers, "emberHealth", ember.GetComponent<EmberHealth>());
            Set(numbers, "experience", ctx.Experience);

            // These run last because they read nearly every context field set above. BuildEvents
            // comes before BuildWorld, although BuildWorld reads only the arena size and the
            // obstacle mask.
            BuildEvents(ctx);
            BuildWorld(ctx);
        }

        /// <summary>
        /// As a partial method with no return value, this call is dropped by the compiler if no
        /// part of GameScene implements it.
        /// </summary>
        static partial void BuildEvents(GameSceneContext ctx);

        static partial void BuildWorld(GameSceneContext ctx);

        /// <summary>
        /// Wraps one button action over the given keys in an InputActionReference. Each of Ember's
        /// two ability slots gets both the digit key and the numpad key.
        /// </summary>
        private static InputActionReference Keys(params Key[] keys) =>
            InputActionReference.Create(new InputAction(InputActionType.Button, keys));

        /// <summary>
        /// Like Obj under a parent, but it also sets the local position, which is the origin by
        /// default.
        /// </summary>
        private static GameObject Child(string name, Transform parent, Vector3 position = default)
        {
            GameObject go = Obj(name, parent);
            go.transform.localPosition = position;
            return go;
        }

        /// <summary>
        /// Builds each shared effect prefab once. Ring and Disc come from the same helper, and each
        /// particle effect gets its own pooled lifetime in seconds.
        /// </summary>
        private static void Effects(GameSceneContext ctx)
        {
            ctx.Ring = Ring("Ring");
            ctx.Disc = Ring("Disc");
            GameObject beam = Prefab("Beam");
            Add<MeshRenderer>(beam);
            ctx.Beam = Set(Add<BeamEffect>(beam), "beamRenderer", beam.GetComponent<MeshRenderer>());
            // Lifetimes run from 0.35 s for hits to 0.6 s for bursts and the no-light puff.
            ctx.Burst = Particles("Burst", 0.6f);
            ctx.Hit = Particles("Hit", 0.35f);
            ctx.Collect = Particles("Collect", 0.4f);
            ctx.Puff = Particles("NoLightPuff", 0.6f);
            ctx.Flash = Particles("RestoreFlash", 0.5f);
        }

        /// <summary>
        /// Adds a MeshRenderer and hands that same renderer to the RingEffect as ringRenderer.
        /// </summary>
        private static RingEffect Ring(string name)
        {
            GameObject go = Prefab(name);
            Add<MeshRenderer>(go);
            return Set(Add<RingEffect>(go), "ringRenderer", go.GetComponent<MeshRenderer>());
        }

        /// <summary>
        /// Pairs a ParticleSystem with a PooledEffect whose lifetime decides when the effect goes
        /// back to the pool.
        /// </summary>
        private static GameObject Particles(string name, float lifetime)
        {
            GameObject go = Prefab(name);
            Add<ParticleSystem>(go);
            Set(Add<PooledEffect>(go), "lifetime", lifetime);
            return go;
        }

        /// <summary>
        /// The player hierarchy is Ember, then Visual, then Flame raised 0.6 m, then Body. Arms,
        /// tongues, eyes and the core hang under Body, and lights, trail, shield and sparks sit on
        /// the root. Components go in dependency order: stats, then light, then health, controller,
        /// target selector, abilities and combat. The animator, light visual and audio come after,
        /// since they read those.
        /// </summary>
        private static GameObject Ember(GameSceneContext ctx, LightBalance balance)
        {
            GameObject ember = Obj("Ember");
            ember.layer = LayerMask.NameToLayer("Player");
            Transform t = ember.transform;
            Transform visual = Child("Visual", t).transform;
            Transform flame = Child("Flame", visual, new Vector3(0f, 0.6f, 0f)).transform;
            Transform body = Child("Body", flame).transform;
            // A local helper that adds a named child under Body at (x, y, 0). The arms sit at x
            // ±0.3 and the eyes at ±0.1.
            Transform Part(string name, float x, float y) => Child(name, body, new Vector3(x, y, 0f)).transform;

            var stats = Add<EmberStats>(ember);
            // Kept in the context because the HUD and the music director read Ember's light too.
            var light = Add<EmberLight>(ember);
            ctx.Light = light;
            Set(light, "stats", stats);
            Set(light, "balance", balance);
            var health = Add<EmberHealth>(ember);
            Set(health, "emberLight", light);
            Set(health, "stats", stats);
            var controller = Add<EmberController>(ember);
            Set(controller, "moveAction", InputActionReference.Create(InputAction.Move()));
            Set(controller, "stats", stats);
            Set(controller, "visual", visual);
            Set(controller, "arenaHalfSize", Arena);
            Set(controller, "obstacleMask", ctx.Obstacles);
            var selector = Set(Add<TargetSelector>(ember), "stats", stats);
            // Abilities is added before combat because combat takes it as a reference. Its own
            // fields are filled in afterwards, once the bolt and the controller exist.
            var abilities = Add<EmberAbilities>(ember);
            var combat = Add<EmberCombat>(ember);
            Set(combat, "stats", stats);
            Set(combat, "emberLight", light);
            Set(combat, "targetSelector", selector);
            Set(combat, "controller", controller);
            Set(combat, "abilities", abilities);
            Set(combat, "projectilePrefab", Bolt(ctx));

            Set(abilities, "stats", stats);
            Set(abilities, "emberLight", light);
            Set(abilities, "health", health);
            Set(abilities, "controller", controller);
            Set(abilities, "ability1Action", Keys(Key.Digit1, Key.Numpad1));
            Set(abilities, "ability2Action", Keys(Key.Digit2, Key.Numpad2));
            Set(abilities, "ringPrefab", ctx.Ring);
            Set(abilities, "discPrefab", ctx.Disc);
            Set(abilities, "beamPrefab", ctx.Beam);
            Set(abilities, "burstParticlesPrefab", ctx.Burst);
            Set(abilities, "hitFxPrefab", ctx.Hit);
            // The shield pop reuses the Burst prefab that also serves the ability burst and the
            // enemy deaths.
            Set(abilities, "shieldPopPrefab", ctx.Burst);
            Set(abilities, "dashTrail", Add<ParticleSystem>(Child("Trail", t)));
            Set(abilities, "shieldVisual", Child("Shield", t, new Vector3(0f, 0.6f, 0f)));

            var animator = Add<EmberAnimator>(ember);
            Set(animator, "anim", body);
            Set(animator, "armL", Part("ArmL", -0.3f, 0.1f));
            Set(animator, "armR", Part("ArmR", 0.3f, 0.1f));
            Set(animator, "tongues", new[] { Part("Tongue1", -0.1f, 0.45f), Part("Tongue2", 0.1f, 0.5f) });
            Set(animator, "eyes", new[] { Part("EyeL", -0.1f, 0.2f), Part("EyeR", 0.1f, 0.2f) });
            Set(animator, "controller", controller);
            Set(animator, "health", health);
            Set(animator, "abilities", abilities);

            var look = Add<EmberLightVisual>(ember);
            Set(look, "profile", Asset<LightVisualProfile>("LightVisualProfile"));
            Set(look, "emberLight", light);
            Set(look, "combat", combat);
            Set(look, "health", health);
            Set(look, "flame", flame);
            Set(look, "bodyRenderer", Glowing(body.gameObject, new Color(2f, 0.9f, 0.2f)));
            Set(look, "coreRenderer", Glowing(Child("Core", body, new Vector3(0f, 0.15f, 0f)), new Color(3f, 2.6f, 1.8f)));
            Set(look, "restoreFlashPrefab", ctx.Flash);
            Set(look, "noLightPuffPrefab", ctx.Puff);
            // A point light 1.2 m above Ember with an 8.4 m range and intensity 3.
            // EmberLightVisual receives it as pointLight.
            var point = Add<Light>(Child("PointLight", t, new Vector3(0f, 1.2f, 0f)));
            point.type = LightType.Point;
            point.range = 8.4f;
            point.intensity = 3f;
            Set(look, "pointLight", point);
            Set(look, "tallLight", Add<Light>(Child("TallLight", t, new Vector3(0f, 4f, 0f))));
            Set(look, "sparks", Add<ParticleSystem>(Child("Sparks", t)));

            // Ember's audio reads combat, abilities, health and light here. Build gives it
            // experience and upgrades later, once those exist.
            var audio = Add<EmberAudio>(ember);
            Set(audio, "combat", combat);
            Set(audio, "abilities", abilities);
            Set(audio, "health", health);
            Set(audio, "emberLight", light);
            return ember;
        }

        /// <summary>A renderer whose blank material glows with the given emission, as the flame's shader reads it.</summary>
        private static MeshRenderer Glowing(GameObject go, Color emission)
        {
            var material = new Material { name = go.name };
            // The colour channels above 1, such as 3 in the core's red, are HDR emission values.
            // Each renderer gets its own material, so the body and the core glow differently.
            material.SetColor(Shader.PropertyToID("_EmissionColor"), emission);
            MeshRenderer renderer = Add<MeshRenderer>(go);
            renderer.sharedMaterial = material;
            return renderer;
        }

        private static Projectile Bolt(GameSceneContext ctx)
        {
            GameObject go = Prefab("FireBolt");
            var bolt = Add<Projectile>(go);
            // The bolt's hit mask holds only the enemy layer's bit, so bolts react to enemies and
            // to nothing else.
            Set(bolt, "hitMask", new LayerMask { value = 1 << ctx.EnemyLayer });
            Set(bolt, "hitEffectPrefab", ctx.Hit);
            Set(bolt, "trail", Add<TrailRenderer>(go));
            return bolt;
        }

        /// <summary>
        /// Each pickup prefab has a Visual child 0.4 m up. Every type shares the Collect effect.
        /// </summary>
        private static Pickup Drop(GameSceneContext ctx, string name, PickupType type)
        {
            GameObject go = Prefab(name);
            Add<MeshRenderer>(Child("Visual", go.transform, new Vector3(0f, 0.4f, 0f)));
            var pickup = Add<Pickup>(go);
            Set(pickup, "type", type);
            // GetChild(0) finds the Visual made two lines above only because it is the first and
            // only child at this point.
            Set(pickup, "visual", go.transform.GetChild(0));
            Set(pickup, "collectEffectPrefab", ctx.Collect);
            // XP crystals are the one pickup type without the no-light puff.
            if (type != PickupType.XP) Set(pickup, "noLightPuff", ctx.Puff);
            return pickup;
        }

        /// <summary>The data asset of an enemy kind (the chest and the boss are kinds too).</summary>
        private static EnemyData Data(GameSceneContext ctx, string name, int tier, float health, float speed,
            float damage, int xp)
        {
            // Fills the fields every enemy kind shares, including the chest and the boss. Every
            // kind dies with the Burst effect.
            var data = Asset<EnemyData>(name);
            data.enemyName = name;
            data.tier = tier;
            data.maxHealth = health;
            data.moveSpeed = speed;
            data.contactDamage = damage;
            data.xpReward = xp;
            data.deathEffectPrefab = ctx.Burst;
            return data;
        }

        /// <summary>
        /// Builds a normal enemy: the data from Data, plus a prefab on the enemy layer with a 0.45
        /// m sphere collider centred 0.6 m up, an animated Visual child, and the obstacle mask so
        /// it keeps out of the rock. The finished prefab is stored back into its data.
        /// </summary>
        private static EnemyData Enemy(GameSceneContext ctx, string name, int tier, float health, float speed,
            float damage, int xp)
        {
            EnemyData data = Data(ctx, name, tier, health, speed, damage, xp);
            GameObject go = Prefab(name);
            go.layer = ctx.EnemyLayer;
            var enemy = Add<EnemyController>(go);
            var collider = Add<SphereCollider>(go);
            collider.center = new Vector3(0f, 0.6f, 0f);
            collider.radius = 0.45f;
            GameObject visual = Child("Visual", go.transform);
            var renderer = Add<MeshRenderer>(visual);
            Set(Add<EnemyAnimator>(go), "animator", Add<Animator>(visual));
            Set(enemy, "data", data);
            Set(enemy, "visual", visual.transform);
            Set(enemy, "obstacleMask", ctx.Obstacles);
            // As with the chest, EnemyHealth is fetched and not added here. The code expects it to
            // come with EnemyController.
            var hp = go.GetComponent<EnemyHealth>();
            Set(hp, "visual", visual.transform);
            Set(hp, "flashRenderers", new Renderer[] { renderer });
            data.prefab = go;
            return data;
        }

        /// <summary>Segments from the start to the boss time: each opens with a swarm or a ring and brings a stronger kind.</summary>
        private static void Waves(GameSceneContext ctx)
        {
            // The stats rise by tier. Ghost has 16 health, 2.5 speed, 2 damage and 1 XP. Shade has
            // 30, 3, 3 and 2. Wraith has 70, 3.3, 5 and 4.
            EnemyData ghost = Enemy(ctx, "Ghost", 1, 16f, 2.5f, 2f, 1);
            EnemyData shade = Enemy(ctx, "Shade", 2, 30f, 3f, 3f, 2);
            EnemyData wraith = Enemy(ctx, "Wraith", 3, 70f, 3.3f, 5f, 4);
            ctx.Enemies = new[] { ghost, shade, wraith };

            var wave = Asset<WaveData>("WaveData");
            // Segments cover 0 to 780 s with no gaps, and the elite chance climbs from 0 to 0.08.
            // Traced through the positional arguments, "Embers" has ghosts at 24 per minute with
            // an opening of 6 ghosts. "Gathering" adds shades at 10 per minute and a ring of 8
            // ghosts with no opening. "Shadows" has an opening of 8 shades and a ring of 10.
            // "Wraiths" has a ring of 12 shades. "Last light" has an opening of 10 wraiths and a
            // ring of 14.
            wave.segments.Add(Segment("Embers", 0f, 60f, 0f, ghost, 24f, null, 0, ghost, 6));
            wave.segments.Add(Segment("Gathering", 60f, 180f, 0.02f, ghost, 40f, shade, 10f, ghost, 0, 8));
            wave.segments.Add(Segment("Shadows", 180f, 360f, 0.04f, ghost, 40f, shade, 25f, shade, 8, 10));
            wave.segments.Add(Segment("Wraiths", 360f, 540f, 0.06f, shade, 35f, wraith, 12f, shade, 0, 12));
            wave.segments.Add(Segment("Last light", 540f, 780f, 0.08f, shade, 40f, wraith, 25f, wraith, 10, 14));
            ctx.Wave = wave;

            // The wave manager sits on the same "Systems" object as the spawner it drives.
            ctx.Waves = Add<WaveManager>(ctx.Spawner.gameObject);
            Set(ctx.Waves, "waveData", wave);
            Set(ctx.Waves, "spawner", ctx.Spawner);
        }

        /// <summary>
        /// The ring enemy is always the same as the opening enemy. ringCount defaults to 0, and a
        /// segment whose openingCount is also 0 then has neither.
        /// </summary>
        private static WaveData.Segment Segment(string label, float start, float end, float elite, EnemyData a,
            float aPerMinute, EnemyData b, float bPerMinute, EnemyData opening, int openingCount, int ringCount = 0)
        {
            var s = new WaveData.Segment
            {
                label = label, startTime = start, endTime = end, eliteChance = elite,
                openingEnemy = opening, openingCount = openingCount, ringEnemy = opening, ringCount = ringCount,
            };
            s.spawns.Add(new WaveData.SpawnEntry { enemy = a, perMinute = aPerMinute, groupSize = 1 });
            // The second kind is optional and comes in pairs. For example, "Gathering" gives
            // shades at 10 per minute with groupSize 2, while its ghosts come one at a time.
            if (b != null) s.spawns.Add(new WaveData.SpawnEntry { enemy = b, perMinute = bPerMinute, groupSize = 2 });
            return s;
        }

        /// <summary>
        /// Builds the HUD under the canvas and stores it in the context. It needs ctx.Light,
        /// ctx.Experience and ctx.Waves to be set already. The same catalog instance feeds the HUD
        /// and the ability tooltip, so both show the same icons and accents.
        /// </summary>
        private static void Hud(GameSceneContext ctx, GameObject ember)
        {
            var abilities = ember.GetComponent<EmberAbilities>();
            var catalog = Assets.Catalog();
            Transform root = Ui("HUD", ctx.Canvas).transform;
            var hud = Add<HUDController>(root.gameObject);
            ctx.Hud = hud;
            Set(hud, "emberLight", ctx.Light);
            Set(hud, "emberHealth", ember.GetComponent<EmberHealth>());
            Set(hud, "experience", ctx.Experience);
            Set(hud, "abilities", abilities);
            Set(hud, "waves", ctx.Waves);
            Set(hud, "catalog", catalog);
            Text("lightCaption", root, "", "hud.light");
            Set(hud, "lightGhost", Bar("lightGhost", root));
            Image lightFill = Bar("lightFill", root);
            Set(hud, "lightFill", lightFill);
            Set(hud, "lightShine", Image("lightShine", lightFill.transform).rectTransform);
            Set(hud, "lightTip", Image("lightTip", lightFill.transform).rectTransform);
            var lightColor = new Gradient();
            // The light bar's colour runs from red at an empty bar to gold at a full one, fully
            // opaque throughout.
            lightColor.SetKeys(new[] { new GradientColorKey(new Color(0.9f, 0.15f, 0.05f), 0f), new GradientColorKey(new Color(1f, 0.85f, 0.3f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f) });
            Set(hud, "lightColor", lightColor);
            Set(hud, "lightText", Text("lightText", root));
            Image emblem = Image("flameEmblem", root);
            Set(hud, "flameEmblem", emblem.rectTransform);
            Set(hud, "flameEmblemImage", emblem);
            Text("xpCaption", root, "", "hud.xp");
            Image xpFill = Bar("xpFill", root);
            Set(hud, "xpFill", xpFill);
            Set(hud, "xpShine", Image("xpShine", xpFill.transform).rectTransform);
            Set(hud, "xpTip", Image("xpTip", xpFill.transform).rectTransform);
            Image badge = Image("levelBadge", root);
            Set(hud, "levelBadge", badge.rectTransform);
            Set(hud, "levelText", Text("levelText", badge.transform));
            // The hurt flash is stretched over the whole canvas, with both anchors at the corners
            // and a zero size delta. It starts at alpha 0, so it is invisible until the HUD raises
            // it.
            Image hurt = Image("hurtFlash", ctx.Canvas);
            hurt.rectTransform.anchorMin = Vector2.zero;
            hurt.rectTransform.anchorMax = new Vector2(1f, 1f);
            hurt.rectTransform.sizeDelta = Vector2.zero;
            hurt.color = new Color(0.8f, 0.05f, 0f, 0f);
            Set(hud, "hurtFlash", hurt);
            Set(hud, "timerText", Text("timerText", root));
            Set(hud, "killsText", Text("killsText", root));
            Set(hud, "warningText", Text("warningText", root));

            var tooltip = Add<AbilityTooltip>(Ui("AbilityTooltip", ctx.Canvas));
            var panel = (RectTransform)Ui("tooltipPanel", tooltip.transform).transform;
            Set(tooltip, "abilities", abilities);
            Set(tooltip, "catalog", catalog);
            Set(tooltip, "panel", panel);
            Set(tooltip, "group", Add<CanvasGroup>(panel.gameObject));
            Set(tooltip, "icon", Image("tooltipIcon", panel));
            Set(tooltip, "title", Text("tooltipTitle", panel));
            Set(tooltip, "tagText", Text("tooltipTag", panel));
            Set(tooltip, "body", Text("tooltipBody", panel));
            Set(tooltip, "status", Text("tooltipStatus", panel));
            // The six tooltip icons line up with the six ability slots. The first four are null,
            // and only slots 5 and 6 get the nova and shield sprites.
            Set(tooltip, "icons", new[] { null, null, null, null, Sprite("icon.nova"), Sprite("icon.shield") });
            var accents = new Color[6];
            for (int i = 0; i < 6; i++) accents[i] = new Color(1f, 0.6f, 0.2f);
            Set(tooltip, "accents", accents);

            // Slots 1–4 hold the loadout; 5 and 6 are Fire Nova and Spark Shield, shown once unlocked.
            var roots = new GameObject[6];
            var cooldowns = new Image[6];
            var labels = new TMP_Text[6];
            var icons = new Image[4];
            var names = new TMP_Text[4];
            // Roots, cooldowns and labels have six entries each, and icons and names have four.
            // Only slots at index 0 to 3 get an icon and a name. Only index 2 and 3 get a label,
            // so labels[0], [1], [4] and [5] stay null.
            for (int i = 0; i < 6; i++)
            {
                string n = (i + 1).ToString();
                roots[i] = Ui("abilitySlot" + n, root);
                var slot = Add<AbilitySlotUI>(roots[i]);
                Set(slot, "index", i);
                Set(slot, "tooltip", tooltip);
                Image glow = Image("abilityGlow" + n, roots[i].transform);
                Add<CanvasGroup>(glow.gameObject);
                Set(slot, "hoverGlow", glow.rectTransform);
                if (i < 4)
                {
                    icons[i] = Image("abilityIcon" + n, roots[i].transform);
                    names[i] = Text("abilityName" + n, roots[i].transform);
                }
                else Text("abilityName" + n, roots[i].transform, "", "ability.short." + i);
                if (i == 2 || i == 3) labels[i] = Text("abilityLabel" + n, roots[i].transform);
                cooldowns[i] = Bar("abilityCooldown" + n, roots[i].transform);
            }
            Set(hud, "abilityRoot", roots);
            Set(hud, "abilityCooldown", cooldowns);
            Set(hud, "abilityLabel", labels);
            Set(hud, "abilityIcon", icons);
            Set(hud, "abilityName", names);

            // The boss bar's name and fill sit under their own root, which the HUD gets as
            // bossRoot.
            GameObject boss = Ui("bossRoot", root);
            Set(hud, "bossRoot", boss);
            Set(hud, "bossName", Text("bossName", boss.transform));
            Set(hud, "bossFill", Bar("bossFill", boss.transform));
        }

        /// <summary>
        /// Ember's components are fetched again here, so Ember must be fully built first.
        /// </summary>
        private static void StatsPanel(Transform canvas, GameObject ember)
        {
            var stats = Add<StatsPanel>(Ui("StatsPanel", canvas));
            Set(stats, "stats", ember.GetComponent<EmberStats>());
            Set(stats, "combat", ember.GetComponent<EmberCombat>());
            Set(stats, "abilities", ember.GetComponent<EmberAbilities>());
            Set(stats, "emberLight", ember.GetComponent<EmberLight>());
            Button toggle = Button("statsButton", stats.transform);
            Set(stats, "toggleButton", toggle);
            Set(stats, "buttonLabel", Text("statsButtonLabel", toggle.transform));
            GameObject panel = Ui("statsPanel", stats.transform);
            Set(stats, "panel", panel);
            Set(stats, "title", Text("statsTitle", panel.transform));
            Set(stats, "body", Text("statsBody", panel.transform));
        }

        /// <summary>
        /// The four upgrade cards are buttons under the panel's root. Each card's frame is the
        /// Image that Button put on the button.
        /// </summary>
        private static void UpgradePanel(Transform canvas, UpgradeManager manager)
        {
            var upgrades = Add<UpgradePanel>(Ui("UpgradePanel", canvas));
            GameObject root = Ui("upgradeRoot", upgrades.transform);
            Set(upgrades, "manager", manager);
            Set(upgrades, "root", root);
            Set(upgrades, "group", Add<CanvasGroup>(root));
            Set(upgrades, "header", Text("upgradeHeader", root.transform));
            Text("upgradeHint", root.transform, "", "upgrade.hint");
            var cards = new UpgradeCardUI[4];
            for (int i = 0; i < 4; i++)
            {
                string n = "card" + (i + 1);
                Button button = Button(n, root.transform);
                Transform t = button.transform;
                cards[i] = Add<UpgradeCardUI>(button.gameObject);
                Set(cards[i], "button", button);
                Set(cards[i], "frame", button.GetComponent<Image>());
                Set(cards[i], "glow", Image(n + "Glow", t));
                // Each field name is capitalised and joined to the card name, so "keyHint" on the
                // first card becomes the object "card1KeyHint". Each text then goes into the card
                // field with that same name.
                foreach (string f in new[] { "title", "rarity", "description", "level", "category", "keyHint" })
                    Set(cards[i], f, Text(n + char.ToUpperInvariant(f[0]) + f.Substring(1), t));
            }
            Set(upgrades, "cards", cards);
        }

        private static void Screens(GameSceneContext ctx, RunRewards rewards)
        {
            var screens = Add<GameScreensUI>(Ui("GameScreens", ctx.Canvas));
            Transform t = screens.transform;
            Set(screens, "experience", ctx.Experience);
            Set(screens, "rewards", rewards);

            GameObject pause = Ui("pausePanel", t);
            Set(screens, "pausePanel", pause);
            Text("pauseTitle", pause.transform, "", "pause.title");
            GameObject buttons = Ui("pauseButtons", pause.transform);
            Set(screens, "pauseButtons", buttons);
            Set(screens, "resumeButton", Button("resumeButton", buttons.transform, "pause.resume"));
            Set(screens, "pauseRestartButton", Button("pauseRestartButton", buttons.transform, "pause.restart"));
            Set(screens, "pauseSettingsButton", Button("pauseSettingsButton", buttons.transform, "pause.settings"));
            Set(screens, "pauseMenuButton", Button("pauseMenuButton", buttons.transform, "pause.menu"));
            // The pause screen reuses the main menu's settings panel, built under this scene's
            // canvas.
            Set(screens, "settings", MainMenuScene.Settings(ctx.Canvas));

            GameObject over = Ui("gameOverPanel", t);
            Set(screens, "gameOverPanel", over);
            Text("gameOverTitle", over.transform, "", "over.title");
            Set(screens, "gameOverSubtitle", Text("gameOverSubtitle", over.transform));
            Set(screens, "gameOverStats", Text("gameOverStats", over.transform));
            Set(screens, "restartButton", Button("restartButton", over.transform, "over.restart"));
            Set(screens, "gameOverMenuButton", Button("gameOverMenuButton", over.transform, "over.menu"));

            GameObject win = Ui("victoryPanel", t);
            Set(screens, "victoryPanel", win);
            Text("victoryTitle", win.transform, "", "win.title");
            Set(screens, "victoryStats", Text("victoryStats", win.transform));
            Set(screens, "continueButton", Button("continueButton", win.transform, "win.menu"));
            Set(screens, "victoryRestartButton", Button("victoryRestartButton", win.transform, "win.again"));
        }

        /// <summary>
        /// The value order is always common, rare, epic, legendary. Index 3 is the legendary value.
        /// </summary>
        private static float[] R(float common, float rare, float epic, float legendary) =>
            new[] { common, rare, epic, legendary };

        /// <summary>
        /// Builds one upgrade asset named after its id. A null secondary becomes four zeros, and
        /// picks default to 5.
        /// </summary>
        private static UpgradeData U(UpgradeId id, UpgradeCategory category, string en, string ru, string descEn,
            string descRu, float[] primary, float[] secondary = null, int maxPicks = 5)
        {
            var u = Asset<UpgradeData>(id.ToString());
            u.id = id;
            u.category = category;
            u.displayName = en;
            u.displayNameRu = ru;
            u.descriptionFormatEn = descEn;
            // The unsuffixed fields hold the Russian text, and the "En" fields hold the English
            // text.
            u.descriptionFormat = descRu;
            u.primary = primary;
            u.secondary = secondary ?? R(0f, 0f, 0f, 0f);
            u.maxPicks = maxPicks;
            // Every upgrade of the Ability category empowers the ability of the same name, when equipped.
            u.requiresAbility = category == UpgradeCategory.Ability;
            // Enum.Parse throws if there is no AbilityId with the same name as the UpgradeId, so
            // each Ability-category upgrade needs a matching ability.
            if (u.requiresAbility) u.ability = Enum.Parse<AbilityId>(id.ToString());
            return u;
        }

        /// <summary>One upgrade for each UpgradeId; {0} and {1} are the rarity's primary and secondary values.</summary>
        private static UpgradeData[] Upgrades()
        {
            const UpgradeCategory atk = UpgradeCategory.Attack, lit = UpgradeCategory.Light,
                def = UpgradeCategory.Defense, abl = UpgradeCategory.Ability;
            // This one array is shared by reference by every upgrade built with power, so any
            // change to one of their primary arrays reaches them all.
            float[] power = R(15f, 20f, 30f, 40f);
            // The shield can be picked 3 times. Its primary is the recharge time, 24 s at common
            // down to 12 s at legendary. Its secondary is the charge count, 1 up to legendary,
            // which gives 2.
            UpgradeData shield = U(UpgradeId.SparkShield, def, "Spark Shield", "Искровой щит",
                "A shield absorbs a whole hit: {1} charge, recharged in {0} s",
                "Щит поглощает удар целиком: зарядов {1}, восстановление {0} с", R(24f, 20f, 16f, 12f), R(1f, 1f, 1f, 2f), 3);
            shield.repeatDescriptionEn = "Shield: +{1} charge, recharges faster";
            shield.repeatDescription = "Щит: +{1} заряд, восстанавливается быстрее";
            UpgradeData nova = U(UpgradeId.FireNova, def, "Fire Nova", "Огненная нова",
                "When enemies crowd around, a fire wave deals {0} damage, every {1} s",
                "Когда враги окружают, волна огня наносит {0} урона, раз в {1} с", R(25f, 35f, 45f, 60f), R(15f, 13f, 11f, 9f));
            nova.repeatDescriptionEn = "Nova: +{0} damage, cooldown −{1} s";
            nova.repeatDescription = "Нова: +{0} урона, перезарядка −{1} с";
            // Nova's repeatSecondary of 1 to 3 s takes the place of the 15 to 9 s cooldown in the
            // repeat description "cooldown −{1} s".
            nova.repeatSecondary = R(1f, 1.5f, 2f, 3f);
            // As an example, a legendary Hot Core fills {0} with its primary value of 30, giving
            // "Shot damage +30%". EfficientFire may be picked 3 times and FireArmor 4 times. Every
            // other upgrade here except the shield keeps the default of 5.
            return new[]
            {
                U(UpgradeId.HotCore, atk, "Hot Core", "Жаркое ядро", "Shot damage +{0}%", "Урон выстрела +{0}%", R(10f, 15f, 22f, 30f)),
                U(UpgradeId.RapidFlame, atk, "Rapid Flame", "Быстрое пламя", "Attack speed +{0}%", "Скорость атаки +{0}%", R(10f, 15f, 20f, 28f)),
                U(UpgradeId.TwinSpark, atk, "Twin Spark", "Двойная искра", "+{0} bolt per shot, shot damage +{1}%",
                    "+{0} снаряд за выстрел, урон +{1}%", R(1f, 1f, 1f, 2f), R(2f, 5f, 8f, 10f)),
                U(UpgradeId.PiercingFlame, atk, "Piercing Flame", "Пронзающее пламя", "Bolts pierce {0} more enemies, damage +{1}%",
                    "Снаряды пробивают ещё {0} врагов, урон +{1}%", R(1f, 1f, 2f, 2f), R(2f, 5f, 5f, 10f)),
                U(UpgradeId.BurningImpact, atk, "Burning Impact", "Жгучий удар", "+{0} damage per hit", "+{0} урона за попадание", R(2f, 3f, 5f, 8f)),
                U(UpgradeId.EfficientFire, lit, "Efficient Fire", "Экономный огонь", "Light costs −{0}%", "Расход света −{0}%", R(8f, 12f, 16f, 22f), null, 3),
                U(UpgradeId.InnerFlame, lit, "Inner Flame", "Внутреннее пламя", "+{0} light per second", "+{0} света в секунду", R(0.3f, 0.5f, 0.8f, 1.2f)),
                U(UpgradeId.LightAbsorption, lit, "Light Absorption", "Поглощение света", "+{0} light per kill", "+{0} света за убийство", R(0.5f, 1f, 1.5f, 2f)),
                U(UpgradeId.SolarHeart, lit, "Solar Heart", "Солнечное сердце", "Max light +{0}", "Максимум света +{0}", R(10f, 15f, 25f, 40f)),
                U(UpgradeId.GoldenSpark, lit, "Golden Spark", "Золотая искра", "Sparks restore {0}% more light",
                    "Искры восстанавливают на {0}% больше света", R(15f, 25f, 35f, 50f)),
                U(UpgradeId.FireArmor, def, "Fire Armor", "Огненная броня", "Damage taken −{0}%", "Получаемый урон −{0}%", R(5f, 8f, 12f, 16f), null, 4),
                U(UpgradeId.QuickSteps, def, "Quick Steps", "Быстрые шаги", "Move speed +{0}%", "Скорость движения +{0}%", R(5f, 8f, 12f, 16f)),
                shield,
                nova,
                U(UpgradeId.LastReserve, def, "Last Reserve", "Последний резерв", "Below 20% light, damage +{0}%",
                    "При свете ниже 20% урон +{0}%", R(20f, 30f, 45f, 60f)),
                U(UpgradeId.SolarBurst, abl, "Solar Burst", "Солнечный взрыв", "Burst damage +{0}%, radius +{1} m",
                    "Урон взрыва +{0}%, радиус +{1} м", power, R(0.3f, 0.5f, 0.8f, 1.2f)),
                U(UpgradeId.BlazeDash, abl, "Blaze Dash", "Огненный рывок", "Dash damage +{0}%, cooldown −{1}%",
                    "Урон рывка +{0}%, перезарядка −{1}%", power, R(5f, 8f, 10f, 15f)),
                U(UpgradeId.PiercingRay, abl, "Piercing Ray", "Пронзающий луч", "Ray chance +{0}%", "Шанс луча +{0}%", R(3f, 5f, 7f, 10f)),
                U(UpgradeId.TripleSpark, abl, "Triple Spark", "Тройная искра", "Triple chance +{0}%", "Шанс тройной искры +{0}%", R(3f, 5f, 7f, 10f)),
                U(UpgradeId.OrbitingFlames, abl, "Orbiting Flames", "Кружащее пламя", "Orb damage +{0}%, orbs +{1}",
                    "Урон сфер +{0}%, сфер +{1}", power, R(1f, 1f, 1f, 2f)),
                U(UpgradeId.Meteor, abl, "Meteor", "Метеор", "Meteor damage +{0}%, radius +{1} m",
                    "Урон метеора +{0}%, радиус +{1} м", power, R(0.3f, 0.5f, 0.8f, 1.2f)),
                U(UpgradeId.FlameTrail, abl, "Flame Trail", "Огненный след", "Trail damage +{0}%, duration +{1} s",
                    "Урон следа +{0}%, длительность +{1} с", power, R(0.5f, 1f, 1.5f, 2f)),
                U(UpgradeId.Phoenix, abl, "Phoenix", "Феникс", "Phoenix power +{0}%, cooldown −{1}%",
                    "Сила феникса +{0}%, перезарядка −{1}%", R(10f, 15f, 20f, 30f), R(5f, 8f, 12f, 16f)),
                U(UpgradeId.ChainSpark, abl, "Chain Spark", "Цепная искра", "Chain damage +{0}%, jumps +{1}",
                    "Урон цепи +{0}%, прыжков +{1}", power, R(1f, 1f, 2f, 2f)),
                U(UpgradeId.Beacon, abl, "Beacon", "Маяк", "Beacon power +{0}%, duration +{1} s",
                    "Сила маяка +{0}%, длительность +{1} с", power, R(1f, 2f, 3f, 4f)),
                U(UpgradeId.SolarLance, abl, "Solar Lance", "Солнечное копьё", "Lance damage +{0}%, length +{1} m",
                    "Урон копья +{0}%, длина +{1} м", power, R(0.5f, 1f, 1.5f, 2f)),
                U(UpgradeId.Ignite, abl, "Ignite", "Поджог", "Ignite chance +{0}%, burn damage +{1}%",
                    "Шанс поджога +{0}%, урон горения +{1}%", R(5f, 7f, 10f, 14f), R(10f, 15f, 20f, 30f)),
                U(UpgradeId.ShadowBurst, abl, "Shadow Burst", "Взрывные тени", "Burst chance +{0}%, damage +{1}%",
                    "Шанс взрыва +{0}%, урон +{1}%", R(5f, 7f, 10f, 14f), R(10f, 15f, 20f, 30f)),
                U(UpgradeId.CriticalFire, abl, "Critical Fire", "Критический огонь", "Crit chance +{0}%, crit damage +{1}%",
                    "Шанс крита +{0}%, урон крита +{1}%", R(4f, 6f, 8f, 12f), R(10f, 15f, 25f, 35f)),
                U(UpgradeId.LightLeech, abl, "Light Leech", "Вампиризм света", "Light leech {0}% stronger",
                    "Вампиризм света сильнее на {0}%", R(15f, 25f, 35f, 50f)),
                U(UpgradeId.Reflection, abl, "Reflection", "Отражение", "Reflected damage +{0}%, radius +{1} m",
                    "Урон отражения +{0}%, радиус +{1} м", power, R(0.3f, 0.5f, 0.8f, 1f)),
                U(UpgradeId.SecondWind, abl, "Second Wind", "Второе дыхание", "Revival gives back {0}% more of the max light",
                    "Воскрешение возвращает ещё {0}% максимума света", R(5f, 8f, 12f, 16f)),
                U(UpgradeId.Magnet, abl, "Magnet", "Магнит", "Pickup radius +{0}%", "Радиус подбора +{0}%", R(10f, 15f, 22f, 30f)),
                U(UpgradeId.FireStep, abl, "Fire Step", "Огненная поступь", "Step fire damage +{0}%, steps {1}% closer",
                    "Урон поступи +{0}%, шаги чаще на {1}%", power, R(5f, 8f, 10f, 15f)),
            };
        }
    }
}
