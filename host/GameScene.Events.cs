/*
 * Adds the timed parts of a run to the game scene: two reward chests, two darkness waves, four
 * braziers, on-screen arrows that point to chests and braziers, the chest roulette panel, the
 * boss, and the sound and music objects. All of it runs through one MapEvents object that holds
 * the wave data, the spawner and the chest's enemy data. The wave manager, the HUD, the indicators
 * and the world audio all read that same object. The chest and the boss are built as enemies with
 * externalControl and externalDeath set, so other components drive their movement and their end.
 */
using Firewall.Boss;
using Firewall.Enemies;
using Firewall.RPG;
using Firewall.Systems;
using Firewall.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using static Firewall.Host.SceneKit;

namespace Firewall.Host
{
    /// <summary>The events of the "Game" scene: chests, darkness and braziers, the boss, sound and music.</summary>
    public static partial class GameScene
    {
        /// <summary>
        /// Build calls this after the HUD, the upgrade manager, the wave data, the spawner, the
        /// canvas, Ember's light and the effect prefabs are all in the context, and every one of
        /// them is read here. Calling it earlier would hand null references to MapEvents, the HUD,
        /// the roulette panel and the boss.
        /// </summary>
        static partial void BuildEvents(GameSceneContext ctx)
        {
            WaveData wave = ctx.Wave;
            // chestHealth is kept on the wave data apart from the 100 that Chest passes to its
            // EnemyData.
            wave.chestHealth = 120f;
            // Read against the segments that Waves builds, the Rare chest at 150 s falls in
            // "Gathering" (60–180 s) and the Epic chest at 450 s in "Wraiths" (360–540 s).
            wave.chests.Add(new WaveData.ChestEvent { time = 150f, minRarity = Rarity.Rare });
            wave.chests.Add(new WaveData.ChestEvent { time = 450f, minRarity = Rarity.Epic });
            // The darkness waves at 270 s and 600 s fall in "Shadows" and "Last light". During
            // each one, light drains at 0.5 per second.
            wave.darknessWaves.Add(270f);
            wave.darknessWaves.Add(600f);
            wave.darknessDrainPerSecond = 0.5f;

            var events = Add<MapEvents>(Obj("MapEvents"));
            Set(events, "waveData", wave);
            Set(events, "spawner", ctx.Spawner);
            Set(events, "chestData", Chest(ctx));
            Set(events, "darknessVolume", Add<Volume>(Obj("DarknessVolume")));
            // The wave manager and the HUD get the same MapEvents instance that the indicators and
            // the world audio get further down.
            Set(ctx.Waves, "mapEvents", events);
            Set(ctx.Hud, "mapEvents", events);
            Set(ctx.Hud, "darknessText", Text("darknessText", ctx.Hud.transform));

            // The pair on the camera's side first: from the centre they are the nearest, and off screen.
            float d = ctx.ArenaHalfSize.x * 0.75f;
            // With the 24 m arena half size, d is 18, so the braziers stand at (18, 0, −18), (−18,
            // 0, −18), (18, 0, 18) and (−18, 0, 18). These are the four diagonal corners, 75% of
            // the way to each edge.
            foreach (Vector3 p in new[] { new Vector3(d, 0f, -d), new Vector3(-d, 0f, -d), new Vector3(d, 0f, d), new Vector3(-d, 0f, d) })
                Brazier(p);

            Roulette(ctx);
            Indicator(ctx, events, OffscreenIndicator.Mode.Chest, "chest");
            Indicator(ctx, events, OffscreenIndicator.Mode.Brazier, "brazier");
            Set(ctx.Waves, "boss", Boss(ctx));

            // The audio manager gets no parent. WorldAudio goes on the same object so that it
            // plays the world sounds through that manager's library.
            AudioManager audio = Assets.AddAudio();
            var world = Add<WorldAudio>(audio.gameObject);
            Set(world, "waves", ctx.Waves);
            Set(world, "mapEvents", events);
            var music = Add<MusicDirector>(Obj("Music"));
            Set(music, "emberLight", ctx.Light);
            Set(music, "music", Clip("music"));
        }

        /// <summary>The chest is an enemy that stands still and hits nothing; its death opens the roulette.</summary>
        private static EnemyData Chest(GameSceneContext ctx)
        {
            // Tier 0, 100 health, speed 0, contact damage 0 and no XP. With sparkDropChance also
            // 0, killing the chest drops nothing through the normal enemy rewards.
            EnemyData data = Data(ctx, "Chest", 0, 100f, 0f, 0f, 0);
            data.sparkDropChance = 0f;

            GameObject go = Prefab("Chest");
            go.layer = ctx.EnemyLayer;
            var enemy = Add<EnemyController>(go);
            Set(enemy, "data", data);
            Set(enemy, "externalControl", true);
            var box = Add<BoxCollider>(go);
            box.center = new Vector3(0f, 0.5f, 0f);
            box.size = new Vector3(1.2f, 1f, 0.9f);
            GameObject body = Child("Visual", go.transform);
            var renderer = Add<MeshRenderer>(body);
            // No line here adds EnemyHealth. The lookup expects it to have arrived with
            // EnemyController.
            var health = go.GetComponent<EnemyHealth>();
            Set(health, "externalDeath", true);
            Set(health, "visual", body.transform);
            Set(health, "flashRenderers", new Renderer[] { renderer });

            var chest = Add<TreasureChest>(go);
            // The box spans y 0 to 1 and z −0.45 to 0.45, so the lid's pivot sits at the top back
            // edge of the box, where a hinge would be.
            GameObject lid = Child("Lid", body.transform, new Vector3(0f, 1f, -0.45f));
            Add<MeshRenderer>(lid);
            Set(chest, "lid", lid.transform);
            Set(chest, "glowLight", Add<Light>(Child("Glow", go.transform, new Vector3(0f, 1.5f, 0f))));
            GameObject beam = Child("Beam", go.transform);
            Add<MeshRenderer>(beam);
            Set(chest, "beam", beam.transform);
            // The finished chest object becomes the prefab of its own EnemyData, and MapEvents
            // receives that data as chestData.
            data.prefab = go;
            return data;
        }

        private static void Brazier(Vector3 position)
        {
            GameObject go = Obj("Brazier");
            go.transform.position = position;
            Transform t = go.transform;
            var brazier = Add<Brazier>(go);
            Add<MeshRenderer>(Child("Bowl", t));
            Set(brazier, "fire", Add<ParticleSystem>(Child("Fire", t, new Vector3(0f, 1f, 0f))));
            Set(brazier, "fireLight", Add<Light>(Child("FireLight", t, new Vector3(0f, 1.6f, 0f))));
            GameObject ring = Child("ZoneRing", t, new Vector3(0f, 0.05f, 0f));
            ring.transform.localScale = new Vector3(24f, 1f, 24f);
            Add<MeshRenderer>(ring);
            Set(brazier, "zoneRing", ring.transform);
            GameObject embers = Child("Embers", t, new Vector3(0f, 0.9f, 0f));
            Add<MeshRenderer>(embers);
            Set(brazier, "embers", embers.transform);
            GameObject halo = Child("Halo", t, new Vector3(0f, 1.4f, 0f));
            Add<MeshRenderer>(halo);
            Set(brazier, "halo", halo);
            GameObject marker = Child("Marker", t, new Vector3(0f, 3f, 0f));
            Add<MeshRenderer>(marker);
            Set(brazier, "marker", marker.transform);
        }

        private static void Roulette(GameSceneContext ctx)
        {
            var panel = Add<ChestRoulettePanel>(Ui("ChestRoulette", ctx.Canvas));
            GameObject root = Ui("chestRoulette", panel.transform);
            Set(panel, "upgrades", ctx.Upgrades);
            Set(panel, "root", root);
            Set(panel, "group", Add<CanvasGroup>(root));
            Text("chestTitle", root.transform, "", "chest.title");
            // The four arrays are parallel. Index i in slots, slotNames, slotRarity and slotFrames
            // all belong to the same "slot" + i object, so the panel must read them with one
            // shared index.
            var slots = new RectTransform[7];
            var names = new TMP_Text[7];
            var rarities = new TMP_Text[7];
            var frames = new Image[7];
            for (int i = 0; i < 7; i++)
            {
                GameObject slot = Ui("slot" + i, root.transform);
                Add<CanvasGroup>(slot);
                slots[i] = (RectTransform)slot.transform;
                frames[i] = Add<Image>(slot);
                names[i] = Text("slotName" + i, slot.transform);
                rarities[i] = Text("slotRarity" + i, slot.transform);
            }
            Set(panel, "slots", slots);
            Set(panel, "slotNames", names);
            Set(panel, "slotRarity", rarities);
            Set(panel, "slotFrames", frames);
            Set(panel, "resultText", Text("resultText", root.transform));
            Set(panel, "takeButton", Button("takeButton", root.transform, "chest.take"));
        }

        private static void Indicator(GameSceneContext ctx, MapEvents events, OffscreenIndicator.Mode mode, string name)
        {
            // The first letter of name is upper-cased for the holder object, so "chest" yields
            // "ChestIndicator", with "chestMarker", "chestArrow" and "chestDistance" below it. An
            // empty name would throw on name[0].
            var indicator = Add<OffscreenIndicator>(Ui(char.ToUpperInvariant(name[0]) + name.Substring(1) + "Indicator", ctx.Canvas));
            GameObject root = Ui(name + "Marker", indicator.transform);
            Set(indicator, "mode", mode);
            Set(indicator, "mapEvents", events);
            Set(indicator, "root", root.transform);
            Set(indicator, "arrow", Image(name + "Arrow", root.transform).rectTransform);
            Set(indicator, "distanceText", Text(name + "Distance", root.transform));
        }

        /// <summary>The Devourer: inactive until the wave manager calls it; it moves and dies by its own controller.</summary>
        private static BossController Boss(GameSceneContext ctx)
        {
            // Tier 100, 10000 health, speed 2.6, no contact damage and no XP. With sparkDropChance
            // at 0, the boss gives nothing through the normal kill rewards.
            EnemyData data = Data(ctx, "Devourer", 100, 10000f, 2.6f, 0f, 0);
            data.sparkDropChance = 0f;

            // The boss object is created with false as the third argument, unlike the other
            // objects here.
            GameObject go = Obj("Boss", null, false);
            go.layer = ctx.EnemyLayer;
            Transform t = go.transform;
            var enemy = Add<EnemyController>(go);
            // The sphere's 1.4 m radius matches the bodyRadius given to EnemyController, and its
            // centre 1.5 m up sits in the middle of the body.
            var sphere = Add<SphereCollider>(go);
            sphere.center = new Vector3(0f, 1.5f, 0f);
            sphere.radius = 1.4f;
            GameObject visual = Child("BossVisual", t);
            var body = Add<MeshRenderer>(visual);
            Set(enemy, "data", data);
            Set(enemy, "externalControl", true);
            Set(enemy, "visual", visual.transform);
            Set(enemy, "bodyRadius", 1.4f);
            var health = go.GetComponent<EnemyHealth>();
            Set(health, "externalDeath", true);
            Set(health, "visual", visual.transform);
            Set(health, "flashRenderers", new Renderer[] { body });
            var anim = Add<EnemyAnimator>(go);
            Set(anim, "animator", Add<Animator>(visual));

            var boss = Add<BossController>(go);
            Set(boss, "enemy", enemy);
            Set(boss, "health", health);
            Set(boss, "anim", anim);
            Set(boss, "visual", visual.transform);
            Set(boss, "glowRenderers", new Renderer[] { body });
            Set(boss, "coreLight", Add<Light>(Child("CoreLight", visual.transform, new Vector3(0f, 2f, 0f))));
            Set(boss, "swordTrail", Add<TrailRenderer>(Child("Sword", visual.transform, new Vector3(0.9f, 1.2f, 0.6f))));
            Set(boss, "spawner", ctx.Spawner);
            Set(boss, "waveData", ctx.Wave);
            // The same array of ghost, shade and wraith data is passed as both summonPool and
            // summonOrder.
            Set(boss, "summonPool", ctx.Enemies);
            Set(boss, "summonOrder", ctx.Enemies);
            // The boss reuses the pooled ring, disc, beam and burst effect prefabs that Ember's
            // abilities also use.
            Set(boss, "ringPrefab", ctx.Ring);
            Set(boss, "discPrefab", ctx.Disc);
            Set(boss, "beamPrefab", ctx.Beam);
            Set(boss, "burstPrefab", ctx.Burst);

            var bones = new Transform[4];
            Transform parent = visual.transform;
            for (int i = 0; i < bones.Length; i++)
            {
                // Each bone becomes the child of the one before, so the offsets add up. The first
                // bone sits at (0, 0.8, −0.6) under the visual, and the next three are each 0.6 m
                // further back, at z −1.2, −1.8 and −2.4, all 0.8 m up.
                parent = Child("Tail" + (i + 1), parent, new Vector3(0f, i == 0 ? 0.8f : 0f, -0.6f)).transform;
                bones[i] = parent;
            }
            Set(Add<BossTail>(visual), "bones", bones);
            return boss;
        }
    }
}
