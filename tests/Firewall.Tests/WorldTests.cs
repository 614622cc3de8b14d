using Firewall.Player;
using Firewall.Systems;
using UnityEngine;
using Xunit;

namespace Firewall.Tests
{
    public class WorldTests
    {
        [Fact]
        public void EmberWalkingIntoTheRockIsPushedOutOfIt()
        {
            Play.Boot();
            Play.Do("click startButton", "click startButton");
            Transform ember = Play.Find<EmberController>().transform;
            Vector4 rock = Elevation.Instance.Footprints[0];
            Play.Do("hold a", "wait 4", "release a", "wait 0.5");
            Assert.InRange(ember.position.x - rock.x, rock.z, rock.z + 1f);
        }
    }
}
