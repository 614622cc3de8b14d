/*
 * Contract for objects that take damage from a source object and report whether they are alive.
 */
using UnityEngine;

namespace Firewall.Combat
{
    public interface IDamageable
    {
        void TakeDamage(float amount, GameObject source);
        bool IsAlive { get; }
    }
}
