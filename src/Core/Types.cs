/*
 * Shared enums for game flow state, cause of death, UI language and ability identifiers.
 */
namespace Firewall.Core
{
    public enum GameState { MainMenu, Playing, LevelUp, Paused, Victory, GameOver }
    public enum DeathCause { None, Damage, Faded }
    public enum Language { Russian, English }

    public enum AbilityId
    {
        SolarBurst,     // 0
        BlazeDash,      // 1
        OrbitingFlames, // 2
        Meteor,         // 3
        FlameTrail,     // 4
        Phoenix,        // 5
        ChainSpark,     // 6
        Beacon,         // 7
        SolarLance,     // 8
        /// <summary>
        /// From here the values are explicit and start at 20, so the values 9 through 19 are
        /// unassigned.
        /// </summary>
        PiercingRay = 20,
        TripleSpark = 21,
        Ignite = 22,
        ShadowBurst = 23,
        CriticalFire = 24,
        LightLeech = 25,
        Reflection = 26,
        SecondWind = 27,
        Magnet = 28,
        FireStep = 29,
    }
}
