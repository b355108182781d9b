/*
 * Gathers the shared numeric routines as statics over dVector3, dMatrix and dQuaternion, with W as
 * the scalar part of quaternions. Rotations appear both as 3x3 matrices and as unit quaternions.
 * Routines convert between the two forms, multiply plain or transposed matrices and conjugated
 * quaternions, and build frames from one direction, two directions, or an axis and an angle.
 * Matrix routines touch only the 3x3 rotation part.
 */
using System;
using System.Diagnostics;

namespace Ode
{
    /// Base class of Geom and Body: math routines as statics.
    public class OdeMath
    {
        /// <summary>
        /// This is the largest finite float, not float.PositiveInfinity, so 0 * dInfinity stays 0
        /// and -dInfinity is a finite lower bound for open stops and unbounded rows.
        /// </summary>
        public const float dInfinity = float.MaxValue;

        /// <summary>
        /// Conditional("DEBUG") removes both the call and the evaluation of its argument from
        /// non-DEBUG builds, so assertion expressions must have no side effects.
        /// </summary>
        [Conditional("DEBUG")]
        public static void dAASSERT(bool b) { Debug.Assert(b); }
        [Conditional("DEBUG")]
        public static void dIASSERT(bool b) { Debug.Assert(b); }

        public static float dRecip(float x) { return 1 / x; }
        public static float dSqrt(float x) { return (float)Math.Sqrt(x); }
        public static float dFabs(float x) { return Math.Abs(x); }
        public static float dAtan2(float y, float x) { return (float)Math.Atan2(y, x); }
        /// <summary>
        /// The argument order is min, value, max. Clamp(0, -2, 5) gives 0 and Clamp(0, 7, 5) gives
        /// 5.
        /// </summary>
        public static float Clamp(float min, float value, float max) { return value < min ? min : value > max ? max : value; }
        /// <summary>
        /// C# % keeps the dividend's sign; adding m maps a negative remainder into [0, m) for
        /// positive m. For example, -1 % 3 is -1, which becomes 2.
        /// </summary>
        public static float PositiveModulo(float a, float m) {
            float r = a % m;
            return r < 0 ? r + m : r;
        }

        public static float dDOT(ref dVector3 a, ref dVector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static float dDOT(ref dVector3 a, dVector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static float dDOT(dVector3 a, dVector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static void dCROSS(out dVector3 r, ref dVector3 a, ref dVector3 b) { dVector3.Cross(ref a, ref b, out r); }
        public static void dNormalize3(ref dVector3 v) { v.Normalize(); }

        /// <summary>
        /// A zero-length quaternion has no direction, so it becomes the identity rather than being
        /// divided by zero.
        /// </summary>
        public static void dNormalize4(ref dQuaternion q) {
            float l = (float)Math.Sqrt(q.W * q.W + q.X * q.X + q.Y * q.Y + q.Z * q.Z);
            if (l > 0) {
                l = 1 / l;
                q.W *= l; q.X *= l; q.Y *= l; q.Z *= l;
            }
            else
                q = dQuaternion.Identity;
        }

        // R*v
        public static void dMULTIPLY0_331(out dVector3 r, ref dMatrix m, ref dVector3 v) {
            r = new dVector3(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z,
                             m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z,
                             m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
        }

        // R^T*v
        public static void dMULTIPLY1_331(out dVector3 r, ref dMatrix m, ref dVector3 v) {
            // For a rotation matrix this undoes dMULTIPLY0_331, turning world coordinates into the
            // rotation's local frame.
            r = new dVector3(m.M00 * v.X + m.M10 * v.Y + m.M20 * v.Z,
                             m.M01 * v.X + m.M11 * v.Y + m.M21 * v.Z,
                             m.M02 * v.X + m.M12 * v.Y + m.M22 * v.Z);
        }

        // r.R = a.R*b.R (r.pos untouched)
        public static void dMULTIPLY0_333(ref dMatrix r, ref dMatrix a, ref dMatrix b) {
            // The result is built in a temporary so that r may be the same matrix as a or b;
            // writing r in place would overwrite entries still needed by later terms.
            dMatrix t = new dMatrix();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    t[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j];
            r.R = t;
        }

        // r.R = a.R^T*b.R (r.pos untouched)
        public static void dMULTIPLY1_333(ref dMatrix r, ref dMatrix a, ref dMatrix b) {
            dMatrix t = new dMatrix();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    t[i, j] = a[0, i] * b[0, j] + a[1, i] * b[1, j] + a[2, i] * b[2, j];
            r.R = t;
        }

        /// <summary>
        /// Takes the branch with the largest of the trace and the diagonal terms, so the square
        /// root's argument is at least 1 and the divisor 0.5/s stays well away from zero.
        /// </summary>
        public static void dRtoQ(ref dMatrix m, out dQuaternion q) {
            float tr = m.M00 + m.M11 + m.M22, s;
            // Example: the identity has trace 3, giving s = 2, W = 1 and X = Y = Z = 0.
            if (tr >= 0) {
                s = (float)Math.Sqrt(tr + 1);
                q.W = 0.5f * s;
                s = 0.5f / s;
                q.X = (m.M21 - m.M12) * s;
                q.Y = (m.M02 - m.M20) * s;
                q.Z = (m.M10 - m.M01) * s;
            }
            else if (m.M00 >= m.M11 && m.M00 >= m.M22) {
                s = (float)Math.Sqrt(m.M00 - m.M11 - m.M22 + 1);
                q.X = 0.5f * s;
                s = 0.5f / s;
                q.Y = (m.M01 + m.M10) * s;
                q.Z = (m.M02 + m.M20) * s;
                q.W = (m.M21 - m.M12) * s;
            }
            else if (m.M11 >= m.M22) {
                s = (float)Math.Sqrt(m.M11 - m.M22 - m.M00 + 1);
                q.Y = 0.5f * s;
                s = 0.5f / s;
                q.X = (m.M01 + m.M10) * s;
                q.Z = (m.M12 + m.M21) * s;
                q.W = (m.M02 - m.M20) * s;
            }
            else {
                s = (float)Math.Sqrt(m.M22 - m.M00 - m.M11 + 1);
                q.Z = 0.5f * s;
                s = 0.5f / s;
                q.X = (m.M02 + m.M20) * s;
                q.Y = (m.M12 + m.M21) * s;
                q.W = (m.M10 - m.M01) * s;
            }
        }

        // writes rotation only
        public static void dQtoR(ref dQuaternion q, ref dMatrix m) {
            // The formula holds only for a unit quaternion. Example: W = cos 45°, Z = sin 45°
            // gives zz = 1 and wz = 1, so M00 = 0, M01 = -1 and M10 = 1, a 90° turn about Z.
            float xx = 2 * q.X * q.X, yy = 2 * q.Y * q.Y, zz = 2 * q.Z * q.Z;
            float xy = 2 * q.X * q.Y, xz = 2 * q.X * q.Z, yz = 2 * q.Y * q.Z;
            float wx = 2 * q.W * q.X, wy = 2 * q.W * q.Y, wz = 2 * q.W * q.Z;
            m.M00 = 1 - yy - zz; m.M01 = xy - wz;     m.M02 = xz + wy;
            m.M10 = xy + wz;     m.M11 = 1 - xx - zz; m.M12 = yz - wx;
            m.M20 = xz - wy;     m.M21 = yz + wx;     m.M22 = 1 - xx - yy;
        }

        // dq = 0.5 * (0,w) * q : derivative of q for the world-frame angular velocity w
        public static void dDQfromW(out dQuaternion dq, ref dVector3 w, ref dQuaternion q) {
            // Example: w = (0, 0, 2) with the identity q gives dq with W = 0 and Z = 1.
            dq.W = -0.5f * (w.X * q.X + w.Y * q.Y + w.Z * q.Z);
            dq.X = 0.5f * (w.X * q.W + w.Y * q.Z - w.Z * q.Y);
            dq.Y = 0.5f * (w.Y * q.W + w.Z * q.X - w.X * q.Z);
            dq.Z = 0.5f * (w.Z * q.W + w.X * q.Y - w.Y * q.X);
        }

        // Hamilton product (aw,av)*(bw,bv)
        static void qmul(out dQuaternion r, float aw, float ax, float ay, float az, float bw, float bx, float by, float bz) {
            r.W = aw * bw - ax * bx - ay * by - az * bz;
            r.X = aw * bx + ax * bw + ay * bz - az * by;
            r.Y = aw * by + ay * bw + az * bx - ax * bz;
            r.Z = aw * bz + az * bw + ax * by - ay * bx;
        }

        // r = a*b
        public static void dQMultiply0(out dQuaternion r, ref dQuaternion a, ref dQuaternion b) {
            qmul(out r, a.W, a.X, a.Y, a.Z, b.W, b.X, b.Y, b.Z);
        }
        // r = conj(a)*b
        public static void dQMultiply1(out dQuaternion r, ref dQuaternion a, ref dQuaternion b) {
            qmul(out r, a.W, -a.X, -a.Y, -a.Z, b.W, b.X, b.Y, b.Z);
        }
        // r = a*conj(b)
        public static void dQMultiply2(out dQuaternion r, ref dQuaternion a, ref dQuaternion b) {
            qmul(out r, a.W, a.X, a.Y, a.Z, b.W, -b.X, -b.Y, -b.Z);
        }
        // r = conj(a)*conj(b)
        public static void dQMultiply3(out dQuaternion r, ref dQuaternion a, ref dQuaternion b) {
            qmul(out r, a.W, -a.X, -a.Y, -a.Z, b.W, -b.X, -b.Y, -b.Z);
        }

        // p, q unit, perpendicular to the unit vector n and to each other (q = n x p)
        public static void dPlaneSpace(ref dVector3 n, out dVector3 p, out dVector3 q) {
            // The branch keeps the projection being normalized large. When |n.Z| > 0.7071, n.Y² +
            // n.Z² > 0.5, so p is taken in the YZ plane; otherwise n.X² + n.Y² >= 0.5, so p is
            // taken in XY. Example: n = (0, 0, 1) gives p = (0, -1, 0) and q = (1, 0, 0).
            if (Math.Abs(n.Z) > 0.7071f) {
                float a = n.Y * n.Y + n.Z * n.Z;
                float k = 1 / (float)Math.Sqrt(a);
                p = new dVector3(0, -n.Z * k, n.Y * k);
                q = new dVector3(a * k, -n.X * p.Z, n.X * p.Y);
            }
            else {
                float a = n.X * n.X + n.Y * n.Y;
                float k = 1 / (float)Math.Sqrt(a);
                p = new dVector3(-n.Y * k, n.X * k, 0);
                q = new dVector3(-n.Z * p.Y, n.Z * p.X, a * k);
            }
        }

        // rotation of 'angle' radians about the axis (ax,ay,az); writes rotation only
        public static void dRFromAxisAndAngle(ref dMatrix R, float ax, float ay, float az, float angle) {
            dVector3 axis = new dVector3(ax, ay, az);
            axis.Normalize();
            // Uses the half-angle quaternion: an angle of π about Z gives W ≈ 0 and Z = 1.
            float s = (float)Math.Sin(angle * 0.5f);
            dQuaternion q = new dQuaternion((float)Math.Cos(angle * 0.5f), axis.X * s, axis.Y * s, axis.Z * s);
            dQtoR(ref q, ref R);
        }

        // col0 along a, col1 = b made orthogonal to a, col2 = col0 x col1; writes rotation only
        public static void dRFrom2Axes(ref dMatrix R, float ax, float ay, float az, float bx, float by, float bz) {
            dVector3 a = new dVector3(ax, ay, az), b = new dVector3(bx, by, bz);
            a.Normalize();
            // Removes a's component from b (Gram–Schmidt); b must not be parallel to a, or nothing
            // is left to normalize.
            b = b - a * dDOT(ref a, ref b);
            b.Normalize();
            R.col0 = a;
            R.col1 = b;
            R.col2 = dVector3.Cross(ref a, ref b);
        }

        // inverse of the (symmetric positive definite) 3x3 part; ainv.pos = 0
        public static void dInvertPDMatrix(ref dMatrix a, out dMatrix ainv) {
            // Inverts by cofactors over the determinant, expanded along row 0. Example: diag(2, 4,
            // 5) has det 40 and inverse diag(0.5, 0.25, 0.2).
            float c00 = a.M11 * a.M22 - a.M12 * a.M21;
            float c01 = a.M12 * a.M20 - a.M10 * a.M22;
            float c02 = a.M10 * a.M21 - a.M11 * a.M20;
            float r = 1 / (a.M00 * c00 + a.M01 * c01 + a.M02 * c02);
            ainv = new dMatrix();
            ainv.M00 = c00 * r;
            ainv.M10 = c01 * r;
            ainv.M20 = c02 * r;
            ainv.M01 = (a.M02 * a.M21 - a.M01 * a.M22) * r;
            ainv.M11 = (a.M00 * a.M22 - a.M02 * a.M20) * r;
            ainv.M21 = (a.M01 * a.M20 - a.M00 * a.M21) * r;
            ainv.M02 = (a.M01 * a.M12 - a.M02 * a.M11) * r;
            ainv.M12 = (a.M02 * a.M10 - a.M00 * a.M12) * r;
            ainv.M22 = (a.M00 * a.M11 - a.M01 * a.M10) * r;
        }
    }
}
