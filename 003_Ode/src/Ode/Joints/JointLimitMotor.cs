using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    public class JointLimitMotor
    {
        public float vel, fmax, lostop, histop, fudge_factor, normal_cfm, stop_erp, stop_cfm, bounce;
        public float suspension_erp, suspension_cfm, suspension_preload;   // (unreferenced) Hinge2 may keep these itself
        public int limit; public float limit_err;
        public void init(World world) => throw null;
        public void set(Joint.Param p, float value) => throw null;
        public float get(Joint.Param p) => throw null;
        public bool testRotationalLimit(float angle) => throw null;   // (unreferenced) needed by Hinge/Hinge2/Universal/AMotor
        public bool testLinearLimit(float pos) => throw null;
        public int addLimot(Joint joint, Constraint[] J, int info, int row, ref dVector3 ax, bool rotational) => throw null;
    }
}
