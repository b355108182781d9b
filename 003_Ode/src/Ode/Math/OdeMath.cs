using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    /// Base class of Geom and Body: math routines as statics.
    public class OdeMath
    {
        public const float dInfinity = float.MaxValue;
        public static void dAASSERT(bool b) => throw null;
        public static void dIASSERT(bool b) => throw null;
        public static float dRecip(float x) => throw null;
        public static float dSqrt(float x) => throw null;
        public static float dFabs(float x) => throw null;
        public static float dAtan2(float y, float x) => throw null;
        public static float Clamp(float min, float value, float max) => throw null;      // NOTE arg order (min, value, max)
        public static float PositiveModulo(float a, float m) => throw null;
        public static float dDOT(ref dVector3 a, ref dVector3 b) => throw null;
        public static float dDOT(ref dVector3 a, dVector3 b) => throw null;
        public static float dDOT(dVector3 a, dVector3 b) => throw null;
        public static void dCROSS(out dVector3 r, ref dVector3 a, ref dVector3 b) => throw null;
        public static void dNormalize3(ref dVector3 v) => throw null;
        public static void dNormalize4(ref dQuaternion q) => throw null;
        public static void dMULTIPLY0_331(out dVector3 r, ref dMatrix m, ref dVector3 v) => throw null;  // R*v
        public static void dMULTIPLY1_331(out dVector3 r, ref dMatrix m, ref dVector3 v) => throw null;  // R^T*v
        public static void dMULTIPLY0_333(ref dMatrix r, ref dMatrix a, ref dMatrix b) => throw null;    // r.R = a.R*b.R
        public static void dMULTIPLY1_333(ref dMatrix r, ref dMatrix a, ref dMatrix b) => throw null;    // r.R = a.R^T*b.R
        public static void dRtoQ(ref dMatrix m, out dQuaternion q) => throw null;
        public static void dQtoR(ref dQuaternion q, ref dMatrix m) => throw null;                       // writes rotation only
        public static void dDQfromW(out dQuaternion dq, ref dVector3 w, ref dQuaternion q) => throw null;
        public static void dQMultiply1(out dQuaternion r, ref dQuaternion a, ref dQuaternion b) => throw null;
        public static void dQMultiply0(out dQuaternion r, ref dQuaternion a, ref dQuaternion b) => throw null;    // r = a*b
        public static void dQMultiply2(out dQuaternion r, ref dQuaternion a, ref dQuaternion b) => throw null;    // r = a*conj(b)
        public static void dQMultiply3(out dQuaternion r, ref dQuaternion a, ref dQuaternion b) => throw null;    // r = conj(a)*conj(b)
        public static void dPlaneSpace(ref dVector3 n, out dVector3 p, out dVector3 q) => throw null;            // p, q unit, perpendicular to n and to each other
        public static void dRFromAxisAndAngle(ref dMatrix R, float ax, float ay, float az, float angle) => throw null;
        public static void dRFrom2Axes(ref dMatrix R, float ax, float ay, float az, float bx, float by, float bz) => throw null; // col0 along a, col1 = b made orthogonal to a
        public static void dInvertPDMatrix(ref dMatrix a, out dMatrix ainv) => throw null;
    }
}
