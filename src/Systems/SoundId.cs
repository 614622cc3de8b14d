/*
 * Identifiers for every sound effect, grouped by gameplay area and numbered implicitly from 0 to
 * 49.
 */
namespace Firewall.Systems
{
    public enum SoundId
    {
        // Бой
        Shot, TripleShot, RayShot, EnemyHit, EnemyDeath, EliteDeath,   // 0-5
        // Способности
        SolarBurst, BlazeDash, FireNova, ShieldUp, ShieldBreak,        // 6-10
        // Pickup / XP
        SparkPickup, XpPickup, LightSourcePickup,                      // 11-13
        // Уровень
        LevelUp, UpgradePick,                                          // 14-15
        // Опасности
        PlayerHurt, Heartbeat, NoLight, BossWarning, BossSpawn, BossPhase, BossDeath, // 16-22
        /// <summary>
        /// The range comments record the implicit values. Adding or removing any member shifts the
        /// numbers of every member after it.
        /// </summary>
        Victory, GameOver,                                             // 23-24
        // UI
        UIClick, UIHover,                                              // 25-26
        // Сундуки / Рулетка / Тьма / Жаровни
        ChestSpawn, ChestOpen, RouletteTick, RouletteWin, DarknessStart, DarknessEnd, BrazierIgnite, // 27-33
        // Оружие / способности
        Orbs, MeteorCast, MeteorImpact, FlameTrail, Phoenix,           // 34-38
        /// <summary>
        /// ChainSpark here is a separate member from the ChainSpark in AbilityId and takes the
        /// value 39 by position.
        /// </summary>
        ChainSpark, Beacon, SolarLance,                                // 39-41
        IgniteProc, ShadowBurstProc, CritProc,                         // 42-44
        ReflectionProc, SecondWindProc, FireStepProc,                  // 45-47
        // Магазин
        ShopBuy, ShopEquip                                             // 48-49
    }
}
