using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    public struct SurfaceParameters
    {
        public enum Mode { Mu2 = 0x001, FDir1 = 0x002, Bounce = 0x004, SoftERP = 0x008, SoftCFM = 0x010, Motion1 = 0x020, Motion2 = 0x040, Slip1 = 0x080, Slip2 = 0x100, ApproxMue1 = 0x1000, ApproxMue2 = 0x2000, Approx1 = 0x3000 }
        public Mode mode;
        public float mu, mu2, bounce, bounce_vel, soft_erp, soft_cfm, motion1, motion2, slip1, slip2;
    }

    public class Contact : Joint
    {
        public Contact(World world, JointGroup group) : base(world, group) => throw null;   // (unreferenced) created by JointGroup.GetNewContact()
        public ContactGeom contactGeom;
        internal override void init() => throw null;
        internal override void getInfo1(ref Info1 info) => throw null;
        internal override void getInfo2(Constraint[] J, int info) => throw null;
    }
}
