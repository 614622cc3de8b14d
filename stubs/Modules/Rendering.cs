// Stand-in for the Unity engine: camera projection and rendering, particle, animation and post-process parts that keep their values and draw nothing. Not the engine.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public class Volume : MonoBehaviour
    {
        public float weight = 1f;
    }
}

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The field of view is fixed at 60 here. In Unity, fieldOfView is a settable property that
        /// only defaults to 60.
        /// </summary>
        private const float fieldOfView = 60f;

        /// <summary>First enabled camera on an active live object tagged "MainCamera" or named "Main Camera".</summary>
        public static Camera main
        {
            // Unity finds the main camera by the MainCamera tag only, so matching on the name is
            // an addition in this stub.
            get
            {
                foreach (GameObject go in Engine.AllObjects)
                {
                    if (!go.activeInHierarchy || (go.tag != "MainCamera" && go.name != "Main Camera")) continue;
                    Camera c = go.GetComponent<Camera>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }

        /// <summary>Perspective on the Screen's aspect: x, y in 0..1 across the view, z the depth along forward.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            float z = Vector3.Dot(d, transform.forward);
            float h = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;
            float w = h * Screen.width / Screen.height;
            return new Vector3(0.5f + Vector3.Dot(d, transform.right) / (2f * w), 0.5f + Vector3.Dot(d, transform.up) / (2f * h), z);
        }
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public float range = 10f;
        public int renderingLayerMask = -1;
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties);
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class TrailRenderer : Renderer
    {
        public Gradient colorGradient = new Gradient();
        public bool emitting = true;
        public float time = 5f;
        public float widthMultiplier = 1f;

        public void Clear()
        {
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => colors[nameID] = value;

        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : default;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            colors.Clear();
            foreach (KeyValuePair<int, Color> kv in other.colors) colors[kv.Key] = kv.Value;
        }
    }

    public class Material : Object
    {
        private readonly MaterialPropertyBlock colors = new MaterialPropertyBlock();

        public Color GetColor(int nameID) => colors.GetColor(nameID);

        public void SetColor(int nameID, Color value) => colors.SetColor(nameID, value);
    }

    public sealed class Mesh : Object
    {
        public int subMeshCount = 1;
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        /// <summary>The same id for the same name, for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public struct RenderParams
    {
        public Bounds worldBounds;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public int layer;

        public RenderParams(Material mat)
        {
            // The material is dropped here, while Unity's RenderParams keeps it in its material
            // field.
            this = default;
        }
    }

    public static class Graphics
    {
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData,
            int instanceCount = -1, int startInstance = 0)
        {
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public sealed class ParticleSystem : Component
    {
        [SerializeField] private MinMaxCurve rate = 10f;

        public struct MinMaxCurve
        {
            public float constant;

            public MinMaxCurve(float constant) => this.constant = constant;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system) => this.system = system;

            public MinMaxCurve rateOverTime
            {
                get => system.rate;
                set => system.rate = value;
            }
        }

        public EmissionModule emission => new EmissionModule(this);

        public void Play(bool withChildren = true)
        {
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
        }

        public void Clear(bool withChildren = true)
        {
        }
    }

    public sealed class Animator : Behaviour
    {
        public float speed = 1f;

        public static int StringToHash(string name) => Shader.PropertyToID(name);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
        }

        public void Rebind()
        {
        }

        /// <summary>
        /// This stub discards the value, as it also does in SetFloat and SetTrigger. In Unity,
        /// GetBool and GetFloat read back the parameters that were set.
        /// </summary>
        public void SetBool(int id, bool value)
        {
        }

        public void SetFloat(int id, float value)
        {
        }

        public void SetTrigger(int id)
        {
        }

        /// <summary>Evaluates the animation by deltaTime: nothing to evaluate here.</summary>
        public void Update(float deltaTime)
        {
        }
    }
}
