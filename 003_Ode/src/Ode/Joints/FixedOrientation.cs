using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    public class FixedOrientation : Joint
    {
        public FixedOrientation(World world, JointGroup group) : base(world, group) => throw null;
        public void Set() => throw null;
        internal override void init() => throw null;
        internal override void getInfo1(ref Info1 info) => throw null;
        internal override void getInfo2(Constraint[] J, int info) => throw null;
    }
}
