using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    public struct dVector3
    {
        public float X, Y, Z;                                   // exactly 3 floats, in this order (XNB ReflectiveReader, FrameInfoReader reads dVector3[])
        public dVector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float this[int i] { get => throw null; set => throw null; }
        public static dVector3 Zero => throw null;
        public static dVector3 UnitX => throw null;   // (unreferenced)
        public static dVector3 UnitY => throw null;   // (unreferenced)
        public static dVector3 UnitZ => throw null;
        public void SetZero() => throw null;
        public float Length() => throw null;
        public float LengthSquared() => throw null;   // (unreferenced)
        public float Normalize() => throw null;                 // returns previous length (TerrainZ: ray.length = BD.Normalize())
        public void Negate() => throw null;
        public static dVector3 Cross(ref dVector3 a, ref dVector3 b) => throw null;
        public static void Cross(ref dVector3 a, ref dVector3 b, out dVector3 r) => throw null;
        public static float Dot(ref dVector3 a, ref dVector3 b) => throw null;
        public static dVector3 Max(ref dVector3 a, ref dVector3 b) => throw null;
        public static dVector3 Min(ref dVector3 a, ref dVector3 b) => throw null;
        public static dVector3 operator +(dVector3 a, dVector3 b) => throw null;
        public static dVector3 operator -(dVector3 a, dVector3 b) => throw null;
        public static dVector3 operator -(dVector3 a) => throw null;
        public static dVector3 operator *(dVector3 a, float s) => throw null;
        public static dVector3 operator *(float s, dVector3 a) => throw null;
        public static dVector3 operator /(dVector3 a, float s) => throw null;
        // mixed XNA operands (needed because both conversions are implicit; otherwise CS0034 ambiguity)
        public static dVector3 operator +(dVector3 a, Vector3 b) => throw null;
        public static dVector3 operator +(Vector3 a, dVector3 b) => throw null;
        public static dVector3 operator -(dVector3 a, Vector3 b) => throw null;
        public static dVector3 operator -(Vector3 a, dVector3 b) => throw null;
        public static bool operator ==(dVector3 a, dVector3 b) => throw null;
        public static bool operator !=(dVector3 a, dVector3 b) => throw null;
        public override bool Equals(object o) => throw null;
        public override int GetHashCode() => throw null;
        public static implicit operator Vector3(dVector3 v) => throw null;
        public static implicit operator dVector3(Vector3 v) => throw null;
    }
}
