/*
 * Hooks that an object receives when it is spawned from a pool and when it is returned to one.
 */
namespace Firewall.Systems
{
    public interface IPoolable
    {
        void OnSpawned();
        void OnDespawned();
    }
}
