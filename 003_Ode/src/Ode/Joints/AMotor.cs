using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    public class AMotor : Joint
    {
        public enum Mode { User = 0, Euler = 1 }
        public AMotor(World world, JointGroup group) : base(world, group) => throw null;
        public void SetNumAxes(int num) => throw null;
        public void SetAxis(int anum, int rel, dVector3 axis) => throw null;
        public void SetMode(Mode mode) => throw null;
        public void SetStop(float value) => throw null;                 // lo = hi = value
        public void SetStop(float lo, float hi) => throw null;
        public void SetStop2(float value) => throw null;
        public void SetStop3(float value) => throw null;
        public void SetStop3(float lo, float hi) => throw null;
        public dVector3 GetAngle() => throw null;                        // (angle0, angle1, angle2)
        public void UpdateAxesAndAngles() => throw null;
        public void SetRotation(Matrix target, float softness) => throw null;
        public void SetRotation(Matrix frame, Matrix target, float softness) => throw null;
        internal override void init() => throw null;
        internal override void getInfo1(ref Info1 info) => throw null;
        internal override void getInfo2(Constraint[] J, int info) => throw null;
    }
}
