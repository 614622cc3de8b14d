/*
 * Kinds of collectible pickup, numbered 0 to 3.
 */
namespace Firewall.Systems
{
    public enum PickupType
    {
        Spark,       // 0
        EliteSpark,  // 1
        LightSource, // 2
        XP           // 3
    }
}
