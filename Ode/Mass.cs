using System;

namespace Ode
{
    /// Mass, centre of mass c and inertia tensor I (about the body's reference point, body frame).
    public struct Mass
    {
        public float mass;
        public dVector3 c;
        public dMatrix I;

        public void SetDefault() {
            mass = 1;
            c.SetZero();
            I.SetIdentity();
        }

        public void SetZero() {
            mass = 0;
            c.SetZero();
            I = new dMatrix();
        }

        /// <summary>
        /// Centre is reset to the origin and off-diagonal products are cleared.
        /// </summary>
        void setDiagonal(float m, float ixx, float iyy, float izz) {
            mass = m;
            c.SetZero();
            I = new dMatrix();
            I.M00 = ixx;
            I.M11 = iyy;
            I.M22 = izz;
        }

        public void SetSphere(float density, float radius) {
            // m = density * 4/3 pi r^3 and I = 2/5 m r^2. Example: density 1 and r 1 give m ~ 4.19
            // and I ~ 1.68.
            float m = density * (4f / 3f) * (float)Math.PI * radius * radius * radius;
            float i = 0.4f * m * radius * radius;
            setDiagonal(m, i, i, i);
        }

        public void SetBox(float density, dVector3 lengths) {
            float x2 = lengths.X * lengths.X, y2 = lengths.Y * lengths.Y, z2 = lengths.Z * lengths.Z;
            float m = density * lengths.X * lengths.Y * lengths.Z;
            // Example: a 1 x 2 x 3 box at density 1 gives m = 6 and Ixx = 6/12 * (4 + 9) = 6.5.
            setDiagonal(m, m / 12 * (y2 + z2), m / 12 * (x2 + z2), m / 12 * (x2 + y2));
        }

        /// Tyre: hollow cylinder between the two radii, 'width' long, axle along local X (the ConeX wheel axis).
        public void SetMassWheel(float density, float outerRadius, float innerRadius, float width) {
            // r2 is R^2 + r^2. The axle term is m * r2 / 2 and the side term is m * (3 * r2 +
            // width^2) / 12.
            float r2 = outerRadius * outerRadius + innerRadius * innerRadius;
            float m = density * (float)Math.PI * (outerRadius * outerRadius - innerRadius * innerRadius) * width;
            float iAxle = 0.5f * m * r2;
            float iSide = m / 12 * (3 * r2 + width * width);
            setDiagonal(m, iAxle, iSide, iSide);
        }

        /// Moves the mass by t: I gains the parallel-axis term of the new centre and loses the old one; c += t.
        public void Translate(dVector3 t) {
            // Example: mass 2, c = 0 and t = (1, 0, 0) leave Ixx unchanged and add 2 to Iyy and
            // Izz.
            dVector3 n = c + t;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    I[i, j] += mass * ((i == j ? dDot(n, n) - dDot(c, c) : 0) - n[i] * n[j] + c[i] * c[j]);
            c = n;
        }

        static float dDot(dVector3 a, dVector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
    }
}
