/*
 * Collision routines in the Ode namespace are called directly on geoms made with no space: box
 * against plane, a point's depth in a box, box against box, ray against box, and box against a
 * height terrain. MakeBox builds a cube with an optional axis-angle rotation, and the two Near
 * overloads compare a number or a vector within a tolerance. The last argument of each collision
 * call is the first contact slot written. That is why the first test, starting at slot 1, reads
 * slots 1 to n.
 */
using System;
using Ode;
using Xunit;

namespace MXHD.Tests
{
    public class BoxCollisionTests
    {
        static void Near(float expected, float actual, float tol = 1e-3f) {
            Assert.True(Math.Abs(expected - actual) <= tol, $"expected {expected}, got {actual}");
        }
        static void Near(dVector3 expected, dVector3 actual, float tol = 1e-3f) {
            Assert.True((expected - actual).Length() <= tol, $"expected {expected}, got {actual}");
        }

        /// <summary>
        /// The rotation is built only for a non-zero angle and is set before the position.
        /// </summary>
        static Box MakeBox(float size, dVector3 pos, float ax = 0, float ay = 0, float az = 0, float angle = 0) {
            var box = new Box(null, size, size, size);
            dMatrix R = dMatrix.Identity;
            if (angle != 0)
                OdeMath.dRFromAxisAndAngle(ref R, ax, ay, az, angle);
            box.Rotation = R;
            box.Position = pos;
            return box;
        }

        [Fact]
        public void Box_on_plane_gets_a_contact_per_sunken_corner() {
            // The normal is given with length 2, and the contacts below come out as for the plane
            // z = 0 with a unit normal.
            var plane = new Plane(null, new dVector3(0, 0, 2), 0);
            var contacts = new ContactGeomList(2);
            var box = MakeBox(2, new dVector3(3, 4, 0.9f));

            int n = Geom.Collide(box, plane, Geom.CollisionFlags.None, contacts, 1);
            Assert.Equal(4, n);
            for (int i = 1; i <= n; i++) {
                Assert.Same(box, contacts[i].g1);
                Near(dVector3.UnitZ, contacts[i].normal);           // into the box (g1)
                Near(0.1f, contacts[i].depth);
                // The box's centre is at 0.9 with a half-size of 1, so its bottom corners sit at
                // −0.1, each 0.1 deep.
                Near(-0.1f, contacts[i].pos.Z);
            }

            // reversed pair: normal flipped into the plane; a tilted box sinks one corner only
            box = MakeBox(2, new dVector3(0, 0, 1.6f), 1, 1, 0, 0.6f);
            n = Geom.Collide(plane, box, Geom.CollisionFlags.None, contacts, 0);
            Assert.Equal(1, n);
            Assert.Same(plane, contacts[0].g1);
            Near(-dVector3.UnitZ, contacts[0].normal);
            // For the single sunken corner, depth equals its distance below z = 0.
            Near(-contacts[0].pos.Z, contacts[0].depth);
        }

        [Fact]
        public void Box_point_depth_is_face_distance_inside_and_minus_distance_outside() {
            // A quarter turn about Z maps a cube's faces onto the same planes. q is therefore 0.3
            // inside, from the face at x = 11. The later point lies 1 beyond the faces in both x
            // and y, giving a distance of √2 and a depth of −√2.
            var box = MakeBox(2, new dVector3(10, 0, 0), 0, 0, 1, MathF.PI / 2);
            dVector3 q = new dVector3(10.7f, 0.2f, 0);
            Near(0.3f, box.PointDepth(ref q));
            q = new dVector3(12, 2, 0);
            Near(-MathF.Sqrt(2), box.PointDepth(ref q));
        }

        [Fact]
        public void Box_box_face_contacts_edge_contact_and_separation() {
            var contacts = new ContactGeomList(0);
            var lower = MakeBox(2, dVector3.Zero);
            // The upper cube's bottom is at 1.9 − 1 = 0.9 against the lower cube's top at 1, an
            // overlap of 0.1, whatever its turn about Z.
            var upper = MakeBox(2, new dVector3(0.3f, 0, 1.9f), 0, 0, 1, 0.5f);

            int n = Box.CollideBoxBox(lower, upper, Geom.CollisionFlags.None, contacts, 0);
            Assert.Equal(4, n);
            for (int i = 0; i < n; i++) {
                Near(-dVector3.UnitZ, contacts[i].normal);          // from upper (g2) into lower (g1)
                Near(0.1f, contacts[i].depth);
                Assert.True(Math.Abs(contacts[i].pos.X) <= 1.001f && Math.Abs(contacts[i].pos.Y) <= 1.001f);
                Assert.Same(lower, contacts[i].g1);
            }

            // Raised to 2.1, the bottom is at 1.1, leaving a gap of 0.1, so no contacts are made.
            upper.Position = new dVector3(0.3f, 0, 2.1f);
            Assert.Equal(0, Box.CollideBoxBox(lower, upper, Geom.CollisionFlags.None, contacts, 0));

            // crossed edges: lower edge along X at z = sqrt2, upper edge along Y
            var a = MakeBox(2, dVector3.Zero, 1, 0, 0, MathF.PI / 4);
            // A 45° turn puts a's top edge at √2 ≈ 1.414 and b's bottom edge at 2.8 − 1.414 ≈
            // 1.386. The overlap is 2√2 − 2.8 ≈ 0.028, at about z = 1.4.
            var b = MakeBox(2, new dVector3(0, 0, 2.8f), 0, 1, 0, MathF.PI / 4);
            n = Box.CollideBoxBox(a, b, Geom.CollisionFlags.None, contacts, 0);
            Assert.Equal(1, n);
            Near(-dVector3.UnitZ, contacts[0].normal);
            Near(2 * MathF.Sqrt(2) - 2.8f, contacts[0].depth);
            Near(new dVector3(0, 0, 1.4f), contacts[0].pos, 0.02f);

            // only the edge-edge axis separates these
            b.Position = new dVector3(0, 0, 2.9f);
            Assert.Equal(0, Box.CollideBoxBox(a, b, Geom.CollisionFlags.None, contacts, 0));
        }

        [Fact]
        public void Ray_hits_box_at_entry_or_exit_face() {
            var contacts = new ContactGeomList(1);
            var box = MakeBox(2, dVector3.Zero);
            var ray = new Ray(null, 10);
            ray.Pos = new dVector3(-5, 0.2f, 0.3f);
            // Dir has length 2, but the depth is still the 4 units travelled from x = −5 to the
            // face at x = −1.
            ray.Dir = new dVector3(2, 0, 0);

            Assert.Equal(1, Geom.Collide(ray, box, Geom.CollisionFlags.None, contacts, 0));
            Near(new dVector3(-1, 0.2f, 0.3f), contacts[0].pos);
            Near(-dVector3.UnitX, contacts[0].normal);
            Near(4, contacts[0].depth);

            ray.Pos = new dVector3(0, 0.5f, 0);                    // from inside: exit face, normal against the ray
            Assert.Equal(1, box.CollideRayThis(ray, Geom.CollisionFlags.None, contacts, 0));
            Near(new dVector3(1, 0.5f, 0), contacts[0].pos);
            Near(-dVector3.UnitX, contacts[0].normal);

            ray.Pos = new dVector3(-5, 0.2f, 0.3f);
            // A length of 3.9 stops 0.1 short of the entry face.
            ray.length = 3.9f;
            Assert.Equal(0, box.CollideRayThis(ray, Geom.CollisionFlags.None, contacts, 0));
        }

        [Fact]
        public void Box_sunk_in_flat_terrain_touches_it_through_the_cell_planes() {
            // The heights are all zero, so the terrain is flat at z = 0; the 50-wide box centred
            // at 24 reaches down to −1, so each contact is 1 deep.
            var terrain = new TerrainZ(null, new float[16 * 16], 1600);
            var box = MakeBox(50, new dVector3(805, 805, 24));
            var t = box.AABB;
            var contacts = new ContactGeomList(1);

            int n = Geom.Collide(terrain, box, Geom.CollisionFlags.None, contacts, 0);
            Assert.Equal(4, n);
            for (int i = 0; i < n; i++) {
                Assert.Same(terrain, contacts[i].g1);
                Near(-dVector3.UnitZ, contacts[i].normal);
                Near(1, contacts[i].depth);
            }
        }
    }
}
