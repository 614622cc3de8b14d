using Firewall.Systems;
using UnityEngine;
using static Firewall.Host.SceneKit;

namespace Firewall.Host
{
    /// <summary>The ground of the "Game" scene: grass around Ember and one rock that Elevation keeps Ember out of.</summary>
    public static partial class GameScene
    {
        static partial void BuildWorld(GameSceneContext ctx)
        {
            float h = ctx.ArenaHalfSize.x;
            int environment = LayerMask.NameToLayer("Environment");

            // A rock 3 m square, too tall to step onto (Elevation's stepUp is 1.2 m), away from the centre and
            // the braziers' diagonals; its footprint circle touches its sides.
            var footprint = new Vector4(-0.4f * h, 0f, 1.5f);
            GameObject rock = Obj("Rock");
            rock.layer = environment;
            rock.transform.position = new Vector3(footprint.x, 1.5f, footprint.y);
            Add<BoxCollider>(rock).size = new Vector3(3f, 3f, 3f);

            var elevation = Add<Elevation>(Obj("Elevation"));
            elevation.WalkableMask = ctx.Obstacles;
            elevation.Footprints.Add(footprint);

            var foliage = Add<InstancedFoliage>(Obj("Foliage"));
            Set(foliage, "arenaHalfSize", h);
            foliage.Exclusions.Add(footprint);
            foliage.Layers.Add(new InstancedFoliage.Layer
            {
                name = "Grass",
                mesh = new Mesh { name = "Grass" },
                materials = new[] { new Material { name = "Grass" } },
            });
        }
    }
}
