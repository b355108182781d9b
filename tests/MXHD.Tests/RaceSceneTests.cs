using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalteZo;
using Ode;
using Xunit;

namespace MXHD.Tests
{
    // RaceScene rules that need no graphics device: ranking, arrival order, boxes shared between physics scenes.
    public class RaceSceneTests
    {
        static RaceScene NewRace() {
            return new RaceScene("Oasis", null, 1, 2, 4, Bike.ControlType.Player);
        }

        static Bike FinishedBike(int finalRank) {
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

            bikes.Sort(RaceScene.CompareRanks);

            Assert.Equal(new[] { first, second, riding }, bikes);
        }

        [Fact]
        public void Bikes_finishing_on_several_threads_get_distinct_ranks() {
            RaceScene race = NewRace();

            int[] ranks = new int[8];
            Parallel.For(0, ranks.Length, i => ranks[i] = race.GetRank(null));

            Assert.Equal(Enumerable.Range(1, ranks.Length), ranks.OrderBy(r => r));
        }

        [Fact]
        public void A_bike_gets_one_box_in_every_other_physics_scene() {
            RaceScene race = NewRace();
            for (int i = 0; i < 3; i++) {
                PhysicsScene ps = (PhysicsScene)RuntimeHelpers.GetUninitializedObject(typeof(PhysicsScene));
                ps.space = new SimpleSpace(null);
                race.physicsScenes.Add(ps);
            }

            List<Geom> geoms = race.CreateTransSceneGeoms(race.physicsScenes[1], new Microsoft.Xna.Framework.Vector3(40, 150, 100));

            Assert.Equal(new[] { race.physicsScenes[0].space, race.physicsScenes[2].space }, geoms.Select(g => g.Space));
            Assert.All(geoms, g => Assert.Equal(150f, ((Box)g).side.Y));
            Assert.All(geoms, g => Assert.Null(g.Body));
        }
    }
}
