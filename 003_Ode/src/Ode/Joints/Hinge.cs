using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    public class Hinge : Joint
    {
        public Hinge(World world, JointGroup group) : base(world, group) => throw null;
        public void SetAnchor(dVector3 anchor) => throw null;
        public void SetAnchor2(dVector3 anchor2) => throw null;
        public void SetAxis(dVector3 axis) => throw null;
        public void SetStop(float lo, float hi) => throw null;
        internal override void init() => throw null;
        internal override void getInfo1(ref Info1 info) => throw null;
        internal override void getInfo2(Constraint[] J, int info) => throw null;
    }
}
