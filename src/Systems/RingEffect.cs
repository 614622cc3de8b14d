/*
 * A ground ring that grows from a start radius to a target radius and fades out, then returns
 * itself to the pool. Spawning alone does nothing visible: Update is idle until Play sets the
 * radii, tint and timer. Each frame, Apply turns normalized time into an x/z scale and a faded
 * colour. The colour is set through a MaterialPropertyBlock so rings keep sharing one material.
 */
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Расширяющееся и гаснущее кольцо на земле:
    /// проигрывает кривые scale-in/fade-out и через duration возвращается в пул.
    /// Цвет — через MaterialPropertyBlock: один общий материал, не копируем его на каждое кольцо.
    /// </summary>
    public class RingEffect : MonoBehaviour, IPoolable
    {
        [SerializeField]
        private Renderer ringRenderer;

        [SerializeField]
        private float duration = 0.35f;

        [Tooltip("Кривая масштаба 0→1 (итоговый диаметр = radius × 2)")]
        [SerializeField]
        private AnimationCurve expand = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [Tooltip("Кривая прозрачности: 1 → 0")]
        [SerializeField]
        private AnimationCurve fade = new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(0.6f, 0.8f), new Keyframe(1f, 0f));

        [SerializeField]
        private bool useUnscaledTime;

        /// <summary>
        /// The shader property ID is looked up once and reused for every ring.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_BaseColor");

        private MaterialPropertyBlock block;

        /// <summary>
        /// Target radius in metres; the scale set on x and z is twice this value.
        /// </summary>
        private float radius = 3f;

        private float startRadius;

        private Color color = Color.white;

        private float timer;

        private bool playing;

        private void Awake()
        {
            block = new MaterialPropertyBlock();
        }

        public void OnSpawned()
        {
        }

        public void OnDespawned()
        {
            // Clearing playing on despawn stops a ring released elsewhere from finishing its
            // animation while it sits in the pool.
            playing = false;
        }

        /// <summary>Запустить: увеличить как fromRadius→targetRadius, проявиться, исчезнуть.</summary>
        public void Play(float targetRadius, Color tint, float time = -1f, float fromRadius = 0f)
        {
            radius = targetRadius;
            startRadius = fromRadius;
            color = tint;

            if (time > 0f)
            {
                // A positive time overwrites the serialized duration on this instance, and the new
                // value stays for later Play calls that pass no time.
                duration = time;
            }

            timer = 0f;
            playing = true;
            // Applying t = 0 at once shows the start radius and full tint on the first frame,
            // before Update runs.
            Apply(0f);
        }

        private void Update()
        {
            if (!playing)
            {
                return;
            }

            timer += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            // Clamping stops the curves at their end values. At t = 1 the ring has its full radius
            // and the fade curve's alpha, which defaults to 0.
            float t = Mathf.Clamp01(timer / duration);

            Apply(t);

            if (t >= 1f)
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

        private void Apply(float t)
        {
            // For a ring going from 0 to 3 at t = 0.5, the default ease curve gives 0.5, so the
            // radius is 1.5 and the x and z scale are 3.
            float current = Mathf.Lerp(startRadius, radius, expand.Evaluate(t));

            transform.localScale = new Vector3(current * 2f, 1f, current * 2f);

            if (ringRenderer != null)
            {
                Color c = color;
                // Only alpha is faded; the default fade curve keeps 0.8 of the tint's alpha at 60%
                // of the duration.
                c.a *= fade.Evaluate(t);

                // Reading the existing block first keeps any other per-renderer properties when
                // the colour is written back.
                ringRenderer.GetPropertyBlock(block);
                block.SetColor(ColorId, c);
                ringRenderer.SetPropertyBlock(block);
            }
        }
    }
}
