/*
 * Scatters grass and shrub instances over a square arena once, then draws them every frame with
 * GPU instancing around the player, or around the world origin in the editor. Build walks a grid
 * of chunks and, for each layer, draws candidate positions from one seeded generator. It discards
 * candidates outside the arena, inside the clear centre circle or inside an exclusion circle, and
 * thins the rest by DirtMask weighted by the layer's dirtPreference; heights come from HeightAt.
 * Matrices are stored per chunk in layer order, so Update pairs chunk.perLayer[i] with layers[i].
 * OnValidate only marks the data stale, and the next Update rebuilds it.
 */
using System.Collections.Generic;
using Firewall.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Firewall.Systems
{
    /// <summary>
    /// Трава/кустарник вокруг игрока — GPU-инстансинг (Graphics.RenderMeshInstanced), по draw call
    /// на чанк × слой × подменеш. Чанки строятся один раз по сетке арены, рисуются только в радиусе обзора.
    /// Плотность слоя на земляных тропах (маска Перлина) задаётся его предпочтением dirtPreference.
    /// </summary>
    [ExecuteAlways]
    public class InstancedFoliage : MonoBehaviour
    {
        /// <summary>
        /// One kind of plant; its index in layers also indexes each chunk's perLayer arrays.
        /// </summary>
        [System.Serializable]
        public class Layer
        {
            public string name;
            public Mesh mesh;
            public Material[] materials;
            [Tooltip("0 — только на траве, 1 — только на земляных тропах, 0.5 — везде")]
            [Range(0f, 1f)]
            public float dirtPreference;
            public bool castShadows;
            [Tooltip("Смещение/поворот меша внутри модели (из FBX)")]
            public Matrix4x4 meshOffset = Matrix4x4.identity;
            [Tooltip("Экземпляров на квадратный метр")]
            public float density = 0.5f;
            /// <summary>
            /// The uniform scale is picked linearly between x and y.
            /// </summary>
            public Vector2 scaleRange = new Vector2(0.8f, 1.2f);
        }

        [SerializeField] private List<Layer> layers = new List<Layer>();
        [SerializeField] private float arenaHalfSize = 62f;
        [SerializeField] private float chunkSize = 16f;
        [SerializeField] private float viewRadius = 34f;
        [SerializeField] private int seed = 1337;
        [SerializeField] private float clearCenterRadius = 3f;
        [Tooltip("Зоны без травы: (x, z, радиус) — пруды, дворы домов, подножия скал")]
        [SerializeField] private List<Vector4> exclusions = new List<Vector4>();
        [Tooltip("Зоны с рельефом (x, z, радиус): высота травы берётся лучом вниз по raiseMask (верх скал, пандусы)")]
        [SerializeField] private List<Vector4> raiseZones = new List<Vector4>();
        [Tooltip("Рисовать в редакторе вне Play Mode (вокруг центра)")]
        [SerializeField] private bool drawInEditMode = true;

        public List<Layer> Layers => layers;
        public List<Vector4> Exclusions => exclusions;
        public List<Vector4> RaiseZones => raiseZones;
        public LayerMask RaiseMask { get => raiseMask; set => raiseMask = value; }

        [SerializeField] private LayerMask raiseMask;

        /// <summary>
        /// With raiseMask empty every point sits at y = 0. Otherwise the first raise zone whose
        /// circle contains the point, rim included, decides: a ray cast down from y = 30 over 40 m
        /// returns the hit height, or 0 on a miss. Later zones are not tried once one contains the
        /// point.
        /// </summary>
        private float HeightAt(float x, float z)
        {
            if (raiseMask.value == 0) return 0f;
            for (int i = 0; i < raiseZones.Count; i++)
            {
                var z4 = raiseZones[i];
                float dx = x - z4.x, dz = z - z4.y;
                if (dx * dx + dz * dz > z4.z * z4.z) continue;
                if (Physics.Raycast(new Vector3(x, 30f, z), Vector3.down, out var hit, 40f,
                        raiseMask, QueryTriggerInteraction.Ignore))
                    return hit.point.y;
                return 0f;
            }
            return 0f;
        }

        /// <summary>
        /// True when the point lies strictly inside any (x, z, radius) circle; a point exactly on
        /// the rim keeps its grass.
        /// </summary>
        private bool Excluded(float x, float z)
        {
            for (int i = 0; i < exclusions.Count; i++)
            {
                var z4 = exclusions[i];
                float dx = x - z4.x, dz = z - z4.y;
                if (dx * dx + dz * dz < z4.z * z4.z) return true;
            }
            return false;
        }

        private class Chunk
        {
            public Vector3 center;
            /// <summary>
            /// One matrix array per layer, in the order layers had at build time; an array may be
            /// empty.
            /// </summary>
            public List<Matrix4x4[]> perLayer = new List<Matrix4x4[]>();
        }

        private readonly List<Chunk> chunks = new List<Chunk>();
        /// <summary>
        /// Cleared by OnValidate so the next Update rebuilds after an inspector edit.
        /// </summary>
        private bool built;

        private void OnEnable()
        {
            // With ExecuteAlways this also runs in edit mode, which gives the editor preview its
            // data.
            Build();
        }

        private void OnValidate()
        {
            built = false;
        }

        public void Build()
        {
            chunks.Clear();
            // HeightAt raycasts read collider positions, so pending transform changes are pushed
            // to physics first.
            if (raiseZones.Count > 0) Physics.SyncTransforms();

            // Chunks tile from −arenaHalfSize: with 62 and 16 this is ceil(124/16) = 8, an 8×8
            // grid reaching x = 66, and the arena check below drops points past 62.
            int gridSize = Mathf.CeilToInt(arenaHalfSize * 2f / chunkSize);
            // A fixed seed makes every rebuild produce the same layout.
            var rng = new System.Random(seed);
            var layerMatrices = new List<Matrix4x4>(2048);

            for (int gx = 0; gx < gridSize; gx++)
            for (int gz = 0; gz < gridSize; gz++)
            {
                var chunk = new Chunk();
                float cx = -arenaHalfSize + gx * chunkSize;
                float cz = -arenaHalfSize + gz * chunkSize;
                chunk.center = new Vector3(cx + chunkSize * 0.5f, 0f, cz + chunkSize * 0.5f);

                foreach (var layer in layers)
                {
                    // The scratch list is reused for every chunk and layer; ToArray copies it out
                    // before the next clear.
                    layerMatrices.Clear();
                    int count = Mathf.RoundToInt(layer.density * chunkSize * chunkSize);
                    for (int i = 0; i < count; i++)
                    {
                        float x = cx + (float)rng.NextDouble() * chunkSize;
                        float z = cz + (float)rng.NextDouble() * chunkSize;
                        float s = Mathf.Lerp(layer.scaleRange.x, layer.scaleRange.y, (float)rng.NextDouble());
                        float yaw = (float)rng.NextDouble() * 360f;
                        // All five random draws happen before any rejection, so editing exclusions
                        // does not shift the random stream for later candidates; changing layer
                        // count, density or chunk size does.
                        float r = (float)rng.NextDouble();
                        if (Mathf.Abs(x) > arenaHalfSize || Mathf.Abs(z) > arenaHalfSize) continue;
                        if (x * x + z * z < clearCenterRadius * clearCenterRadius) continue;
                        if (Excluded(x, z)) continue;

                        float dirt = DirtMask(x, z);
                        // предпочтение: 0 — только трава, 1 — только тропы
                        float weight = Mathf.Lerp(1f - dirt, dirt, layer.dirtPreference);
                        // r is uniform in [0,1), so a candidate survives with probability equal to
                        // weight.
                        if (r > weight) continue;

                        var pos = new Vector3(x, HeightAt(x, z), z);
                        var m = Matrix4x4.TRS(pos, Quaternion.Euler(0f, yaw, 0f), Vector3.one * s);
                        layerMatrices.Add(m * layer.meshOffset);
                    }
                    chunk.perLayer.Add(layerMatrices.ToArray());
                }
                chunks.Add(chunk);
            }
            built = true;
        }

        private void Update()
        {
            // Rebuilds here once OnValidate has marked the data stale.
            if (!built) Build();

            Vector3 center;
            var gm = GameManager.Instance;
            // In Play Mode nothing is drawn until a player exists; outside Play Mode drawing
            // centres on the origin only if drawInEditMode is set.
            if (Application.isPlaying && gm != null && gm.Player != null)
                center = gm.Player.position;
            else if (!Application.isPlaying && drawInEditMode)
                center = Vector3.zero;
            else
                return;

            // Half a chunk diagonal is about 0.71·chunkSize, so the 0.75 margin keeps chunks whose
            // corner reaches the view radius: 34 + 12 = 46 m with the defaults.
            float maxDist = viewRadius + chunkSize * 0.75f;
            foreach (var chunk in chunks)
            {
                if ((chunk.center - center).sqrMagnitude > maxDist * maxDist) continue;
                // Both bounds are checked because layers can hold more entries than the last build
                // produced.
                for (int li = 0; li < layers.Count && li < chunk.perLayer.Count; li++)
                {
                    var layer = layers[li];
                    var matrices = chunk.perLayer[li];
                    if (layer.mesh == null || matrices.Length == 0 || layer.materials == null) continue;

                    // One draw per submesh with the material at the same index; a submesh without
                    // a material is skipped.
                    for (int sm = 0; sm < layer.mesh.subMeshCount && sm < layer.materials.Length; sm++)
                    {
                        var mat = layer.materials[sm];
                        if (mat == null) continue;
                        // The culling box covers the chunk footprint and spans y −3 to 7 around a
                        // centre lifted 2 m.
                        var rp = new RenderParams(mat)
                        {
                            shadowCastingMode = layer.castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off,
                            receiveShadows = true,
                            layer = gameObject.layer,
                            worldBounds = new Bounds(chunk.center + Vector3.up * 2f, new Vector3(chunkSize, 10f, chunkSize))
                        };
                        // Matrices are sent in slices of at most 1023, each beginning at start:
                        // 2500 instances become calls of 1023, 1023 and 454.
                        for (int start = 0; start < matrices.Length; start += 1023)
                        {
                            Graphics.RenderMeshInstanced(rp, layer.mesh, sm, matrices,
                                Mathf.Min(1023, matrices.Length - start), start);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a weight in [0,1] for a world point: 1 on trails or clearings, 0 on open grass.
        /// Each octave measures how far noise sits from 0.5; a ≤ 0.018 gives m = 1 and a ≥ 0.045
        /// gives 0, and the second octave uses narrower edges.
        /// </summary>
        public static float DirtMask(float x, float z)
        {
            // широкие изогнутые тропы: |шум−0.5| мал → тропа; две октавы со сдвигом
            float a = Mathf.Abs(Mathf.PerlinNoise(x * 0.022f + 31.7f, z * 0.022f + 12.3f) - 0.5f);
            float m = 1f - Smooth(0.018f, 0.045f, a);
            float b = Mathf.Abs(Mathf.PerlinNoise(x * 0.017f + 91.1f, z * 0.017f + 47.9f) - 0.5f);
            m = Mathf.Max(m, 1f - Smooth(0.014f, 0.036f, b));
            // круглые поляны
            float patch = Mathf.PerlinNoise(x * 0.06f + 7.7f, z * 0.06f + 3.3f);
            // Noise above 0.74 makes a full clearing, and below 0.66 none.
            float p = Smooth(0.66f, 0.74f, patch);
            // дрожание границ
            float jitter = Mathf.PerlinNoise(x * 0.4f, z * 0.4f) * 0.25f;
            // Jitter is scaled by 1 − max, so full paths stay at 1 while partial edges erode: 0.5
            // with jitter 0.2 becomes 0.4.
            return Mathf.Clamp01(Mathf.Max(m, p) - jitter * (1f - Mathf.Max(m, p)));
        }

        /// <summary>
        /// Smoothstep: maps x between e0 and e1 to a clamped t, then returns 3t² − 2t³;
        /// Smooth(0.018, 0.045, 0.0315) gives t = 0.5 and a result of 0.5.
        /// </summary>
        public static float Smooth(float e0, float e1, float x)
        {
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }
    }
}
