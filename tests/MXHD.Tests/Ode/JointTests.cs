using System;
using Microsoft.Xna.Framework;
using Ode;
using Ode.Joints;
using Xunit;

namespace MXHD.Tests
{
    public class JointTests
    {
        const float H = 1 / 120f;

        static World NewWorld(float gravity = -981) {
            World w = new World(new ThreadVariables());
            w.Gravity = new dVector3(0, 0, gravity);
            w.ERP = 0.9f;
            w.CFM = 1e-6f;
            return w;
        }

        static Body NewBody(World w, float x, float y, float z, float mass) {
            Body b = new Body(w);
            Mass m = new Mass();
            m.SetSphere(mass / (4.18879f * 1000), 10);
            b.Mass = m;
            b.Position = new dVector3(x, y, z);
            return b;
        }

        static void Step(World w, int n) {
            for (int i = 0; i < n; i++)
                w.QuickStep(H);
        }

        [Fact]
        public void Ball_keeps_a_pendulum_at_constant_distance() {
            World w = NewWorld();
            Body b = NewBody(w, 100, 0, 0, 10);
            Ball ball = new Ball(w, null);
            ball.Attach(b, null);
            ball.SetAnchor(new dVector3(0, 0, 0));
            float lowest = 0;
            for (int i = 0; i < 240; i++) {
                w.QuickStep(H);
                Assert.InRange(b.Position.Length(), 99.5f, 100.5f);
                lowest = Math.Min(lowest, b.Position.Z);
            }
            Assert.True(lowest < -99);      // it did swing down
            Assert.InRange((ball.GetAnchor() - ball.GetAnchor2()).Length(), 0, 0.5f);
        }

        [Fact]
        public void Hinge_rotates_only_about_its_axis_and_stops_at_its_limit() {
            World w = NewWorld();
            Body b = NewBody(w, 0, 100, 0, 10);
            Hinge hinge = new Hinge(w, null);
            hinge.Attach(b, null);
            hinge.SetAnchor(new dVector3(0, 0, 0));
            hinge.SetAxis(dVector3.UnitX);
            b.AngularVel = new dVector3(0, 3, 3);        // off-axis spin is removed
            hinge.SetStop(-0.5f, 0.5f);                  // falling turns it negatively about X
            Step(w, 240);
            Assert.InRange(b.Position.X, -0.1f, 0.1f);
            Assert.InRange(b.Transform.col0.X, 0.999f, 1.001f);
            Assert.InRange((float)Math.Atan2(b.Position.Z, b.Position.Y), -0.55f, -0.45f);
            Assert.InRange(b.AngularVel.Length(), 0, 0.1f);
        }

        [Fact]
        public void Hinge2_suspension_compresses_under_load_and_springs_back_and_steering_follows_its_stop() {
            World w = NewWorld();
            Body frame = NewBody(w, 0, 0, 0, 10);
            Hinge2 wheel = new Hinge2(w, null);
            wheel.Attach(frame, null);                    // the "wheel" is the world
            wheel.SetAnchor(new dVector3(0, 0, 0));
            wheel.SetAxis1(-dVector3.UnitZ);              // suspension points down, toward the wheel
            wheel.SetAxis2(dVector3.UnitX);
            float kp = 10 * 981 / 5f, kd = 2 * (float)Math.Sqrt(kp * 10);   // 5 cm sag, critically damped
            wheel.SetParam(Joint.Param.SuspensionERP, H * kp / (H * kp + kd));
            wheel.SetParam(Joint.Param.SuspensionCFM, 1 / (H * kp + kd));
            wheel.SetStop(0.2f, 0.2f);                    // steer: +0.2 about axis 1 (-Z)
            Step(w, 360);
            Assert.InRange(frame.Position.Z, -5.3f, -4.7f);
            Assert.InRange(new Vector2(frame.Position.X, frame.Position.Y).Length(), 0, 0.05f);
            Assert.InRange((float)Math.Atan2(frame.Transform.col0.Y, frame.Transform.col0.X), -0.21f, -0.19f);

            wheel.SetParam(Joint.Param.SuspensionPreload, 10 * 981 / 2f);   // half the weight: half the sag
            Step(w, 360);
            Assert.InRange(frame.Position.Z, -2.8f, -2.2f);

            wheel.SetParam(Joint.Param.SuspensionPreload, 0);
            w.Gravity = new dVector3();
            Step(w, 360);
            Assert.InRange(frame.Position.Z, -0.2f, 0.2f);
        }

        [Fact]
        public void FixedOrientation_holds_the_captured_relative_orientation() {
            World w = NewWorld(0);
            Body a = NewBody(w, 0, 0, 0, 10), b = NewBody(w, 50, 0, 0, 10);
            b.Quaternion = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.5f);
            FixedOrientation fo = new FixedOrientation(w, null);
            fo.Attach(a, b);
            fo.Set();
            for (int i = 0; i < 120; i++) {
                a.AddTorque(new dVector3(20000, -10000, 5000));
                w.QuickStep(H);
            }
            Assert.True(a.AngularVel.Length() > 1);      // they turned, together
            Quaternion rel = Quaternion.Conjugate(a.Quaternion) * b.Quaternion;
            Assert.InRange(Math.Abs(Quaternion.Dot(rel, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.5f))), 0.9995f, 1.0001f);
            Assert.InRange((a.AngularVel - b.AngularVel).Length(), 0, 0.05f);
        }

        [Fact]
        public void AMotor_euler_angles_are_pitch_roll_yaw_of_the_bike_frame() {
            World w = NewWorld(0);
            Body bike = NewBody(w, 0, 0, 0, 10);
            AMotor m = new AMotor(w, null);
            m.Attach(bike, null);
            m.SetAxis(0, 0, dVector3.UnitX);
            m.SetAxis(2, 0, dVector3.UnitZ);
            m.SetMode(AMotor.Mode.Euler);

            // yaw 0.4 about Z, then roll 0.3 about the forward Y axis, then nose up 0.2 about the lateral X axis
            bike.Rotation = Matrix.CreateRotationX(0.2f) * Matrix.CreateRotationY(0.3f) * Matrix.CreateRotationZ(0.4f);
            m.UpdateAxesAndAngles();
            dVector3 a = m.GetAngle();
            Assert.Equal(-0.2f, a.X, 3);
            Assert.Equal(0.3f, a.Y, 3);
            Assert.Equal(-0.4f, a.Z, 3);
            bike.Rotation = Matrix.CreateRotationX(3.3f);  // past upside down: pitch wraps
            m.UpdateAxesAndAngles();
            Assert.Equal(2 * Math.PI - 3.3f, m.GetAngle().X, 3);

            // stops hold roll and yaw, the motor turns the pitch at Vel about +X
            bike.Rotation = Matrix.Identity;
            m.SetStop2(0.25f);
            m.SetStop3(-0.1f);
            m.SetParam(Joint.Param.FMax, 1e7f);
            m.SetParam(Joint.Param.Vel, 1);
            Step(w, 120);
            m.UpdateAxesAndAngles();
            a = m.GetAngle();
            Assert.InRange(a.Y, 0.24f, 0.26f);
            Assert.InRange(a.Z, -0.11f, -0.09f);
            Assert.InRange(Vector3.Dot(bike.AngularVel, bike.Transform.col0), 0.98f, 1.02f);
        }
    }
}
