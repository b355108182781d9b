using System.Reflection;
using GalteZo;
using Microsoft.Xna.Framework;
using Ode;
using Xunit;

namespace MXHD.Tests
{
    // The follow camera's body: its spring and damping pull it onto the point it is given, stepped at the physics rate; the listener's
    // velocity is its geom's, wherever the body has turned; the camera's physics can be made before it has a bike to follow.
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
            // 5 s at 120 steps per second. The spring force is set before each world step.
            for (int i = 0; i < 5 * 120; i++)
            {
                traveller.Update(1f / 120, 1);
                world.QuickStep(1f / 120);
            }
            Assert.True(Vector3.Distance(traveller.Position, target) < 10, "at " + traveller.Position);
        }

        [Fact]
        public void The_camera_geom_swings_with_the_body_turned_away_from_the_axes()
        {
            Traveller traveller = new Traveller(new World(new ThreadVariables()), new SimpleSpace(null));
            // The 90° turn about X moves the body's axes off the world's, with the geom 1000 away.
            traveller.Reset(Matrix.CreateRotationX(MathHelper.PiOver2), 1000);
            ((Body)typeof(Traveller).GetField("body", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(traveller)).AngularVel = Vector3.UnitZ;

            // a turn of 1 rad/s about the vertical swings the geom, 1000 cm out to the side, at 1000 cm/s
            Assert.Equal(1000, traveller.GeomVel.Length(), 1);
        }

        [Fact]
        public void The_camera_physics_is_made_before_a_bike_is_followed()
        {
            Camera camera = new Camera(null);
            camera.CreateTerrain(new[] { new float[4], new float[4] }, 100);
            // No bike has been given, so physics creation must not depend on one.
            camera.CreatePhysics();
            Assert.Null(camera.TargetBike);
        }
    }
}
