/*
 * Enums that describe upgrades: rarity tiers, the four categories and the identifier of every
 * upgrade. The identifiers are grouped by category in declaration order.
 */
using UnityEngine;
using Firewall.Player;
using Firewall.Core;

namespace Firewall.RPG
{
    public enum Rarity { Common, Rare, Epic, Legendary }

    public enum UpgradeCategory { Attack, Light, Defense, Ability }

    /// <summary>
    /// Values are implicit, so inserting a member shifts every later number shown in the comments.
    /// </summary>
    public enum UpgradeId
    {
        // Атака
        HotCore,          // 0
        RapidFlame,       // 1
        TwinSpark,        // 2
        PiercingFlame,    // 3
        BurningImpact,    // 4
        // Свет
        EfficientFire,    // 5
        InnerFlame,       // 6
        LightAbsorption,  // 7
        SolarHeart,       // 8
        GoldenSpark,      // 9
        // Защита
        FireArmor,        // 10
        QuickSteps,       // 11
        SparkShield,      // 12
        FireNova,         // 13
        LastReserve,      // 14
        // Способности
        SolarBurst,       // 15
        BlazeDash,        // 16
        PiercingRay,      // 17
        TripleSpark,      // 18
        OrbitingFlames,   // 19
        Meteor,           // 20
        FlameTrail,       // 21
        Phoenix,          // 22
        ChainSpark,       // 23
        Beacon,           // 24
        SolarLance,       // 25
        Ignite,           // 26
        ShadowBurst,      // 27
        CriticalFire,     // 28
        LightLeech,       // 29
        Reflection,       // 30
        SecondWind,       // 31
        Magnet,           // 32
        FireStep          // 33
    }
}
