using GalteZo;
using Microsoft.Xna.Framework;
using Ode;
using Xunit;

namespace MXHD.Tests
{
    // The follow camera's body: its spring and damping pull it onto the point it is given, stepped at the physics rate.
    public class CameraTests
    {
        [Fact]
        public void The_camera_body_settles_on_its_target()
        {
            World world = new World(new ThreadVariables());
            Traveller traveller = new Traveller(world, new SimpleSpace(null));
            traveller.Reset(Matrix.CreateTranslation(0, 0, 100), 700);
            Vector3 target = new Vector3(0, 300, 300);
            traveller.Position = target;
            traveller.Distance = 700;
            for (int i = 0; i < 5 * 120; i++)
            {
                traveller.Update(1f / 120, 1);
                world.QuickStep(1f / 120);
            }
            Assert.True(Vector3.Distance(traveller.Position, target) < 10, "at " + traveller.Position);
        }
    }
}
