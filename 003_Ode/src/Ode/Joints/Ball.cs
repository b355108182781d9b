using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    public class Ball : Joint
    {
        public Ball(World world, JointGroup group) : base(world, group) => throw null;
        public void SetAnchor(dVector3 anchor) => throw null;
        public dVector3 GetAnchor() => throw null;
        public dVector3 GetAnchor2() => throw null;
        internal override void init() => throw null;
        internal override void getInfo1(ref Info1 info) => throw null;
        internal override void getInfo2(Constraint[] J, int info) => throw null;
    }
}
