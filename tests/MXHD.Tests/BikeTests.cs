// The player's bike as a race builds it on Oasis: it stands on its wheels, and the throttle takes it forward, upright (run under Xvfb).
using GalteZo;
using Microsoft.Xna.Framework;
using Ode;
using Xunit;

namespace MXHD.Tests
{
    public class BikeTests
    {
        [Fact]
        public void The_bike_stands_on_its_wheels_and_rides_forward_under_throttle()
        {
            RaceSceneTests.WithRace((tf, race) =>
            {
                Bike bike = tf.bikes[0];
                Body frame = bike.MainFrame.body;

                // the countdown: the bike stands on its suspended wheels
                for (int i = 0; i < 4 * 60; i++)
                    race.Update(1f / 60, 0);
                Vector3 start = (Vector3)frame.Position, forward = bike.Forward;
                Assert.Equal(Bike.BikeState.Stopped, bike.State);
                Assert.True(((Vector3)frame.Transform.col2).Z > 0.99f, "up " + (Vector3)frame.Transform.col2);
                // The frame rests 60 to 80 above the terrain height beneath it.
                Assert.InRange(start.Z - bike.ps.terrain.GetHeight(start.X, start.Y), 60, 80);

                // full throttle, nothing else (the game's replay of recorded controls)
                tf.samples.Add(new Sample { accelerate = 1 });
                bike.controlType = Bike.ControlType.Bot_ReplayTrainingSet;
                for (int i = 0; i < 3 * 60; i++)
                    race.Update(1f / 60, 0);
                Vector3 moved = (Vector3)frame.Position - start;
                Assert.Equal(Bike.BikeState.Controlled, bike.State);
                Assert.True(((Vector3)frame.Transform.col2).Z > 0.9f, "up " + (Vector3)frame.Transform.col2);
                // That is over 1500 along the starting forward direction in 3 s, more than 500 per
                // second on average.
                Assert.True(Vector3.Dot(moved, forward) > 1500, "moved " + moved);
                Assert.True(((Vector3)frame.LinearVel).Length() > 1500, "at " + (Vector3)frame.LinearVel);
            });
        }
    }
}
