using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    /// One Jacobian row (Info2 row, AoS form). J[] is filled by getInfo2 starting at row `info`.
    public struct Constraint
    {
        public dVector3 J1l, J1a, J2l, J2a;
        public float c, cfm, lo, hi;
        public int findex;
        /// <summary>
        /// Each thread has its own fps. A thread that never sets it reads 0, which zeroes all error
        /// correction.
        /// </summary>
        [ThreadStatic]
        public static float fps;        // 1/stepsize, set by World.QuickStep before getInfo2 calls (per thread: worlds step in parallel)
    }
}
