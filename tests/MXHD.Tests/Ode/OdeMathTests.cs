/*
 * Checks that OdeMath's rotation code matches XNA conventions. It covers quaternion to matrix, the
 * multiply and transpose-multiply helpers, dMatrix/Matrix implicit conversions both ways, and
 * matrix back to quaternion, across matrices that reach each branch of dRtoQ. It also checks that
 * dDQfromW integrates a world-frame angular velocity. Mass tests check box inertia, the
 * parallel-axis terms of Translate, a positive-definite inverse and the wheel inertia.
 */
using System;
using Microsoft.Xna.Framework;
using Ode;
using Xunit;

namespace MXHD.Tests
{
    public class OdeMathTests
    {
        static void Near(float expected, float actual, float tol = 1e-4f) {
            Assert.True(Math.Abs(expected - actual) <= tol, $"expected {expected}, got {actual}");
        }

        // Quaternions whose matrices hit every branch of dRtoQ (trace >= 0, and each diagonal term largest).
        static readonly Quaternion[] Rotations = {
            Quaternion.CreateFromYawPitchRoll(0.3f, -0.7f, 1.1f),
            Quaternion.CreateFromAxisAngle(Vector3.Normalize(new Vector3(1, 0.2f, -0.1f)), 3.0f),
            Quaternion.CreateFromAxisAngle(Vector3.Normalize(new Vector3(0.1f, 1, 0.3f)), 2.9f),
            Quaternion.CreateFromAxisAngle(Vector3.Normalize(new Vector3(-0.2f, 0.1f, 1)), 3.1f),
        };

        [Fact]
        public void Rotation_and_quaternion_conventions_agree_with_xna() {
            foreach (Quaternion xq in Rotations) {
                dQuaternion q = xq;
                dMatrix m = dMatrix.Identity;
                // pos is set before dQtoR, so the comparison also shows that the translation is
                // kept.
                m.pos = new dVector3(5, -6, 7);
                OdeMath.dQtoR(ref q, ref m);

                // dQtoR through the implicit conversion equals XNA's matrix from the same quaternion
                Matrix xm = m;
                // Rotation, then translation, matching XNA's row-vector order.
                Matrix expected = Matrix.CreateFromQuaternion(xq) * Matrix.CreateTranslation(5, -6, 7);
                for (int i = 0; i < 16; i++)
                    Near(expected[i], xm[i]);

                // XNA's row-vector transform equals R*v + pos; R^T undoes R
                dVector3 v = new dVector3(1, 2, 3), rv, back;
                OdeMath.dMULTIPLY0_331(out rv, ref m, ref v);
                Vector3 xv = Vector3.Transform(v, xm);
                // rv is the rotation alone, so pos (5, −6, 7) is added to compare with XNA.
                Near(xv.X, rv.X + 5); Near(xv.Y, rv.Y - 6); Near(xv.Z, rv.Z + 7);
                // The transpose multiply inverts an orthonormal R and returns (1, 2, 3).
                OdeMath.dMULTIPLY1_331(out back, ref m, ref rv);
                Near(1, back.X); Near(2, back.Y); Near(3, back.Z);

                // Matrix -> dMatrix round trip, and dRtoQ gives back q (up to sign)
                dMatrix m2 = xm;
                Assert.Equal(m.col2, m2.col2);
                Assert.Equal(m.pos, m2.pos);
                dQuaternion q2;
                OdeMath.dRtoQ(ref m2, out q2);
                // q and −q are the same rotation, so q2 is flipped to the sign of q before
                // comparing.
                float sign = Math.Sign(q2.W * q.W + q2.X * q.X + q2.Y * q.Y + q2.Z * q.Z);
                Near(q.W, sign * q2.W); Near(q.X, sign * q2.X); Near(q.Y, sign * q2.Y); Near(q.Z, sign * q2.Z);
            }
        }

        [Fact]
        public void DQfromW_integrates_angular_velocity_in_world_frame() {
            dQuaternion q0 = Quaternion.CreateFromYawPitchRoll(0.4f, 0.9f, -0.3f);
            dVector3 w = new dVector3(0, 0, 2);       // 2 rad/s about world Z
            const float h = 1e-3f;
            dQuaternion dq, q1 = q0;
            OdeMath.dDQfromW(out dq, ref w, ref q0);
            // One explicit Euler step of h, then normalisation back to unit length.
            q1.W += h * dq.W; q1.X += h * dq.X; q1.Y += h * dq.Y; q1.Z += h * dq.Z;
            OdeMath.dNormalize4(ref q1);

            // The expected result premultiplies q0 by 0.002 rad about Z, that is, a rotation in
            // the world frame.
            dQuaternion rot = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 2 * h), expected;
            OdeMath.dQMultiply0(out expected, ref rot, ref q0);     // world rotation applied after q0
            Near(expected.W, q1.W, 1e-5f); Near(expected.X, q1.X, 1e-5f);
            Near(expected.Y, q1.Y, 1e-5f); Near(expected.Z, q1.Z, 1e-5f);
        }

        [Fact]
        public void Mass_box_translate_and_inverse() {
            Mass mass = new Mass();
            // Density 0.5 times volume 2·4·6 = 48 gives mass 24.
            mass.SetBox(0.5f, new dVector3(2, 4, 6));
            float m = 0.5f * 48;
            Near(m, mass.mass);
            // Ixx = 24/12·(4² + 6²) = 104 and Izz = 2·(2² + 4²) = 40.
            Near(m / 12 * (16 + 36), mass.I[0, 0]);
            Near(m / 12 * (4 + 16), mass.I[2, 2]);

            mass.Translate(new dVector3(1, 2, 3));   // parallel-axis terms: m(|t|^2 E - t t^T)
            // With |t|² = 14, Ixx gains 24·(14 − 1) = 312 → 416, Iyy gains 24·10 = 240 → 320, Ixy
            // = −24·1·2 = −48 and Izy = −24·2·3 = −144.
            Near(m / 12 * (16 + 36) + m * 13, mass.I[0, 0]);
            Near(m / 12 * (4 + 36) + m * 10, mass.I[1, 1]);
            Near(-m * 2, mass.I[0, 1]);
            Near(-m * 6, mass.I[2, 1]);
            Assert.Equal(new dVector3(1, 2, 3), mass.c);

            dMatrix inv, prod = new dMatrix();
            // A product equal to the identity shows the translated inertia was inverted as
            // positive definite.
            OdeMath.dInvertPDMatrix(ref mass.I, out inv);
            OdeMath.dMULTIPLY0_333(ref prod, ref mass.I, ref inv);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    Near(i == j ? 1 : 0, prod[i, j], 1e-4f);

            mass.Translate(new dVector3(-1, -2, -3));  // back to the centre: original diagonal inertia
            Near(m / 12 * (16 + 36), mass.I[0, 0]);
            Near(0, mass.I[0, 1], 1e-3f);

            // tyre: axle along local X carries the larger moment
            mass.SetMassWheel(0.002f, 43, 35, 2);
            // 0.002·π·(1849 − 1225)·2 ≈ 7.84.
            Near(0.002f * MathF.PI * (43 * 43 - 35 * 35) * 2, mass.mass, 1e-3f);
            // ½·7.84·(43² + 35²) ≈ 12050, the moment of a thick ring about the axle.
            Near(0.5f * mass.mass * (43 * 43 + 35 * 35), mass.I[0, 0], 1e-1f);
            Assert.True(mass.I[1, 1] < mass.I[0, 0] && mass.I[1, 1] == mass.I[2, 2]);
        }
    }
}
