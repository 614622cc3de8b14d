using System;

namespace Firewall.Core
{
    /// <summary>
    /// Виды способностей: ids 0–8 активные, 20–29 пассивные. Стартовые всегда есть у игрока.
    /// </summary>
    public static class Abilities
    {
        /// <summary>Slots 0–3 of a fresh loadout; these four are the always-owned starters.</summary>
        public static readonly AbilityId[] DefaultLoadout =
        {
            AbilityId.SolarBurst, AbilityId.BlazeDash, AbilityId.PiercingRay, AbilityId.TripleSpark,
        };

        public static bool IsActive(AbilityId id) => id < AbilityId.PiercingRay;

        public static bool IsStarter(AbilityId id) => Array.IndexOf(DefaultLoadout, id) >= 0;
    }
}
