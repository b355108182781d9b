using System;
using Ode;
using Xunit;

namespace MXHD.Tests
{
    public class TerrainCollisionTests
    {
        static void Near(float expected, float actual, float tol = 2e-3f) {
            Assert.True(Math.Abs(expected - actual) <= tol, $"expected {expected}, got {actual}");
        }
        static void Near(dVector3 expected, dVector3 actual, float tol = 2e-3f) {
            Assert.True((expected - actual).Length() <= tol, $"expected {expected}, got {actual}");
        }
        /// <summary>
        /// The normal always points into g1, the first geom passed to Collide: into the terrain or
        /// mesh, or up into the wheel.
        /// </summary>
        static void Check(ContactGeom c, Geom g1, dVector3 pos, dVector3 normal, float depth) {
            Assert.Same(g1, c.g1);
            Near(pos, c.pos, 0.01f); Near(normal, c.normal); Near(depth, c.depth);
        }
        static T Placed<T>(T geom, dVector3 pos) where T : Geom {
            geom.Position = pos;
            _ = geom.AABB;                                      // the space does this before colliding
            return geom;
        }
        // Wheel of radius 40 and width 10, axle along world X (rolls along Y).
        static Cone Wheel(dVector3 pos) {
            var cone = new Cone(null, 40, 10);
            dMatrix m = dMatrix.Identity;
            // Local X goes to world Y, local Y to world Z and local Z to world X, so the cone's
            // axis becomes the axle.
            m.col0 = new dVector3(0, 1, 0); m.col1 = new dVector3(0, 0, 1); m.col2 = new dVector3(1, 0, 0);
            cone.Rotation = m;
            return Placed(cone, pos);
        }

        // 16x16 nodes, 100 cm cells, as the game builds it: heights[0] the track (rises 0.5 along X),
        // heights[1] the perimeter outside [0,1600)^2 (rises 0.3 along Y).
        [Fact]
        public void Sphere_box_and_wheel_touch_the_sloped_track_and_perimeter() {
            const int N = 16;
            var heights = new float[2][] { new float[N * N], new float[N * N] };
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++) {
                    // Nodes are 100 apart, so 50 per node is a slope of 0.5 along X and 30 per
                    // node is 0.3 along Y.
                    heights[0][y * N + x] = 50 * x; heights[1][y * N + x] = 30 * y;
                }
            var terrain = new TerrainTrackAndPerimeterZ(null, heights[0], heights[1], N * 100);
            var contacts = new ContactGeomList(8);
            // s is the length of (0.5, 0, -1). A vertical gap of k·s is a perpendicular gap of k
            // on this slope.
            float s = MathF.Sqrt(1.25f);
            dVector3 intoTrack = new dVector3(0.5f, 0, -1) / s;

            // sphere 2 deep on the track (ground 275 at x=550): one contact, normal into the terrain (g1)
            var sphere = Placed(new Sphere(null, 20), new dVector3(550, 850, 275 + 18 * s));
            // The perpendicular distance is 18, so the depth is 20 - 18 = 2.
            Assert.Equal(1, Geom.Collide(terrain, sphere, Geom.CollisionFlags.None, contacts, 0));
            // The contact is the sphere's deepest point, its centre plus the radius along the
            // normal.
            Check(contacts[0], terrain, sphere.Position + 20 * intoTrack, intoTrack, 2);
            Assert.Same(sphere, contacts[0].g2);

            // a little higher it misses; buried below the ground it is pushed straight up
            Assert.Equal(0, Geom.Collide(terrain, Placed(sphere, new dVector3(550, 850, 275 + 21 * s)), Geom.CollisionFlags.None, contacts, 0));
            // A perpendicular gap of 21 against a radius of 20 misses. Below, the centre is 75
            // under the surface.
            Placed(sphere, new dVector3(550, 850, 200));
            Assert.Equal(1, Geom.Collide(terrain, sphere, Geom.CollisionFlags.None, contacts, 0));
            // Here the depth is the radius and the point is straight above the centre, rather than
            // on the slope.
            Check(contacts[0], terrain, new dVector3(550, 850, 220), -dVector3.UnitZ, 20);

            // box: its two uphill bottom corners (x=270, ground 135) sink 2, one in each triangle of the cell
            var box = Placed(new Box(null, 40, 40, 40), new dVector3(250, 825, 155 - 2 * s));
            // The box spans x 230..270. Its downhill corners at x=230 (ground 115) stay above the
            // ground, and a vertical sink of 2s gives a depth of 2.
            Assert.Equal(2, Geom.Collide(terrain, box, Geom.CollisionFlags.None, contacts, 0));
            Check(contacts[0], terrain, new dVector3(270, 805, 135 - 2 * s), intoTrack, 2);
            Check(contacts[1], terrain, new dVector3(270, 845, 135 - 2 * s), intoTrack, 2);

            // wheel on the perimeter (x<0, ground 255 at y=850), wheel first as the space may order it
            float s2 = MathF.Sqrt(1.09f);
            // x = -300 lies outside [0,1600), so the perimeter heights apply. s2 is the length of
            // (0, -0.3, 1).
            dVector3 up = new dVector3(0, -0.3f, 1) / s2;
            var wheel = Wheel(new dVector3(-300, 850, 255 + 39 * s2));
            // A perpendicular gap of 39 against a radius of 40 gives a depth of 1. The wheel comes
            // first, so it is g1.
            Assert.Equal(2, Geom.Collide(wheel, terrain, Geom.CollisionFlags.None, contacts, 0));
            // The tread edges are at x = -305 and -295, each 5 from the centre, because the width
            // is 10.
            for (int i = 0; i < 2; i++)                         // both tread edges, one per cell
                Check(contacts[i], wheel, new dVector3(-305 + 10 * i, 850, wheel.Position.Z) - 40 * up, up, 1);
            Assert.Same(terrain, contacts[0].g2);
        }

        // The same ground, 16x16 nodes of 100 cm rising 0.5 along X, as a Z-up TerrainZ and as a Y-up TerrainY.
        [Fact]
        public void Rays_step_a_cell_at_a_time_down_to_Z_up_and_Y_up_terrain_and_the_Y_up_normal_is_up() {
            const int N = 16;
            var heights = new float[N * N];
            for (int z = 0; z < N; z++)
                for (int x = 0; x < N; x++)
                    heights[z * N + x] = 50 * x;
            var terrainZ = new TerrainZ(null, heights, N * 100);
            var terrainY = new TerrainY(null, heights, N * 100);
            var contacts = new ContactGeomList(8);

            // a 1000 long ray straight down from 500 meets the ground at 265 (x=530)
            var ray = Placed(new Ray(null, 1000) { Dir = -dVector3.UnitZ }, new dVector3(530, 840, 500));
            // The ray covers z 500 down to -500. Ground at x=530 is 0.5·530 = 265.
            Assert.Equal(1, Geom.Collide(terrainZ, ray, Geom.CollisionFlags.None, contacts, 0));
            Near(new dVector3(530, 840, 265), contacts[0].pos);
            ray.Dir = -dVector3.UnitY;
            // For TerrainY the height runs along Y, and the row coordinate (840) moves to Z.
            Placed(ray, new dVector3(530, 500, 840));
            Assert.Equal(1, Geom.Collide(terrainY, ray, Geom.CollisionFlags.None, contacts, 0));
            Near(new dVector3(530, 265, 840), contacts[0].pos);

            // the Z-up terrain's normal points into the ground (the bike turns it over), the Y-up one's up out of it
            float s = MathF.Sqrt(5);
            // This is the slope's up normal (-0.5, 0, 1), reversed and normalised.
            Near(new dVector3(1, 0, -2) / s, terrainZ.GetNormal(530f, 840f));
            Near(new dVector3(-1, 2, 0) / s, terrainY.GetNormal(530f, 840f));
        }

        // Mesh space: a ramp rising 100 over x 0..200 then a flat top up to x=400, y -100..100.
        // The mesh is turned 90 degrees about Z and moved, so mesh (x,y,z) is world (1000-y, 2000+x, 50+z).
        [Fact]
        public void Sphere_box_and_wheel_touch_a_placed_trimesh_ramp() {
            var vertices = new[] {
                new dVector3(0, -100, 0), new dVector3(200, -100, 100), new dVector3(200, 100, 100),
                new dVector3(0, 100, 0), new dVector3(400, -100, 100), new dVector3(400, 100, 100) };
            // There are two triangles for the ramp (0..200) and two for the flat top (200..400).
            var indices = new[] { 0, 1, 2, 0, 2, 3, 1, 4, 5, 1, 5, 2 };
            var mesh = new TriMesh(null, new TriMeshData(vertices, indices, 4, 20f), new ThreadVariables());
            dMatrix R = dMatrix.Identity;
            // A quarter turn about Z maps mesh (x, y) to (-y, x). With the position added this
            // gives W below.
            OdeMath.dRFromAxisAndAngle(ref R, 0, 0, 1, MathF.PI / 2);
            mesh.Rotation = R; mesh.Position = new dVector3(1000, 2000, 50);
            static dVector3 W(float x, float y, float z) => new dVector3(1000 - y, 2000 + x, 50 + z);
            var contacts = new ContactGeomList(8);
            float s = MathF.Sqrt(1.25f);
            dVector3 intoRamp = new dVector3(0, 0.5f, -1) / s;  // world normal into the ramp

            // first collision of the mesh, sphere overhanging the side edge of the top (mesh y=100):
            // one contact on that edge, midway between where it enters and leaves the sphere
            var sphere = Placed(new Sphere(null, 20), W(300, 110, 105));
            Assert.Equal(1, Geom.Collide(mesh, sphere, Geom.CollisionFlags.None, contacts, 0));
            Near(W(300, 100, 100), contacts[0].pos, 0.01f);
            // The distance from the centre to the edge line (y=100, z=100) is √(10² + 5²) = √125 ≈
            // 11.18, so the depth is about 8.82. A rotation about Z keeps the normal at -Z.
            Near(20 - MathF.Sqrt(125), contacts[0].depth); Near(-dVector3.UnitZ, contacts[0].normal, 0.02f);

            // sphere 2 deep on the ramp; contacts are written from index cur and brought back to world space
            Placed(sphere, W(100, 30, 50 + 18 * s));
            // The return value is the count written, 1, even though the contact lands at index 1.
            Assert.Equal(1, Geom.Collide(mesh, sphere, Geom.CollisionFlags.None, contacts, 1));
            // Ramp height at mesh x=100 is 50, so the perpendicular gap is 18 and the depth is 2.
            // The point is the centre plus 20 along the mesh normal, given in world terms.
            Check(contacts[1], mesh, W(100 + 10 / s, 30, 50 + 18 * s - 20 / s), intoRamp, 2);
            Assert.Same(sphere, contacts[1].g2);
            Near(W(100, 30, 50 + 18 * s), sphere.Position);     // the geom's pose is restored

            // A perpendicular gap of 21 is 1 beyond the radius.
            Assert.Equal(0, Geom.Collide(mesh, Placed(sphere, W(100, 30, 50 + 21 * s)), Geom.CollisionFlags.None, contacts, 0));  // 1 above

            // box 1 deep on the flat top: its four bottom corners
            var box = Placed(new Box(null, 40, 40, 40), W(300, 50, 119));
            // The bottom face is at mesh z 99, one below the top at 100. The corners map to world
            // x 930..970, y 2280..2320 and z 149.
            Assert.Equal(4, Geom.Collide(mesh, box, Geom.CollisionFlags.None, contacts, 0));
            dVector3 sum = dVector3.Zero;
            for (int i = 0; i < 4; i++) {
                Check(contacts[i], mesh, new dVector3(contacts[i].pos.X, contacts[i].pos.Y, 149), -dVector3.UnitZ, 1);
                Near(20, Math.Abs(contacts[i].pos.X - 950)); Near(20, Math.Abs(contacts[i].pos.Y - 2300));
                sum += contacts[i].pos;
            }
            Near(new dVector3(4 * 950, 4 * 2300, 4 * 149), sum, 0.05f);

            // wheel rolling up the ramp (axle along world X), 1 deep: both tread edges, normal into the wheel
            var wheel = Wheel(W(100, -50, 50 + 39 * s));
            // The centre is at world (1050, 2100, 100 + 39s). The perpendicular gap of 39 against
            // a radius of 40 gives a depth of 1.
            Assert.Equal(2, Geom.Collide(wheel, mesh, Geom.CollisionFlags.None, contacts, 0));
            for (int i = 0; i < 2; i++) {
                // The deepest point is the centre plus 40·intoRamp: +20/s in y and -40/s in z.
                Check(contacts[i], wheel, new dVector3(contacts[i].pos.X, 2100 + 20 / s, 100 + 39 * s - 40 / s), -intoRamp, 1);
                Near(5, Math.Abs(contacts[i].pos.X - 1050));
            }
            Near(2100, contacts[0].pos.X + contacts[1].pos.X);
        }

        // A mesh in metres: a flat 0.5 x 0.5 square, its two triangles far under one square unit.
        [Fact]
        public void Sphere_touches_a_small_scale_trimesh() {
            var vertices = new[] { new dVector3(0, 0, 0), new dVector3(0.5f, 0, 0), new dVector3(0.5f, 0.5f, 0), new dVector3(0, 0.5f, 0) };
            var mesh = new TriMesh(null, new TriMeshData(vertices, new[] { 0, 1, 2, 0, 2, 3 }), new ThreadVariables());
            var contacts = new ContactGeomList(8);
            var sphere = Placed(new Sphere(null, 0.1f), new dVector3(0.3f, 0.1f, 0.09f));
            Assert.Equal(1, Geom.Collide(mesh, sphere, Geom.CollisionFlags.None, contacts, 0));
            // The depth is the radius 0.1 minus the height 0.09, measured straight below the
            // centre.
            Check(contacts[0], mesh, new dVector3(0.3f, 0.1f, 0), -dVector3.UnitZ, 0.01f);
        }
    }
}
