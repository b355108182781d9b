/*
 * Stores a rigid transform as nine row-major rotation floats plus a position vector, and converts
 * to and from XNA's Matrix by transposing, so dMatrix columns become XNA rows. R, col0 to col2 and
 * the indexer are all views onto the same nine fields, so a write through any one of them shows up
 * in the others. PosR wraps one dMatrix in a class instance.
 */
using System;
using Microsoft.Xna.Framework;

namespace Ode
{
    /// 3x3 rotation + position ("posr"). R[i,j] acts on column vectors: world = R*local + pos.
    public struct dMatrix
    {
        public dVector3 pos;
        internal float M00, M01, M02, M10, M11, M12, M20, M21, M22;   // Mij = row i, column j

        public dMatrix R {                                              // rotation part only (Geom.Rotation / Body.Rotation)
            // The getter returns a copy with pos zeroed. The setter takes all nine rotation
            // entries from value but restores the current pos, so value.pos is ignored.
            get { dMatrix r = this; r.pos = new dVector3(); return r; }
            set { dVector3 p = pos; this = value; pos = p; }
        }
        public dVector3 col0 {                                          // local X axis in world
            get { return new dVector3(M00, M10, M20); }
            set { M00 = value.X; M10 = value.Y; M20 = value.Z; }
        }
        public dVector3 col1 {                                          // local Y axis
            get { return new dVector3(M01, M11, M21); }
            set { M01 = value.X; M11 = value.Y; M21 = value.Z; }
        }
        public dVector3 col2 {                                          // local Z axis (ray direction, cone axis, bike "up")
            get { return new dVector3(M02, M12, M22); }
            set { M02 = value.X; M12 = value.Y; M22 = value.Z; }
        }

        public float this[int i, int j] {
            get {
                // Flattens (i, j) to i*3+j. Any result outside 0 to 7 falls to M22 instead of
                // throwing: [3,0] gives 9, and [-1,0] gives -3, and both read M22.
                switch (i * 3 + j) {
                    case 0: return M00; case 1: return M01; case 2: return M02;
                    case 3: return M10; case 4: return M11; case 5: return M12;
                    case 6: return M20; case 7: return M21; default: return M22;
                }
            }
            set {
                switch (i * 3 + j) {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break;
                    case 3: M10 = value; break; case 4: M11 = value; break; case 5: M12 = value; break;
                    case 6: M20 = value; break; case 7: M21 = value; break; default: M22 = value; break;
                }
            }
        }

        public void SetIdentity() {
            // Assigning a new struct zeroes pos as well as the rotation.
            this = new dMatrix();
            M00 = M11 = M22 = 1;
        }

        public static dMatrix Identity { get { dMatrix m = new dMatrix(); m.SetIdentity(); return m; } }

        /// result.R = a.R^T (result.pos untouched).
        public static void TransposeR(ref dMatrix a, ref dMatrix result) {
            // Copies a first so a call with the same variable as a and result still works: without
            // the copy, result.M01 would be overwritten before result.M10 reads a.M01.
            dMatrix t = a;
            result.M00 = t.M00; result.M01 = t.M10; result.M02 = t.M20;
            result.M10 = t.M01; result.M11 = t.M11; result.M12 = t.M21;
            result.M20 = t.M02; result.M21 = t.M12; result.M22 = t.M22;
        }

        public static bool operator ==(dMatrix a, dMatrix b) {
            // Exact float comparison with no tolerance, so any NaN entry makes a matrix unequal to
            // itself.
            return a.pos == b.pos
                && a.M00 == b.M00 && a.M01 == b.M01 && a.M02 == b.M02
                && a.M10 == b.M10 && a.M11 == b.M11 && a.M12 == b.M12
                && a.M20 == b.M20 && a.M21 == b.M21 && a.M22 == b.M22;
        }
        public static bool operator !=(dMatrix a, dMatrix b) { return !(a == b); }
        public override bool Equals(object o) { return o is dMatrix m && this == m; }
        /// <summary>
        /// Hashes pos and only six of the nine entries. Equal matrices still hash equal, because ==
        /// compares all of them.
        /// </summary>
        public override int GetHashCode() { return HashCode.Combine(pos, M00, M11, M22, M01, M12, M20); }

        // XNA Matrix rows = dMatrix columns (col0..col2), Translation = pos
        public static implicit operator Matrix(dMatrix m) {
            // col0 (M00, M10, M20) becomes XNA row 1 and pos becomes row 4, so XNA's row-vector
            // v*M gives R*v + pos.
            return new Matrix(m.M00, m.M10, m.M20, 0,
                              m.M01, m.M11, m.M21, 0,
                              m.M02, m.M12, m.M22, 0,
                              m.pos.X, m.pos.Y, m.pos.Z, 1);
        }
        public static implicit operator dMatrix(Matrix m) {
            // Reads only the upper 3x3 and row 4. M14, M24, M34 and M44 are dropped, so a round
            // trip through Matrix keeps only rotation and translation.
            dMatrix r = new dMatrix();
            r.M00 = m.M11; r.M10 = m.M12; r.M20 = m.M13;
            r.M01 = m.M21; r.M11 = m.M22; r.M21 = m.M23;
            r.M02 = m.M31; r.M12 = m.M32; r.M22 = m.M33;
            r.pos = new dVector3(m.M41, m.M42, m.M43);
            return r;
        }
    }

    /// Reference holder: Geom.final aliases Body.p, so this MUST be a class.
    public class PosR {
        /// <summary>
        /// Starts as identity, so a new holder is already a valid transform.
        /// </summary>
        public dMatrix posr = dMatrix.Identity;
    }
}
