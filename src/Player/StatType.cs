/*
 * Identifies each player stat that upgrades can modify.
 */
using Firewall.Core;

namespace Firewall.Player
{
    public enum StatType
    {
        /// <summary>
        /// The trailing comments give each member's implicit value, counted from zero in
        /// declaration order.
        /// </summary>
        MaxLuminance,           // 0
        MoveSpeed,              // 1
        FireBoltDamage,         // 2
        AttackSpeed,            // 3
        TargetRadius,           // 4
        ProjectileCount,        // 5
        Pierce,                 // 6
        FlatHitDamage,          // 7
        LightCostMultiplier,    // 8
        LightRegenPerSecond,    // 9
        LightPerKill,           // 10
        SparkRestoreMultiplier, // 11
        PickupRadius,           // 12
        DamageTakenMultiplier,  // 13
        LastReserveDamage,      // 14
        XpMultiplier            // 15
    }
}
