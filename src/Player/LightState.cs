/*
 * Ordered light levels of the player, from Radiant at 0 down to Dead at 5.
 */
namespace Firewall.Player
{
    public enum LightState
    {
        Radiant,   // 0
        Stable,    // 1
        Fading,    // 2
        Critical,  // 3
        LastSpark, // 4
        Dead       // 5
    }
}
