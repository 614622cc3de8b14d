/*
 * A pooled world-space TextMeshPro label that shows one formatted number. It pops in with an
 * overshoot, rises along the camera's up axis with a fading sideways sway, shrinks and fades, then
 * releases itself to ObjectPool when its lifetime ends. Show sets up each use, and the caller must
 * place the object first, because the current position becomes the origin. LateUpdate advances
 * age, and Apply recomputes scale, position, rotation and alpha from age alone. It follows an
 * optional target at the offset captured in Show.
 */
using Firewall.Systems;
using TMPro;
using UnityEngine;

namespace Firewall.UI
{
    /// <summary>
    /// Всплывающая цифра над целью: вылезает с перелётом, всплывает по экрану,
    /// тает — и возвращается в пул.
    /// </summary>
    [RequireComponent(typeof(TextMeshPro))]
    public class FloatingNumber : MonoBehaviour, IPoolable
    {
        [SerializeField] private TextMeshPro text;
        [SerializeField, Min(0.1f)] private float lifetime = 0.95f;
        [Tooltip("Насколько всплывает вверх (по экрану) за жизнь, м")]
        [SerializeField] private float rise = 0.75f;
        [Tooltip("Время проявления, с")]
        [SerializeField, Range(0.02f, 0.5f)] private float appearTime = 0.2f;
        [Tooltip("Лёгкий «перелёт» масштаба при появлении (EaseOutBack)")]
        [SerializeField, Range(0f, 3f)] private float overshoot = 1.2f;
        [Tooltip("Доля жизни, после которой цифра начинает растворяться")]
        [SerializeField, Range(0f, 1f)] private float fadeStart = 0.55f;
        [Tooltip("Плавное покачивание вбок при всплытии, м")]
        [SerializeField, Min(0f)] private float sway = 0.06f;
        [Tooltip("Насколько светлее верх цифры (вертикальный градиент)")]
        [SerializeField, Range(0f, 1f)] private float gradientLift = 0.55f;

        private Transform cam;
        private Transform follow;
        private Vector3 origin;
        /// <summary>
        /// The offset from the target at Show time, so the number keeps its spawn spot relative to
        /// a moving target.
        /// </summary>
        private Vector3 followOffset;
        private Vector3 drift;
        private Color color;
        private float age;
        private float scale;
        private float swayPhase;

        private void Awake()
        {
            if (text == null)
            {
                text = GetComponent<TextMeshPro>();
            }
        }

        /// <summary>
        /// origin is read from transform.position, so the caller must position the object before
        /// calling this.
        /// </summary>
        public void Show(string format, float value, Color c, float size,
            Transform camera, Transform target, Vector3 sideDrift)
        {
            cam = camera;
            color = c;
            scale = size;
            drift = sideDrift;
            follow = target;
            origin = transform.position;
            followOffset = target != null ? origin - target.position : Vector3.zero;
            text.SetText(format, value);

            // The top is blended toward white by gradientLift and the bottom is slightly darker.
            // Gradient alpha is fixed at 1; transparency comes from text.color, which Apply sets
            // to white with a changing alpha.
            Color top = Color.Lerp(c, Color.white, gradientLift);
            Color bot = c * 0.92f;
            top.a = bot.a = 1f;
            text.colorGradient = new VertexGradient(top, top, bot, bot);
            // A random phase from 0 to 2π keeps numbers spawned together from swaying in step.
            swayPhase = Random.Range(0f, 6.2831855f);
            age = 0f;
            // Applying at once means the first rendered frame already has the starting scale and
            // alpha.
            Apply();
        }

        public void OnSpawned()
        {
            age = 0f;
        }

        public void OnDespawned()
        {
            follow = null;
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            // A missing pool falls back to simple deactivation.
            if (age >= lifetime)
            {
                if (ObjectPool.Instance != null)
                {
                    ObjectPool.Instance.Release(gameObject);
                }
                else
                {
                    gameObject.SetActive(false);
                }
                return;
            }
            Apply();
        }

        private void Apply()
        {
            if (follow != null)
            {
                if (follow.gameObject.activeInHierarchy)
                {
                    origin = follow.position + followOffset;
                }
                else
                {
                    // Цель скрыта (например, вернулась в пул): следовать за ней
                    // больше не нужно — цифра догорает на месте
                    follow = null;
                }
            }

            // Here alpha is the fade amount, not opacity: 0 until fadeStart, then smoothed up to
            // 1. With lifetime 0.95 and fadeStart 0.55, fading starts at about 0.52 s.
            float u = age / lifetime;
            float inT = Mathf.Clamp01(age / appearTime);
            float alpha = u > fadeStart ? Smooth01((u - fadeStart) / (1f - fadeStart)) : 0f;

            // Появление с перелётом и сжатием на пути вверх
            float pop = Mathf.LerpUnclamped(0.55f, 1f, EaseOutBack(inT, overshoot));
            // EaseOutBack is 0 at the start, so scale begins at 0.55, overshoots above 1 and
            // settles at 1. It then shrinks by up to 18% as the number fades.
            transform.localScale = Vector3.one * (scale * pop * (1f - 0.18f * alpha));

            // Всплытие по вертикали экрана + покачивание
            Vector3 up = cam != null ? cam.up : Vector3.up;
            float eased = EaseOutQuart(u);
            Vector3 right = cam != null ? cam.right : Vector3.right;
            // The sway shrinks to nothing as the number nears the end of its life.
            float wobble = Mathf.Sin(age * 5.5f + swayPhase) * sway * (1f - u);
            transform.position = origin + up * (rise * eased) + drift * eased + right * wobble;
            if (cam != null)
            {
                transform.rotation = cam.rotation;
            }

            // Opacity reaches full at inT = 0.625 (0.125 s with appearTime 0.2) and drops to 0 as
            // the fade completes.
            text.color = new Color(1f, 1f, 1f, color.a * Smooth01(inT * 1.6f) * (1f - alpha));
        }

        private static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep of x clamped to 0..1.
            return x * x * (3f - 2f * x);
        }

        private static float EaseOutQuart(float x)
        {
            float t = 1f - Mathf.Clamp01(x);
            // Fast start and gentle stop: 0.5 maps to 0.9375.
            return 1f - t * t * t * t;
        }

        private static float EaseOutBack(float x, float c1)
        {
            float c3 = c1 + 1f;
            float t = Mathf.Clamp01(x) - 1f;
            // Maps 0 to 0 and 1 to 1, passing above 1 near the end when c1 > 0.
            return 1f + c3 * t * t * t + c1 * t * t;
        }
    }
}
