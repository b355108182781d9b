/*
 * Exercises the Cone geom as a wheel of radius 40 and width 10 against a plane, flat terrain, a
 * ray, a sphere and point-depth queries. The cone is either positioned and rotated directly or
 * built by the upright-wheel helper, and contacts are written into a ContactGeomList starting at
 * index 0. Calls go through Geom.Collide's dispatch or straight to the cone's own
 * CollideThisPlane/CollideRayThis. Each case checks contact count, position, depth, normal and
 * which geom is g1/g2, and swapped argument order is checked to flip the normal and the pair.
 */
using System;
using Ode;
using Xunit;

namespace MXHD.Tests
{
    public class ConeCollisionTests
    {
        /// <summary>
        /// Absolute tolerance, so the same 1e-3 applies to a depth of 1 and to a coordinate of 40.
        /// </summary>
        static void Near(float expected, float actual, float tol = 1e-3f) {
            Assert.True(Math.Abs(expected - actual) <= tol, $"expected {expected}, got {actual}");
        }
        /// <summary>
        /// Each axis is checked on its own against 1e-3, not the length of the difference.
        /// </summary>
        static void Near(dVector3 expected, dVector3 actual) {
            Near(expected.X, actual.X); Near(expected.Y, actual.Y); Near(expected.Z, actual.Z);
        }

        // Wheel of radius 40 and width 10, axle along world X (upright, rolling along Y).
        static Cone UprightWheel(dVector3 pos) {
            var cone = new Cone(null, 40, 10);
            dMatrix m = dMatrix.Identity;
            // The columns send the cone's third local axis to world X; the AABB check below (±5 on
            // X, ±40 on Y and Z) shows that axis carries the width.
            m.col0 = new dVector3(0, 1, 0); m.col1 = new dVector3(0, 0, 1); m.col2 = new dVector3(1, 0, 0);
            cone.Rotation = m;
            cone.Position = pos;
            return cone;
        }

        [Fact]
        public void Upright_wheel_touches_a_plane_and_the_terrain_under_its_rim() {
            // Centre 39 above the plane with radius 40 puts the rim 1 below it, giving depth 1.
            Cone cone = UprightWheel(new dVector3(0, 0, 39));
            var aabb = cone.AABB;
            Near(new dVector3(-5, -40, -1), aabb.Min);
            Near(new dVector3(5, 40, 79), aabb.Max);

            var plane = new Plane(null, new dVector3(0, 0, 1), 0);
            var contacts = new ContactGeomList(4);
            int n = Geom.Collide(cone, plane, Geom.CollisionFlags.None, contacts, 0);
            Assert.Equal(2, n);                                   // both edges of the tread
            for (int i = 0; i < n; i++) {
                Near(1, contacts[i].depth);
                Near(new dVector3(0, 0, 1), contacts[i].normal);  // into g1 = the wheel
                Assert.Same(cone, contacts[i].g1);
                Assert.Same(plane, contacts[i].g2);
            }
            // The two tread edges sit at x = ±5, half the width either side of the centre.
            Near(Math.Abs(contacts[0].pos.X), 5);
            Near(-contacts[0].pos.X, contacts[1].pos.X);
            // Both contacts lie straight under the centre at the rim's low point, y = 0 and z = 39
            // − 40 = −1.
            Near(new dVector3(0, 0, -1), new dVector3(0, contacts[0].pos.Y, contacts[0].pos.Z));

            // swapped order: the table reverses normal and g1/g2
            n = Geom.Collide(plane, cone, Geom.CollisionFlags.None, contacts, 0);
            Assert.Equal(2, n);
            Near(new dVector3(0, 0, -1), contacts[0].normal);
            Assert.Same(plane, contacts[0].g1);

            // leaning wheel (axle tilted 30 degrees): only the lower edge touches
            dMatrix m = dMatrix.Identity;
            // c = cos 30° ≈ 0.866 and s = 0.5.
            float c = (float)Math.Cos(Math.PI / 6), s = (float)Math.Sin(Math.PI / 6);
            // The axle (third column) is now (c, 0, s), tilted 30° up from X toward Z, and the
            // second column (−s, 0, c) is tilted with it.
            m.col0 = new dVector3(0, 1, 0); m.col1 = new dVector3(-s, 0, c); m.col2 = new dVector3(c, 0, s);
            cone.Rotation = m;
            cone.Position = new dVector3(0, 0, 36);
            // Called directly rather than through Geom.Collide, so the cone is g1 with no dispatch
            // in between.
            n = cone.CollideThisPlane(plane, Geom.CollisionFlags.None, contacts, 0);
            Assert.Equal(1, n);
            // Centre (0,0,36) minus 5 along the axle and minus 40 along the second column gives
            // (15.67, 0, −1.14), depth 1.14; the +5 edge ends at z ≈ 3.86, above the plane, so
            // only one contact is found.
            Near(new dVector3(-5 * c + 40 * s, 0, 36 - 5 * s - 40 * c), contacts[0].pos);
            Near(-contacts[0].pos.Z, contacts[0].depth);

            // flat terrain (Geom.Collide goes through the terrain's plane contacts)
            var terrain = new TerrainZ(null, new float[16 * 16], 1600);
            cone = UprightWheel(new dVector3(250, 250, 39));
            // The bounds are read and discarded before the terrain collision, as in the placement
            // helper of the terrain tests.
            _ = cone.AABB;
            n = Geom.Collide(cone, terrain, Geom.CollisionFlags.None, contacts, 0);
            Assert.Equal(2, n);
            Near(1, contacts[0].depth);
            Near(new dVector3(0, 0, 1), contacts[0].normal);
            Assert.Same(cone, contacts[0].g1);
        }

        [Fact]
        public void Lying_wheel_rests_on_its_lower_face() {
            // No rotation is set, so the width lies along world Z and the wheel lies flat, its
            // lower face at 4 − 5 = −1.
            var cone = new Cone(null, 40, 10);
            cone.Position = new dVector3(0, 0, 4);
            var plane = new Plane(null, new dVector3(0, 0, 1), 0);
            var contacts = new ContactGeomList(8);
            int n = Geom.Collide(cone, plane, Geom.CollisionFlags.None, contacts, 0);
            // The face rim is sampled at four points on the radius-40 circle at z = −1.
            Assert.Equal(4, n);
            float sx = 0, sy = 0;
            for (int i = 0; i < n; i++) {
                Near(1, contacts[i].depth);
                Near(-1, contacts[i].pos.Z);
                Near(40, new dVector3(contacts[i].pos.X, contacts[i].pos.Y, 0).Length());
                sx += contacts[i].pos.X; sy += contacts[i].pos.Y;
            }
            Near(0, sx); Near(0, sy);                             // spread around the rim
            // At height 6 the lower face is at z = 1, above the plane, so no contact.
            cone.Position = new dVector3(0, 0, 6);
            Assert.Equal(0, cone.CollideThisPlane(plane, Geom.CollisionFlags.None, contacts, 0));
        }

        [Fact]
        public void Ray_hits_rim_or_face_and_point_depth_measures_to_nearest_surface() {
            Cone cone = UprightWheel(dVector3.Zero);
            var contacts = new ContactGeomList(2);
            // Ray length 200 limits how far along Dir a hit may be.
            var ray = new Ray(null, 200);

            // From y = −100 the rim at y = −40 is 60 along the ray, and that distance is what
            // depth reports.
            ray.Pos = new dVector3(0, -100, 0); ray.Dir = new dVector3(0, 1, 0);
            Assert.Equal(1, Geom.Collide(ray, cone, Geom.CollisionFlags.None, contacts, 0));
            Near(new dVector3(0, -40, 0), contacts[0].pos);
            Near(new dVector3(0, -1, 0), contacts[0].normal);
            Near(60, contacts[0].depth);
            Assert.Same(ray, contacts[0].g1);

            // At z = 10, well inside radius 40, the ray meets the flat face at x = −5, whose
            // normal faces back along −X.
            ray.Pos = new dVector3(-50, 0, 10); ray.Dir = new dVector3(1, 0, 0);
            Assert.Equal(1, cone.CollideRayThis(ray, Geom.CollisionFlags.None, contacts, 0));
            Near(new dVector3(-5, 0, 10), contacts[0].pos);
            Near(new dVector3(-1, 0, 0), contacts[0].normal);

            // Starting inside, the first surface crossed is the rim at z = 40, and the normal
            // points back toward the centre.
            ray.Pos = new dVector3(0, 0, 10); ray.Dir = new dVector3(0, 0, 1);   // from inside: exit point
            Assert.Equal(1, cone.CollideRayThis(ray, Geom.CollisionFlags.None, contacts, 0));
            Near(new dVector3(0, 0, 40), contacts[0].pos);
            Near(new dVector3(0, 0, -1), contacts[0].normal);

            // Length 50 stops 10 short of the rim at distance 60.
            ray.length = 50;                                                  // too short
            ray.Pos = new dVector3(0, -100, 0); ray.Dir = new dVector3(0, 1, 0);
            Assert.Equal(0, cone.CollideRayThis(ray, Geom.CollisionFlags.None, contacts, 0));
            // x = 6 lies beyond the half-width 5, so the ray passes outside the faces.
            ray.Pos = new dVector3(6, -100, 0);                               // passes beside the wheel
            Assert.Equal(0, cone.CollideRayThis(ray, Geom.CollisionFlags.None, contacts, 0));

            // z = −38 is 2 from the rim but 5 from either face, so depth is the smaller, 2.
            dVector3 q = new dVector3(0, 0, -38);
            Near(2, cone.PointDepth(ref q));
            // x = 4 is 1 from the face at x = 5 and 40 from the rim, so depth 1.
            q = new dVector3(4, 0, 0);
            Near(1, cone.PointDepth(ref q));
            // y = 45 is 5 outside the rim, so depth is negative.
            q = new dVector3(0, 45, 0);
            Assert.True(cone.PointDepth(ref q) < 0);
        }

        [Fact]
        public void Cone_against_sphere_uses_the_wheel_radius() {
            Cone cone = UprightWheel(dVector3.Zero);
            var sphere = new Sphere(null, 10);
            // The sphere's bottom at 45 − 10 = 35 is 5 inside the rim top at 40; the width plays
            // no part here.
            sphere.Position = new dVector3(0, 0, 45);
            var contacts = new ContactGeomList(2);

            Assert.Equal(1, Geom.Collide(cone, sphere, Geom.CollisionFlags.None, contacts, 0));
            Near(5, contacts[0].depth);
            Near(new dVector3(0, 0, -1), contacts[0].normal);     // into g1 = the wheel
            Assert.Same(cone, contacts[0].g1);
            Assert.Same(sphere, contacts[0].g2);

            Assert.Equal(1, Geom.Collide(sphere, cone, Geom.CollisionFlags.None, contacts, 0));
            Near(new dVector3(0, 0, 1), contacts[0].normal);
            Assert.Same(sphere, contacts[0].g1);

            // The bottom at 41 clears the rim at 40, so nothing touches.
            sphere.Position = new dVector3(0, 0, 51);
            Assert.Equal(0, Geom.Collide(cone, sphere, Geom.CollisionFlags.None, contacts, 0));
        }
    }
}
