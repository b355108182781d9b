// A whole race on Oasis with the real classes (run under Xvfb): the player's bike ridden to the finish by controls fed through the game's
// replay of recorded controls, the bots riding with the shipped nets, a crash and the respawn, and the track editor's pointer on the terrain.
using System;
using System.Linq;
using GalteZo;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace MXHD.Tests
{
    public class RaceTests
    {
        // The player's bike of RaceSceneTests' practice race on Oasis, ridden by the game's replay of recorded controls (one sample, rewritten each step).
        static void WithRace(Action<GalteZo.GalteZo, RaceScene, Bike> test)
        {
            RaceSceneTests.WithRace((tf, race) =>
            {
                // The replay reads samples[0]. It must exist before Ride overwrites that one
                // entry, because List's indexer throws on an empty list.
                tf.samples.Add(new Sample());
                // Switched after loading, so this bike follows tf.samples instead of the player's
                // input.
                tf.bikes[0].controlType = Bike.ControlType.Bot_ReplayTrainingSet;
                test(tf, race, tf.bikes[0]);
            });
        }

        // One step of a rider who heads for the track 20 m ahead and keeps below the given speed.
        static void Ride(GalteZo.GalteZo tf, RaceScene race, Bike bike, float maxSpeed, bool trick)
        {
            Vector3 position = (Vector3)bike.MainFrame.body.Position;
            // 2000 is 20 m in the centimetres the positions use. The target is taken relative to
            // the bike.
            Vector3 target = tf.dirtBike.GetWayPointPosition(bike.current.wayPointId, 2000) - position;
            float speed = ((Vector3)bike.MainFrame.body.LinearVel).Length();
            // The cross product's Z over the target's length is the sine of the angle off course.
            // Doubled and clamped, it gives full lock from 30° off: sin 30° = 0.5, times 2 is 1.
            // Speed is in cm/s, so 2500 is 25 m/s.
            tf.samples[0] = new Sample
            {
                accelerate = speed < maxSpeed ? 1 : 0,
                turn = MathHelper.Clamp(2 * Vector3.Cross(target, bike.Forward).Z / target.Length(), -1, 1),
                doTrick = trick,
                animationId = BikeAnimation.superman,
            };
            race.Update(1f / 60, 0);
            // Join waits for the work that Update started, so the next step reads the bike after
            // this one.
            race.Join();
        }

        [Fact]
        public void Two_laps_of_Oasis_reach_the_finish_and_the_times_become_the_local_records()
        {
            WithRace((tf, race, bike) =>
            {
                tf.userChoice.selectedActivity = Activity.Race;        // loaded as a practice: a race's player loads the bots' AI file
                tf.userChoice.selectedNumLaps = 2;                      // the trial's laps
                // The ride stops at the finish or after 9000 steps, which is 150 s.
                for (int i = 0; i < 150 * 60 && !bike.RaceIsFinished; i++)
                    Ride(tf, race, bike, 2500, false);

                Assert.True(bike.RaceIsFinished, "laps " + bike.gateTimes.Count + " at waypoint " + bike.current.wayPointId);
                Assert.Equal(1, bike.finalRank);
                float lap1 = bike.gateTimes[0], lap2 = bike.gateTimes[1];
                Assert.InRange(lap1, 10, 60);
                Assert.InRange(lap2, 10, 60);
                Assert.Equal(Math.Min(lap1, lap2), tf.userChoice.BestLap.time);
                Assert.Equal(bike.TotalTime, tf.userChoice.BestTotal.time);
                // The total may exceed the laps' sum by up to 5 s.
                Assert.InRange(bike.TotalTime, lap1 + lap2, lap1 + lap2 + 5);
                Assert.NotEqual(0, race.localBestLap.Length);

                // Another 5 s brings up the results. Start then leaves the race for Title2.
                for (int i = 0; i < 5 * 60; i++)
                    Ride(tf, race, bike, 2500, false);
                Assert.True(bike.DisplayRaceResults);
                race.Start();
                Assert.IsType<Title2>(tf.nextScene);
            });
        }

        [Fact]
        public void In_a_race_the_three_bots_ride_a_lap_with_the_shipped_nets()
        {
            // a race as ChooseBike builds it: the bots read AI/AI_Oasis.NN beside the executable
            RaceSceneTests.WithRace((tf, race) =>
            {
                // Bike 0 is the player's; bikes 1 to 3 are the bots.
                Bike[] bots = { tf.bikes[1], tf.bikes[2], tf.bikes[3] };
                Assert.All(bots, bot => Assert.Equal(Bike.ControlType.Bot_UseBest, bot.controlType));
                // The race runs for at most 120 s, and stops once every bot has two gate times.
                for (int i = 0; i < 120 * 60 && bots.Any(bot => bot.gateTimes.Count < 2); i++)
                {
                    race.Update(1f / 60, 0);
                    race.Join();
                }
                Assert.All(bots, bot => Assert.True(bot.gateTimes.Count >= 2, "bot at waypoint " + bot.current.wayPointId + " of lap " + bot.gateTimes.Count));
            }, Activity.Race, 2, 4);
        }

        [Fact]
        public void The_editor_points_at_the_terrain_then_in_play_an_air_trick_on_the_ground_throws_the_rider_off_and_the_bike_respawns()
        {
            WithRace((tf, race, bike) =>
            {
                // a track editor's calls: editing pauses the race; the camera looks down at the track, the mouse is in the middle of the screen
                tf.Mode = Mode.Editing;
                // Way point 100 is dropped onto the terrain, so the expected pointer lies on the
                // ground.
                Vector3 ground = tf.dirtBike.GetWayPointPosition(100, 0);
                ground.Z = tf.Terrain.GetHeight(ground.X, ground.Y);
                tf.UpdateStates();
                // The camera sits 10 m behind and 20 m above the point, looking at it, so the
                // screen's centre ray hits that point.
                tf.Camera.View = Matrix.CreateLookAt(ground + new Vector3(0, -1000, 2000), ground, Vector3.UnitZ);
                Mouse.SetPosition((int)tf.ViewportSize.X / 2, (int)tf.ViewportSize.Y / 2);
                tf.UpdateControls(1f / 60);
                Vector3 pointer = Vector3.Zero;
                Assert.True(tf.GetPointerPos(ref pointer));
                // The pointer must land within 5 cm of the point.
                Assert.InRange(Vector3.Distance(pointer, ground), 0, 5);
                tf.Mode = Mode.Playing;

                // 6 s of plain riding come first, so the trick is tried on the ground.
                for (int i = 0; i < 6 * 60; i++)
                    Ride(tf, race, bike, 1500, false);
                for (int i = 0; i < 3 * 60 && bike.State != Bike.BikeState.Crashed; i++)
                    Ride(tf, race, bike, 1500, true);
                Assert.Equal(Bike.BikeState.Crashed, bike.State);

                // full throttle respawns the bike once it lies still, 2 s after the crash at the earliest
                float apart = 0;
                int steps = 0;
                // At most 15 s, counting the steps until the bike leaves Crashed.
                for (; steps < 15 * 60 && bike.State == Bike.BikeState.Crashed; steps++)
                {
                    apart = Math.Max(apart, ((Vector3)bike.GetCameraTargetB().body.Position - (Vector3)bike.MainFrame.body.Position).Length());
                    Ride(tf, race, bike, 1500, false);
                }
                // The rider must have been thrown more than 1.5 m from the bike.
                Assert.True(apart > 150, "rider at most " + apart + " cm from the bike");
                Assert.InRange(steps, 2 * 60, 15 * 60 - 1);
                Vector3 position = (Vector3)bike.MainFrame.body.Position;
                // The frame's third axis points almost straight up, within about 8°, because acos
                // 0.99 ≈ 8.1°. That means the bike respawned upright.
                Assert.True(((Vector3)bike.MainFrame.body.Transform.col2).Z > 0.99f);
                // It reappears within 3 m of the way point before its current one.
                Assert.InRange(Vector3.Distance(position, tf.dirtBike.GetWayPointPosition(bike.current.wayPointId - 1, 0)), 0, 300);
            });
        }
    }
}
