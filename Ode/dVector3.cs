/*
 * A three-float vector value type with arithmetic, dot and cross products, component-wise min and
 * max, in-place normalization, and implicit conversion both ways to XNA's Vector3. The ref
 * overloads take their operands by reference instead of copying the struct into each call.
 */
using System;
using Microsoft.Xna.Framework;

namespace Ode
{
    public struct dVector3
    {
        public float X, Y, Z;                                   // exactly 3 floats, in this order (XNB ReflectiveReader, FrameInfoReader reads dVector3[])
        public dVector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float this[int i] {
            // Any index other than 0 or 1 selects Z, including negatives and 3 or more, so a bad
            // index never throws.
            get { return i == 0 ? X : i == 1 ? Y : Z; }
            set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; }
        }

        /// <summary>
        /// Each access builds a new value, so changing a returned vector cannot alter the constant.
        /// </summary>
        public static dVector3 Zero => new dVector3(0, 0, 0);
        public static dVector3 UnitX => new dVector3(1, 0, 0);
        public static dVector3 UnitY => new dVector3(0, 1, 0);
        public static dVector3 UnitZ => new dVector3(0, 0, 1);

        public void SetZero() { X = Y = Z = 0; }
        /// <summary>
        /// Computed in double through Math.Sqrt and narrowed back to float.
        /// </summary>
        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
        public float LengthSquared() { return X * X + Y * Y + Z * Z; }

        /// Normalizes in place and returns the length it had before.
        public float Normalize() {
            float l = Length();
            // A zero-length vector is left unchanged and 0 is returned. For example, (3,0,4)
            // returns 5 and becomes (0.6,0,0.8), using one division and three multiplications.
            if (l > 0) {
                float r = 1 / l;
                X *= r; Y *= r; Z *= r;
            }
            return l;
        }

        public void Negate() { X = -X; Y = -Y; Z = -Z; }

        /// <summary>
        /// For example, UnitX × UnitY = (0·0−0·1, 0·0−1·0, 1·1−0·0) = (0,0,1).
        /// </summary>
        public static dVector3 Cross(ref dVector3 a, ref dVector3 b) {
            return new dVector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
        public static void Cross(ref dVector3 a, ref dVector3 b, out dVector3 r) {
            // All three components are computed before r is assigned, so r may be the same
            // variable as a or b.
            r = new dVector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
        public static float Dot(ref dVector3 a, ref dVector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static dVector3 Max(ref dVector3 a, ref dVector3 b) {
            return new dVector3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
        }
        public static dVector3 Min(ref dVector3 a, ref dVector3 b) {
            return new dVector3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        }

        public static dVector3 operator +(dVector3 a, dVector3 b) { return new dVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static dVector3 operator -(dVector3 a, dVector3 b) { return new dVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static dVector3 operator -(dVector3 a) { return new dVector3(-a.X, -a.Y, -a.Z); }
        public static dVector3 operator *(dVector3 a, float s) { return new dVector3(a.X * s, a.Y * s, a.Z * s); }
        public static dVector3 operator *(float s, dVector3 a) { return new dVector3(a.X * s, a.Y * s, a.Z * s); }
        /// <summary>
        /// Dividing by zero gives infinities or NaN under float rules rather than an exception.
        /// </summary>
        public static dVector3 operator /(dVector3 a, float s) { return new dVector3(a.X / s, a.Y / s, a.Z / s); }
        // mixed XNA operands (needed because both conversions are implicit; otherwise CS0034 ambiguity)
        public static dVector3 operator +(dVector3 a, Vector3 b) { return new dVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static dVector3 operator +(Vector3 a, dVector3 b) { return new dVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static dVector3 operator -(dVector3 a, Vector3 b) { return new dVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static dVector3 operator -(Vector3 a, dVector3 b) { return new dVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }

        /// <summary>
        /// Exact comparison, so a vector holding NaN is unequal to itself, and Equals follows the
        /// same rule.
        /// </summary>
        public static bool operator ==(dVector3 a, dVector3 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
        public static bool operator !=(dVector3 a, dVector3 b) { return !(a == b); }
        public override bool Equals(object o) { return o is dVector3 v && this == v; }
        public override int GetHashCode() { return HashCode.Combine(X, Y, Z); }
        /// <summary>
        /// Concatenation formats each float with the current culture, so the decimal separator can
        /// differ between machines.
        /// </summary>
        public override string ToString() { return "{X:" + X + " Y:" + Y + " Z:" + Z + "}"; }

        public static implicit operator Vector3(dVector3 v) { return new Vector3(v.X, v.Y, v.Z); }
        public static implicit operator dVector3(Vector3 v) { return new dVector3(v.X, v.Y, v.Z); }
    }
}
