/*
 * Checks RaceScene in two ways: bare objects for the ranking and box rules, and a fully loaded
 * practice race on Oasis for the countdown and results. The bare tests use Bike and PhysicsScene
 * instances made without constructors, which carry only the fields the test sets. For the loaded
 * race, WithRace builds the scene on the graphics thread and wraps it in a GalteZo game object. It
 * then initializes the game, loads its content and switches to the race before running the test
 * body. RaceTests reuses WithRace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalteZo;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Ode;
using Xunit;

namespace MXHD.Tests
{
    // RaceScene rules: ranking, arrival order, boxes shared between physics scenes; then, on the player's practice race on Oasis
    // (under Xvfb), the countdown and the results.
    public class RaceSceneTests
    {
        static RaceScene NewRace() {
            // Two bikes per physics scene and four bikes in all, matching the argument order that
            // WithRace passes.
            return new RaceScene("Oasis", null, 1, 2, 4, Bike.ControlType.Player);
        }

        /// <summary>
        /// By default one player bike rides alone in a practice race.
        /// </summary>
        internal static void WithRace(Action<GalteZo.GalteZo, RaceScene> test, Activity activity = Activity.PRACTICE, int bikesPerPhysicsScene = 1, int numBikes = 1) {
            GraphicsThread.RunWithContent((game, content) => {
                RaceScene race = new RaceScene("Oasis", null, 1, bikesPerPhysicsScene, numBikes, Bike.ControlType.Player);
                GalteZo.GalteZo tf = new GalteZo.GalteZo(race);
                // The activity is chosen before anything is initialized or loaded.
                tf.userChoice.selectedActivity = activity;
                tf.GamePad2.Init();
                tf.Initialize(game.GraphicsDevice, new ContentManager2(game.Services) { RootDirectory = content }, new Actions(null, null, null, null, null, null));
                tf.LoadContent();
                // Switches the game from its current state to the race given to the constructor,
                // so the scene is live when the test body runs.
                tf.LoadNextScene();
                test(tf, race);
            });
        }

        static Bike FinishedBike(int finalRank) {
            // Skipping the constructor leaves every field at its default, so the bike carries only
            // the finish state set here.
            Bike bike = (Bike)RuntimeHelpers.GetUninitializedObject(typeof(Bike));
            bike.raceIsFinished = true;
            bike.finalRank = finalRank;
            return bike;
        }

        [Fact]
        public void Finished_bikes_rank_first_in_arrival_order() {
            Bike second = FinishedBike(2), first = FinishedBike(1);
            Bike riding = (Bike)RuntimeHelpers.GetUninitializedObject(typeof(Bike));
            var bikes = new List<Bike> { riding, second, first };

            // Finished bikes sort by finalRank, and the unfinished bike comes last even though it
            // was first in the list.
            bikes.Sort(RaceScene.CompareRanks);

            Assert.Equal(new[] { first, second, riding }, bikes);
        }

        [Fact]
        public void Bikes_finishing_on_several_threads_get_distinct_ranks() {
            RaceScene race = NewRace();

            int[] ranks = new int[8];
            // Eight concurrent calls must return exactly the ranks 1 to 8, with no repeats and no
            // gaps.
            Parallel.For(0, ranks.Length, i => ranks[i] = race.GetRank(null));

            Assert.Equal(Enumerable.Range(1, ranks.Length), ranks.OrderBy(r => r));
        }

        [Fact]
        public void A_bike_gets_one_box_in_every_other_physics_scene() {
            RaceScene race = NewRace();
            for (int i = 0; i < 3; i++) {
                // A bare physics scene whose only field is a SimpleSpace, enough for box creation.
                PhysicsScene ps = (PhysicsScene)RuntimeHelpers.GetUninitializedObject(typeof(PhysicsScene));
                ps.space = new SimpleSpace(null);
                race.physicsScenes.Add(ps);
            }

            // Scene 1 is the bike's own scene, so a box is expected only in scenes 0 and 2; each
            // box keeps the given size, and none has a body.
            List<Geom> geoms = race.CreateTransSceneGeoms(race.physicsScenes[1], new Microsoft.Xna.Framework.Vector3(40, 150, 100));

            Assert.Equal(new[] { race.physicsScenes[0].space, race.physicsScenes[2].space }, geoms.Select(g => g.Space));
            Assert.All(geoms, g => Assert.Equal(150f, ((Box)g).side.Y));
            Assert.All(geoms, g => Assert.Null(g.Body));
        }

        [Fact]
        public void The_countdown_starts_the_race() {
            WithRace((tf, race) => {
                // 174 frames × 1/60 s = 2.9 s.
                for (int i = 0; i < 174; i++)          // 2.9 s: "3", "2", "1"
                    race.Update(1f / 60, 0);
                Assert.False(race.Go);
                for (int i = 0; i < 12; i++)           // 3.1 s: "GO"
                    race.Update(1f / 60, 0);
                // 186 frames in all = 3.1 s.
                Assert.True(race.Go);
            });
        }

        [Fact]
        public void The_results_show_only_the_bikes_that_finished() {
            WithRace((tf, race) => {
                Bike finished = tf.bikes[0];
                // The finish event starts the 5 s delay before the results appear.
                finished.NewEvent(Bike.EventType.Finish, 0);
                for (int i = 0; i < 5 * 60; i++)       // the results come 5 s after the finish
                    race.Update(1f / 60, 0);
                Assert.True(finished.DisplayRaceResults);
                // Two bikes still riding, ranked around the finished one; drawing their (empty) results would fail.
                race.sortedBikes.Insert(0, (Bike)RuntimeHelpers.GetUninitializedObject(typeof(Bike)));
                race.sortedBikes.Add((Bike)RuntimeHelpers.GetUninitializedObject(typeof(Bike)));

                GraphicsDevice device = tf.GraphicsDevice;
                // Draws off screen at 1280 × 720 so the pixels can be read back.
                using (RenderTarget2D target = new RenderTarget2D(device, 1280, 720)) {
                    device.SetRenderTarget(target);
                    tf.UpdateStates();
                    device.Clear(Color.Black);
                    tf.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
                    race.DrawB();
                    tf.spriteBatch.End();
                    device.SetRenderTarget(null);
                    Color[] pixels = new Color[1280 * 720];
                    target.GetData(pixels);
                    // Scans rows y0 up to y1 − 1, each 1280 pixels in row-major order, for any
                    // pixel that is not black.
                    Func<int, int, bool> lit = (y0, y1) => pixels.Skip(y0 * 1280).Take((y1 - y0) * 1280).Any(c => c != Color.Black);
                    // One line of results, the first under the titles (y 150); nothing down to the local records (y 480).
                    Assert.True(lit(195, 235));
                    // No second result line is drawn for the bikes still riding.
                    Assert.False(lit(235, 470));
                }
            });
        }
    }
}
