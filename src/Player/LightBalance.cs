/*
 * Asset of light amounts: passive drain per second, costs of attacks and abilities, and the
 * amounts restored by sparks, light sources and level-up. It holds only public values and no
 * logic.
 */
using UnityEngine;

namespace Firewall.Player
{
    [CreateAssetMenu(menuName = "FIREWALL/Light Balance", fileName = "LightBalance")]
    public class LightBalance : ScriptableObject
    {
        [Header("Пассивное угасание")]
        [Min(0f), Tooltip("Свет/сек, теряемый всегда. 0 = выключено (решение пользователя).")]
        public float passiveDrainPerSecond;

        [Header("Расход (атаки не могут погасить Ember)")]
        public float normalAttack = 1f;
        public float empoweredAttack = 3f;
        public float fireNova = 12f;
        public float solarOrbContact = 1f;

        [Tooltip("Способность 1 — Solar Burst")]
        public float solarBurst = 8f;
        [Tooltip("Способность 2 — Blaze Dash")]
        public float blazeDash = 6f;

        [Header("Восстановление")]
        public float spark = 8f;
        public float eliteSpark = 20f;
        public float lightSource = 25f;
        /// <summary>
        /// For example, 0.2 with a maximum of 100 restores 20.
        /// </summary>
        [Range(0f, 1f), Tooltip("Доля от максимума, восстанавливаемая при повышении уровня")]
        public float levelUpRestore = 0.2f;
    }
}
