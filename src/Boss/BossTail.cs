/*
 * Lengthens a boss tail and sways it from side to side by driving an array of bone transforms from
 * base to tip. Awake stores each bone's local position once. LateUpdate then rebuilds the
 * positions from those stored values every frame and adds a sine-based rotation. The phase of that
 * rotation lags bone by bone, so a wave runs down the tail.
 */
using UnityEngine;

namespace Firewall.Boss
{
    /// <summary>Удлинение и покачивание хвоста босса. Удлиняются кости 1–N.</summary>
    public class BossTail : MonoBehaviour
    {
        [Tooltip("Кости хвоста от основания к кончику")]
        [SerializeField] private Transform[] bones;
        [Tooltip("Удлинение каждого звена (кроме первого)")]
        [SerializeField, Min(1f)] private float lengthScale = 1.7f;
        [Tooltip("Амплитуда раскачивания кончика, град")]
        [SerializeField] private float swayAngle = 22f;
        [SerializeField] private float swaySpeed = 2.2f;
        [Tooltip("Ось раскачивания в пространстве корня модели (вбок)")]
        [SerializeField] private Vector3 swayAxis = Vector3.up;

        /// <summary>
        /// Local positions of the bones, captured once in Awake; when a bone is null its slot stays
        /// Vector3.zero.
        /// </summary>
        private Vector3[] restPositions;

        private void Awake()
        {
            if (bones == null) return;
            restPositions = new Vector3[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null)
                    restPositions[i] = bones[i].localPosition;
            }
        }

        private void LateUpdate()
        {
            // If bones was empty when Awake ran, restPositions was never allocated, so nothing is
            // moved.
            if (bones == null || restPositions == null) return;
            float phase = Time.time * swaySpeed;
            for (int i = 0; i < bones.Length; i++)
            {
                var bone = bones[i];
                if (bone == null) continue;
                if (i > 0)
                    bone.localPosition = restPositions[i] * lengthScale;
                float t = (i + 1f) / bones.Length;  // кончик гибче середины
                // For 5 bones, the tip (i=4) has t=1 and a peak of 22·1/5·1.6 = 7.04°. The base
                // has t=0.2 and a peak of 1.408°. The −0.8 rad per bone sets the wave lag.
                float angle = Mathf.Sin(phase - i * 0.8f) * swayAngle * t / bones.Length * 1.6f;
                // Converts swayAxis from root space to world space and then into this bone's
                // space, so every bone turns about the same sideways direction.
                var localAxis = bone.InverseTransformDirection(transform.TransformDirection(swayAxis));
                bone.localRotation *= Quaternion.AngleAxis(angle, localAxis);
            }
        }
    }
}
