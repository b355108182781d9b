using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    /// 3x3 rotation + position ("posr"). R[i,j] acts on column vectors: world = R*local + pos.
    public struct dMatrix
    {
        public dVector3 pos;
        public dMatrix R { get => throw null; set => throw null; }          // rotation part only (Geom.Rotation / Body.Rotation)
        public dVector3 col0 { get => throw null; set => throw null; }      // local X axis in world
        public dVector3 col1 { get => throw null; set => throw null; }      // local Y axis
        public dVector3 col2 { get => throw null; set => throw null; }      // local Z axis (ray direction, cone axis, bike "up")
        public float this[int i, int j] { get => throw null; set => throw null; }
        public void SetIdentity() => throw null;
        public static dMatrix Identity => throw null;
        public static void TransposeR(ref dMatrix a, ref dMatrix result) => throw null;
        public static bool operator ==(dMatrix a, dMatrix b) => throw null;
        public static bool operator !=(dMatrix a, dMatrix b) => throw null;
        public override bool Equals(object o) => throw null;
        public override int GetHashCode() => throw null;
        public static implicit operator Matrix(dMatrix m) => throw null;    // XNA Matrix rows = dMatrix columns (col0..col2), Translation = pos
        public static implicit operator dMatrix(Matrix m) => throw null;
    }

    /// Reference holder: Geom.final aliases Body.p, so this MUST be a class.
    public class PosR { public dMatrix posr; }
}
