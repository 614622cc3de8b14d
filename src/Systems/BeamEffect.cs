/*
 * Shows a pooled beam as a stretched mesh laid flat along a shot direction and fades its alpha
 * over a set lifetime. Play stores the colour and duration, places the mesh through SetPose and
 * applies the first frame. Update then advances the timer and applies the fade curve through a
 * MaterialPropertyBlock. When the time runs out, it returns the object to ObjectPool, or
 * deactivates it if no pool exists.
 */
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Пулируемый эффект линейного удара: вытянутый меш вдоль направления выстрела, гаснущий по кривой.
    /// </summary>
    public class BeamEffect : MonoBehaviour, IPoolable
    {
        /// <summary>
        /// The property id is looked up once and reused in every Apply.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_BaseColor");

        [SerializeField] private Renderer beamRenderer;
        // Прозрачность по нормированному времени жизни луча.
        [SerializeField] private AnimationCurve fade = new AnimationCurve(
            new Keyframe(0f, 0.2f), new Keyframe(0.15f, 1f), new Keyframe(0.85f, 1f), new Keyframe(1f, 0f));

        /// <summary>
        /// Lets each beam carry its own colour without a separate material per renderer.
        /// </summary>
        private MaterialPropertyBlock block;
        private float duration = 1f;
        private float timer;
        private Color color;
        private bool playing;
        private float width;
        private float length;

        private void Awake()
        {
            block = new MaterialPropertyBlock();
        }

        public void OnSpawned()
        {
        }

        public void OnDespawned()
        {
            playing = false;
        }

        public void Play(Vector3 origin, Vector3 dir, float beamLength, float beamWidth, Color tint, float time)
        {
            color = tint;
            // The 0.05 s floor keeps timer / duration finite in Update.
            duration = Mathf.Max(0.05f, time);
            timer = 0f;
            playing = true;
            SetPose(origin, dir, beamLength, beamWidth);
            Apply(0f);
        }

        public void SetPose(Vector3 origin, Vector3 dir, float beamLength, float beamWidth)
        {
            // The direction is flattened onto the ground plane; a near-zero result falls back to
            // world forward so LookRotation gets a usable axis.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = Vector3.forward;
            }

            dir.Normalize();
            length = beamLength;
            width = beamWidth;
            // Меш куба с пивотом в центре: середина луча должна лежать на полпути вдоль выстрела.
            transform.SetPositionAndRotation(
                new Vector3(origin.x, 0.07f, origin.z) + dir * (length * 0.5f),
                Quaternion.LookRotation(dir, Vector3.up));
            // Local z carries the length and x the width, since LookRotation points local z along
            // dir.
            transform.localScale = new Vector3(width, 1f, length);
        }

        private void Update()
        {
            if (!playing)
            {
                return;
            }

            // Uses scaled delta time, so the fade stops while timeScale is 0.
            timer += Time.deltaTime;
            float k = Mathf.Clamp01(timer / duration);
            Apply(k);
            if (k >= 1f)
            {
                playing = false;
                if (ObjectPool.Instance != null)
                {
                    ObjectPool.Instance.Release(gameObject);
                }
                else
                {
                    gameObject.SetActive(false);
                }
            }
        }

        private void Apply(float k)
        {
            if (beamRenderer == null)
            {
                return;
            }

            Color c = color;
            // Tint alpha 0.8 at k 0 gives 0.8 * 0.2 = 0.16; between 15% and 85% of the lifetime it
            // stays 0.8.
            c.a *= fade.Evaluate(k);
            // Reading the block first keeps any other properties already set on this renderer.
            beamRenderer.GetPropertyBlock(block);
            block.SetColor(ColorId, c);
            beamRenderer.SetPropertyBlock(block);
        }
    }
}
