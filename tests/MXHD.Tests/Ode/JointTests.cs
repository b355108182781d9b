/*
 * Checks the joint types in a World stepped with QuickStep at 1/120 s, gravity along Z, ERP 0.9
 * and CFM 1e-6. Each test builds bodies of 10 mass units and attaches a joint either between a
 * body and the world (null) or between two bodies. It then sets the anchor, axes, stops and
 * parameters after Attach and steps a fixed number of times. Results are judged from positions,
 * transform columns, quaternions or joint angles within tolerance bands, never exact values.
 */
using System;
using Microsoft.Xna.Framework;
using Ode;
using Ode.Joints;
using Xunit;

namespace MXHD.Tests
{
    public class JointTests
    {
        /// <summary>
        /// 120 steps make one simulated second.
        /// </summary>
        const float H = 1 / 120f;

        static World NewWorld(float gravity) {
            return new World(new ThreadVariables()) { Gravity = new dVector3(0, 0, gravity), ERP = 0.9f, CFM = 1e-6f };
        }

        static Body NewBody(World w, float x, float y, float z) {     // 10 mass units
            Mass m = new Mass();
            // 4.18879 is 4π/3, so a radius-10 sphere has volume 4188.79 and the density 10/4188.79
            // gives mass 10.
            m.SetSphere(10 / (4.18879f * 1000), 10);
            return new Body(w) { Mass = m, Position = new dVector3(x, y, z) };
        }

        /// <summary>
        /// The torque is added again before every step; with b null nothing is applied.
        /// </summary>
        static void Step(World w, int n, Body b = null, dVector3 torque = new dVector3()) {
            for (int i = 0; i < n; i++) {
                b?.AddTorque(torque);
                w.QuickStep(H);
            }
        }

        [Fact]
        public void Ball_keeps_a_pendulum_at_constant_distance() {
            World w = NewWorld(-981);
            Body b = NewBody(w, 100, 0, 0);
            // Attached to b and the world, with the anchor at the origin, 100 from the body.
            Ball ball = new Ball(w, null);
            ball.Attach(b, null);
            ball.SetAnchor(new dVector3(0, 0, 0));
            // A 90° swing has a period of about 4·√(100/981)·1.854 ≈ 2.37 s, about 18% longer than
            // the small-angle 2.0 s, so a quarter is about 0.59 s, or 71 steps.
            for (int i = 0; i < 71; i++) {       // a quarter period
                w.QuickStep(H);
                Assert.InRange(b.Position.Length(), 99.5f, 100.5f);
            }
            Assert.True(b.Position.Z < -95);      // it did swing down
        }

        [Fact]
        public void Hinge_rotates_only_about_its_axis_and_stops_at_its_limit() {
            World w = NewWorld(-981);
            // The body 100 along Y falls under gravity, turning about the X axis through the
            // origin.
            Body b = NewBody(w, 0, 100, 0);
            Hinge hinge = new Hinge(w, null);
            hinge.Attach(b, null);
            hinge.SetAnchor(new dVector3(0, 0, 0));
            hinge.SetAxis(dVector3.UnitX);
            b.AngularVel = new dVector3(0, 3, 3);        // off-axis spin is removed
            hinge.SetStop(-0.5f, 0.5f);                  // falling turns it negatively about X
            Step(w, 240);
            Assert.InRange(b.Position.X, -0.1f, 0.1f);
            // col0.X near 1 means the body's X axis still lies along world X, so no turn about Y
            // or Z crept in.
            Assert.InRange(b.Transform.col0.X, 0.999f, 1.001f);
            // atan2(z, y) is the hinge angle, and after 2 s it rests at the −0.5 stop.
            Assert.InRange((float)Math.Atan2(b.Position.Z, b.Position.Y), -0.55f, -0.45f);
        }

        [Fact]
        public void Hinge2_suspension_sags_under_load_less_with_preload_springs_back_and_steering_follows_its_stop() {
            World w = NewWorld(-981);
            Body frame = NewBody(w, 0, 0, 0);
            Hinge2 wheel = new Hinge2(w, null);
            wheel.Attach(frame, null);                    // the "wheel" is the world
            wheel.SetAnchor(new dVector3(0, 0, 0));
            wheel.SetAxis1(-dVector3.UnitZ);              // suspension points down, toward the wheel
            wheel.SetAxis2(dVector3.UnitX);
            // kp = 9810/5 = 1962 holds the weight at 5 units of compression; kd = 2√(kp·10) ≈
            // 280.1 is critical damping for mass 10.
            float kp = 10 * 981 / 5f, kd = 2 * (float)Math.Sqrt(kp * 10);   // 5 cm sag, critically damped
            // This is the spring-damper mapping: h·kp ≈ 16.35 gives ERP ≈ 16.35/296.5 ≈ 0.055 and
            // CFM ≈ 1/296.5 ≈ 0.0034.
            wheel.SetParam(Joint.Param.SuspensionERP, H * kp / (H * kp + kd));
            wheel.SetParam(Joint.Param.SuspensionCFM, 1 / (H * kp + kd));
            // Equal low and high stops lock the steer angle at 0.2.
            wheel.SetStop(0.2f, 0.2f);                    // steer: +0.2 about axis 1 (-Z)
            Step(w, 360);
            Assert.InRange(frame.Position.Z, -5.3f, -4.7f);
            Assert.InRange(new Vector2(frame.Position.X, frame.Position.Y).Length(), 0, 0.05f);
            // +0.2 about −Z is −0.2 about +Z, which is the angle read from the body's X column.
            Assert.InRange((float)Math.Atan2(frame.Transform.col0.Y, frame.Transform.col0.X), -0.21f, -0.19f);

            // A preload of 4905 carries half of the 9810 weight, leaving 2.5 units of sag.
            wheel.SetParam(Joint.Param.SuspensionPreload, 10 * 981 / 2f);   // half the weight: half the sag
            Step(w, 360);
            Assert.InRange(frame.Position.Z, -2.8f, -2.2f);

            wheel.SetParam(Joint.Param.SuspensionPreload, 0);
            // With no gravity and no preload the spring returns the frame to z = 0.
            w.Gravity = new dVector3();
            Step(w, 360);
            Assert.InRange(frame.Position.Z, -0.2f, 0.2f);
        }

        [Fact]
        public void Universal_keeps_its_axes_perpendicular_and_stops_both_angles() {
            World w = NewWorld(0);
            // The body hangs 100 below the anchor with gravity off, so only the applied torque
            // moves it.
            Body b = NewBody(w, 0, 0, -100);
            Universal u = new Universal(w, null);
            u.Attach(b, null);
            u.SetAnchor(new dVector3(0, 0, 0));
            u.SetAxis1(dVector3.UnitX);                   // on the body
            u.SetAxis2(dVector3.UnitY);                   // on the world
            u.SetStop(-0.3f, 0.3f);
            u.SetStop2(-0.4f, 0.4f);
            // A twist about Z = X × Y is the freedom a universal joint removes.
            b.Rotation = Matrix.CreateRotationZ(0.2f);    // twist about X x Y: corrected
            // Torque of 2e5 about X and Y for 3 s pushes both angles to their upper stops.
            Step(w, 360, b, new dVector3(2e5f, 2e5f, 0));
            dMatrix r = b.Transform;                      // r = RotY(angle2) * RotX(angle1)
            // col0.Y near 0 shows the Z twist was removed.
            Assert.InRange(r.col0.Y, -0.01f, 0.01f);
            // From r = RotY·RotX, −col2.Y = sin(angle1) → 0.3 and atan2(−col0.Z, col0.X) = angle2
            // → 0.4.
            Assert.InRange((float)Math.Asin(-r.col2.Y), 0.28f, 0.32f);
            Assert.InRange((float)Math.Atan2(-r.col0.Z, r.col0.X), 0.38f, 0.42f);
        }

        [Fact]
        public void FixedOrientation_holds_the_captured_relative_orientation() {
            World w = NewWorld(0);
            Body a = NewBody(w, 0, 0, 0), b = NewBody(w, 50, 0, 0);
            // b is turned 0.5 about Z before Set, so that relative turn is what gets held.
            b.Quaternion = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.5f);
            FixedOrientation fo = new FixedOrientation(w, null);
            fo.Attach(a, b);
            fo.Set();
            // Torque goes only to a, so b turns only through the joint.
            Step(w, 120, a, new dVector3(20000, -10000, 5000));
            Assert.True(a.AngularVel.Length() > 1);      // they turned, together
            Quaternion rel = Quaternion.Conjugate(a.Quaternion) * b.Quaternion;
            // The absolute value is taken because q and −q are the same rotation.
            Assert.InRange(Math.Abs(Quaternion.Dot(rel, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.5f))), 0.9995f, 1.0001f);
        }

        [Fact]
        public void AMotor_euler_angles_are_the_bike_pitch_roll_yaw_and_user_mode_follows_SetRotation() {
            World w = NewWorld(0);
            Body bike = NewBody(w, 0, 0, 0), camera = NewBody(w, 100, 0, 0);
            AMotor m = new AMotor(w, null);
            m.Attach(bike, null);
            m.SetAxis(0, 0, dVector3.UnitX);
            m.SetAxis(2, 0, dVector3.UnitZ);
            // Euler mode is given axes 0 and 2; only those two are set here.
            m.SetMode(AMotor.Mode.Euler);
            // yaw 0.4 about Z, then roll 0.3 about the forward Y axis, then nose up 0.2 about the lateral X axis
            bike.Rotation = Matrix.CreateRotationX(0.2f) * Matrix.CreateRotationY(0.3f) * Matrix.CreateRotationZ(0.4f);
            m.UpdateAxesAndAngles();
            // The nose-up 0.2 about X is read as −0.2 and the yaw 0.4 as −0.4, while roll keeps
            // its sign.
            Assert.InRange((m.GetAngle() - new dVector3(-0.2f, 0.3f, -0.4f)).Length(), 0, 1e-3f);
            bike.Rotation = Matrix.CreateRotationX(3.3f);  // past upside down: pitch wraps
            m.UpdateAxesAndAngles();
            // By the sign above, 3.3 about X would read −3.3 and wraps to 2π − 3.3 ≈ 2.983.
            Assert.Equal(2 * Math.PI - 3.3f, m.GetAngle().X, 3);

            // stops hold roll and yaw, the motor turns the pitch at Vel about +X
            bike.Rotation = Matrix.Identity;
            m.SetStop2(0.25f);
            m.SetStop3(-0.1f);
            // FMax 1e7 lets the motor reach Vel = 1 rad/s about the body's X axis, checked below.
            m.SetParam(Joint.Param.FMax, 1e7f);
            m.SetParam(Joint.Param.Vel, 1);

            AMotor cam = new AMotor(w, null);              // the camera: attached (null, body), driven toward a matrix
            cam.Attach(null, camera);
            cam.SetMode(AMotor.Mode.User);
            // In XNA's row-vector order, target applies the 0.5 turn about X first and then frame.
            Matrix frame = Matrix.CreateRotationZ(1), target = Matrix.CreateRotationX(0.5f) * frame;
            cam.SetRotation(frame, target, 0.001f);
            cam.SetParam(Joint.Param.ERP3, 0.05f);
            Step(w, 240);
            m.UpdateAxesAndAngles();
            Assert.InRange(m.GetAngle().Y, 0.24f, 0.26f);
            Assert.InRange(m.GetAngle().Z, -0.11f, -0.09f);
            Assert.InRange(Vector3.Dot(bike.AngularVel, bike.Transform.col0), 0.98f, 1.02f);
            Assert.InRange(Math.Abs(Quaternion.Dot(camera.Quaternion, Quaternion.CreateFromRotationMatrix(target))), 0.999f, 1.0001f);   // from 1.1 rad to < 0.09
        }
    }
}
