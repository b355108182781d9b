/*
 * Exercises the Ode rigid-body world directly by building each scene by hand and checking
 * positions, velocities and forces against hand-computed physics. Each test starts a fresh world
 * from NewWorld and adds sphere-mass bodies from NewBody. It then steps the world with QuickStep
 * at 120 steps per second. Contact tests redo collision before every step: Collide fills a
 * JointGroup with contact joints, and the group is emptied before each pass.
 */
using System;
using System.Collections.Generic;
using Ode;
using Ode.Joints;
using Xunit;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace MXHD.Tests
{
    public class WorldTests
    {
        /// <summary>
        /// Time step in seconds, so 60 steps make 0.5 s and 240 steps make 2 s.
        /// </summary>
        const float H = 1 / 120f;

        static World NewWorld() {
            World w = new World(new ThreadVariables());
            w.Gravity = new dVector3(0, 0, -981);
            // ERP is the fraction of joint error corrected in one step, and CFM is the small
            // softness allowed in each constraint.
            w.ERP = 0.9f;
            w.CFM = 1e-6f;
            return w;
        }

        static Body NewBody(World w, float x, float y, float z, float mass) {
            Body b = new Body(w);
            Mass m = new Mass();
            // SetSphere takes a density, so the mass is divided by the volume of a radius-10
            // sphere (4.18879 × 10³ ≈ 4188.8). For a mass of 10 the density is about 0.00239,
            // which gives back a total mass of 10.
            m.SetSphere(mass / (4.18879f * 1000), 10);
            b.Mass = m;
            b.Position = new dVector3(x, y, z);
            return b;
        }

        // same protocol as PhysicsScene.NearCallback
        static void Collide(World w, JointGroup g, Geom o1, Geom o2, float mu) {
            // Writes the contact points into the group's contactGeoms starting at index g.Cur and
            // returns how many it wrote; the loop then takes one contact joint from the group for
            // each point.
            int n = Geom.Collide(o1, o2, Geom.CollisionFlags.None, g.contactGeoms, g.Cur);
            for (int i = 0; i < n; i++) {
                Contact c = g.GetNewContact();
                // SoftCFM and SoftERP make the solver use soft_cfm and soft_erp below, and Approx1
                // selects the friction approximation used with mu.
                c.contactGeom.info.surface.mode = SurfaceParameters.Mode.Approx1 | SurfaceParameters.Mode.SoftCFM | SurfaceParameters.Mode.SoftERP;
                c.contactGeom.info.surface.mu = mu;
                c.contactGeom.info.surface.soft_cfm = 1e-5f;
                c.contactGeom.info.surface.soft_erp = 0.1f;
                // The body order follows the geoms, so a plane passed first attaches null as the
                // first body.
                c.Attach(o1.Body, o2.Body);
                c.World = w;
                c.JointGroup = g;
            }
        }

        [Fact]
        public void Gravity_accelerates_only_bodies_with_gravity_enabled() {
            World w = NewWorld();
            Body falling = NewBody(w, 0, 0, 0, 5);
            Body floating = NewBody(w, 100, 0, 0, 5);
            floating.IsGravityEnabled = false;
            for (int i = 0; i < 60; i++)
                w.QuickStep(H);
            // After 60 steps, v = -981 × 60 / 120 = -490.5, checked to one decimal place.
            Assert.Equal(-981 * 60 * H, falling.LinearVel.Z, 1);
            Assert.Equal(0, floating.LinearVel.Z, 4);
            Assert.Equal(0, floating.Position.Z, 4);
            // Gravity on a mass of 5 is 4905, and 4905 / 5 = 981, so the difference is near zero.
            Assert.Equal(0, falling.Force.Length() / 5 - 981, 1);   // Body.Force = net force (gravity alone here)
        }

        [Fact]
        public void Spheres_rest_on_a_plane_whichever_geom_comes_first() {
            World w = NewWorld();
            JointGroup g = new JointGroup();
            Plane plane = new Plane(null, new dVector3(0, 0, 1), 0);
            // Each centre sits 9.9 above the plane with a radius of 10, so both spheres start 0.1
            // into it; the bodies are 100 apart, so they never touch each other.
            Body b1 = NewBody(w, 0, 0, 9.9f, 10), b2 = NewBody(w, 100, 0, 9.9f, 10);
            Sphere s1 = new Sphere(null, 10) { Body = b1 }, s2 = new Sphere(null, 10) { Body = b2 };
            for (int i = 0; i < 240; i++) {
                // Dropping the previous step's contacts keeps only this step's contacts acting.
                // After the last pass Cur is 2, one sphere–plane contact per sphere.
                g.EmptyContacts();
                Collide(w, g, s1, plane, 1);
                Collide(w, g, plane, s2, 1);     // reversed contact: Attach(null, body)
                w.QuickStep(H);
            }
            foreach (Body b in new[] { b1, b2 }) {
                Assert.InRange(b.Position.Z, 9.8f, 10.05f);
                Assert.InRange(b.LinearVel.Length(), 0, 0.5f);
                // The tolerance is 5 % of the weight: 0.05 × 10 × 981 = 490.5 of 9810.
                Assert.InRange(b.Force.Length(), 0, 0.05f * 10 * 981);    // contacts balance gravity
            }
            Assert.Equal(2, g.Cur);
            g.EmptyContacts();
            Assert.Empty(b1.jointNodes);                // contacts left the bodies
        }

        [Fact]
        public void Quadtree_space_hands_the_callers_data_on_and_still_collides_a_disabled_geom_asked_for() {
            World w = NewWorld();
            // The tree covers 100000 × 100000 from the origin and is 6 levels deep.
            var space = new QuadTreeSpace(null, new Vector2(0, 0), new Vector2(100000, 100000), 6);     // as PhysicsScene builds it
            // The centres are 15 apart and the radii sum to 20, so the two spheres overlap and the
            // space reports exactly one pair.
            Sphere s1 = new Sphere(space, 10) { Body = NewBody(w, 0, 0, 0, 10) }, s2 = new Sphere(space, 10) { Body = NewBody(w, 15, 0, 0, 10) };
            var seen = new List<object>();
            // The callback receives the object handed to Collide, so seen should hold "step" once.
            space.Collide("step", (data, o1, o2) => seen.Add(data));
            Assert.Equal(new object[] { "step" }, seen);
            s2.IsEnabled = false;                       // the space drops it from its tree at the next clean
            // Colliding the space against s2 explicitly still reports one result while s2 is
            // disabled.
            Assert.Equal(1, Geom.Collide(space, s2, Geom.CollisionFlags.None, new ContactGeomList(4), 0));
        }

        [Fact]
        public void A_geom_moved_to_another_body_leaves_that_body_in_place() {
            World w = NewWorld();
            Body a = NewBody(w, 0, 0, 0, 10), b = NewBody(w, 100, 0, 0, 10);
            Sphere s = new Sphere(null, 10) { Body = a };
            // The offset lifts the geom 20 above its body.
            dMatrix offset = dMatrix.Identity;
            offset.pos = new dVector3(0, 0, 20);
            s.OffsetTransform = offset;
            s.Body = b;                                 // as Frame.Merge does: new body, then its offset
            s.OffsetTransform = offset;
            // The geom follows its new body plus the offset, while the body keeps its own
            // position.
            Assert.Equal(new dVector3(100, 0, 20), s.Position);
            Assert.Equal(new dVector3(100, 0, 0), b.Position);
        }

        [Fact]
        public void Fixed_joints_hold_a_body_chain_against_gravity() {
            World w = NewWorld();
            // Body b weighs 20 and hangs 30 out from a, so the joint between them must carry a
            // bending load.
            Body a = NewBody(w, 0, 0, 100, 10), b = NewBody(w, 30, 0, 100, 20);
            Fixed toWorld = new Fixed(w, null);
            toWorld.Attach(null, a);                    // reversed: a becomes body 0
            // Set fixes the relative pose the bodies hold at this moment.
            toWorld.Set();
            Fixed ab = new Fixed(w, null);
            ab.Attach(a, b);
            ab.Set();
            for (int i = 0; i < 240; i++)
                w.QuickStep(H);
            Assert.InRange((a.Position - new dVector3(0, 0, 100)).Length(), 0, 0.5f);
            Assert.InRange((b.Position - new dVector3(30, 0, 100)).Length(), 0, 1f);
            // col2.Z is the Z component of b's third axis; a value near 1 means b has not tilted.
            Assert.InRange(b.Rotation.col2.Z, 0.999f, 1f);      // the lever arm does not bend
            ab.Detach();
            // After Detach, a keeps only its joint to the world and b has none.
            Assert.Single(a.jointNodes);
            Assert.Empty(b.jointNodes);
        }

        [Fact]
        public void Friction_stops_a_sliding_box_after_v2_over_2_mu_g() {
            World w = NewWorld();
            JointGroup g = new JointGroup();
            Plane plane = new Plane(null, new dVector3(0, 0, 1), 0);
            // The box is 10 tall, so its centre at height 5 puts its base on the plane.
            Body b = NewBody(w, 0, 0, 5, 10);
            Mass m = new Mass();
            // The box volume is 20 × 20 × 10 = 4000, so a density of 10 / 4000 gives a mass of 10.
            m.SetBox(10f / 4000, new dVector3(20, 20, 10));
            b.Mass = m;
            Box box = new Box(null, new dVector3(20, 20, 10)) { Body = b };
            b.LinearVel = new dVector3(100, 0, 0);
            for (int i = 0; i < 60; i++) {
                g.EmptyContacts();
                Collide(w, g, box, plane, 0.5f);
                w.QuickStep(H);
            }
            Assert.InRange(b.LinearVel.Length(), 0, 0.5f);
            // Stopping distance is v² / (2 μ g) = 100² / (2 × 0.5 × 981) ≈ 10.2, checked within
            // ±2.
            Assert.InRange(b.Position.X, 100 * 100 / (2 * 0.5f * 981) - 2, 100 * 100 / (2 * 0.5f * 981) + 2);
        }

        [Fact]
        public void LMotor_drives_the_velocity_until_its_stop_holds_the_body() {
            World w = NewWorld();
            Body b = NewBody(w, 0, 0, 100, 10);
            LMotor motor = new LMotor(w, null);
            motor.Attach(null, b);
            motor.SetNumAxes(1);
            // Sets axis 0 of the motor along world Z.
            motor.SetAxis(0, 0, dVector3.UnitZ);
            motor.SetParam(Joint.Param.Vel, 10);
            // The force limit is far above the body's weight of 10 × 981 = 9810, so gravity cannot
            // slow the motor.
            motor.SetParam(Joint.Param.FMax, 1e6f);
            motor.SetParam(Joint.Param.HiStop, 108);
            // Reading the value back proves it was stored; it is then moved to -1000 so that only
            // the hi stop can act.
            motor.SetParam(Joint.Param.LoStop, 200);      // above the hi stop: kept anyway (stops move every frame in any order)
            Assert.Equal(200, motor.GetParam(Joint.Param.LoStop));
            motor.SetParam(Joint.Param.LoStop, -1000);
            for (int i = 0; i < 60; i++)
                w.QuickStep(H);
            Assert.Equal(10, b.LinearVel.Z, 1);           // motor row: J v = vel against gravity
            // Starting at 100 and moving at 10 per second for 0.5 s gives 105.
            Assert.Equal(105, b.Position.Z, 0);
            for (int i = 0; i < 240; i++)
                w.QuickStep(H);
            // The stop at 108 is reached after about 0.8 s, well within the 2 s that follow.
            Assert.Equal(108, b.Position.Z, 0);           // the hi stop holds the pushing motor
            Assert.InRange(Math.Abs(b.LinearVel.Z), 0, 0.5f);
        }
    }
}
