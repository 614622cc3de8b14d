/*
 * Boots the game, walks Ember into the first elevation footprint and checks she ends just outside
 * it, then checks an enemy placed beyond the rock stays out of its square while the game runs.
 */
using Firewall.Enemies;
using Firewall.Player;
using Firewall.Systems;
using UnityEngine;
using Xunit;

namespace Firewall.Tests
{
    public class WorldTests
    {
        [Fact]
        public void EmberWalkingIntoTheRockIsPushedOutOfItAndEnemiesSteerRoundIt()
        {
            Play.Boot();
            Play.Do("click startButton", "click startButton");
            Transform ember = Play.Find<EmberController>().transform;
            Vector4 rock = Elevation.Instance.Footprints[0];
            Play.Do("hold a", "wait 4", "release a", "wait 0.5");
            // Footprint x and y give the rock's centre on world x and z, and z its half-width, so
            // Ember must end within one unit past its right edge.
            Assert.InRange(ember.position.x - rock.x, rock.z, rock.z + 1f);

            // An enemy across the rock from Ember goes round it, never through it.
            EnemyController enemy = EnemyRegistry.ActiveEnemies[0];
            // Keeps the enemy alive through sixty card1 clicks.
            enemy.Health.Invulnerable = true;
            // Two units past the rock's left edge, level with its centre.
            enemy.Teleport(new Vector3(rock.x - rock.z - 2f, 0f, rock.y));
            for (int i = 0; i < 60; i++)
            {
                Play.Do("wait 0.05", "click card1");
                Vector3 p = enemy.Position;
                // Inside only when both axis distances are under the half-width.
                Assert.False(Mathf.Abs(p.x - rock.x) < rock.z && Mathf.Abs(p.z - rock.y) < rock.z, "inside the rock at " + p);
            }
        }
    }
}
