using Firewall.Core;
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Камера следует за игроком со смещением и трясётся от «травмы», которая затухает.
    /// </summary>
    public class CameraFollow : MonoBehaviour
    {
        [Tooltip("Пусто — игрок из GameManager")]
        [SerializeField] private Transform target;
        [SerializeField] private Vector3 offset = new Vector3(0f, 18f, -12f);
        [SerializeField, Min(0f)] private float smoothing = 8f;
        [Header("Тряска")]
        [Tooltip("Смещение, м, при травме 1")]
        [SerializeField, Min(0f)] private float maxShake = 0.7f;
        [Tooltip("Травмы уходит за секунду")]
        [SerializeField, Min(0f)] private float traumaDecay = 1.2f;

        private float trauma;
        private Vector3 followPos;

        /// <summary>
        /// Adds to the shake, capped at 1 in total; the shake grows with the square of the trauma,
        /// so small hits barely move the camera.
        /// </summary>
        public void AddTrauma(float amount) => trauma = Mathf.Clamp01(trauma + amount);

        private void Start()
        {
            if (target == null && GameManager.Instance != null) target = GameManager.Instance.Player;
            followPos = target != null ? target.position + offset : transform.position;
            transform.position = followPos;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (target != null)
                followPos = Vector3.Lerp(followPos, target.position + offset, Mathf.Clamp01(smoothing * dt));
            trauma = Mathf.Max(0f, trauma - traumaDecay * dt);
            float shake = trauma * trauma * maxShake * 2f;
            float t = Time.time * 25f;
            transform.position = followPos + new Vector3(Mathf.PerlinNoise(t, 0f) - 0.5f,
                Mathf.PerlinNoise(0f, t) - 0.5f, Mathf.PerlinNoise(t, t) - 0.5f) * shake;
        }
    }
}
