// The player's bike as a race builds it on Oasis: it stands on its wheels, and the throttle takes it forward, upright (run under Xvfb).
using System;
using System.IO;
using GalteZo;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Ode;
using Xunit;

namespace MXHD.Tests
{
    public class BikeTests
    {
        [Fact]
        public void The_bike_stands_on_its_wheels_and_rides_forward_under_throttle()
        {
            string content = Path.Combine(Path.GetTempPath(), "mxhd-bike-" + Guid.NewGuid().ToString("N"));
            ContentGenerator.Program.Main(new[] { content });
            try
            {
                GraphicsThread.Run(() =>
                {
                    using (Game game = new Game())
                    {
                        ((IGraphicsDeviceManager)new GraphicsDeviceManager(game)).CreateDevice();
                        SoundEffect.Initialize();       // again: disposing the other tests' games shut the sound down
                        RaceScene race = new RaceScene("Oasis", null, 1, 1, 1, Bike.ControlType.Player);
                        GalteZo.GalteZo tf = new GalteZo.GalteZo(race);
                        tf.userChoice.selectedActivity = Activity.PRACTICE;
                        tf.GamePad2.Init();
                        tf.Initialize(game.GraphicsDevice, new ContentManager2(game.Services) { RootDirectory = content }, new Actions(null, null, null, null, null, null));
                        tf.LoadContent();
                        tf.LoadNextScene();
                        Bike bike = tf.bikes[0];
                        Body frame = bike.MainFrame.body;

                        // the countdown: the bike stands on its suspended wheels
                        for (int i = 0; i < 4 * 60; i++)
                            race.Update(1f / 60, 0);
                        Vector3 start = (Vector3)frame.Position, forward = bike.Forward;
                        Assert.Equal(Bike.BikeState.Stopped, bike.State);
                        Assert.True(((Vector3)frame.Transform.col2).Z > 0.99f, "up " + (Vector3)frame.Transform.col2);
                        Assert.InRange(start.Z - bike.ps.terrain.GetHeight(start.X, start.Y), 60, 80);

                        // full throttle, nothing else (the game's replay of recorded controls)
                        tf.samples.Add(new Sample { accelerate = 1 });
                        bike.controlType = Bike.ControlType.Bot_ReplayTrainingSet;
                        for (int i = 0; i < 3 * 60; i++)
                            race.Update(1f / 60, 0);
                        Vector3 moved = (Vector3)frame.Position - start;
                        Assert.Equal(Bike.BikeState.Controlled, bike.State);
                        Assert.True(((Vector3)frame.Transform.col2).Z > 0.9f, "up " + (Vector3)frame.Transform.col2);
                        Assert.True(Vector3.Dot(moved, forward) > 1500, "moved " + moved);
                        Assert.True(((Vector3)frame.LinearVel).Length() > 1500, "at " + (Vector3)frame.LinearVel);
                    }
                });
            }
            finally
            {
                Directory.Delete(content, true);
            }
        }
    }
}
